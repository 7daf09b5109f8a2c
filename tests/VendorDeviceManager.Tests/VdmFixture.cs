/*
 * Shares one running VDM among every test class in the "VDM" collection. A TestDeviceManager takes
 * the Device Manager's place, and a trace listener copies each logged line into a queue the tests
 * search. The fixture starts the test Device Manager before the VDM, so the VDM's first Connect
 * has a listener. It then queues VDMManager.Start on the thread pool and returns only once the
 * slap device logs its initialization. DeviceClient is the tests' side of one device socket: it
 * frames requests as SocketMessages and picks out answers by correlation id, keeping whatever else
 * arrives. Tests wait for the VDM's background work by polling with WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager;
using Xunit;

namespace Peltevel.Dormezo.OBBERIA.EC.Tests
{
    /// <summary>
    /// Ties the "VDM" name used by the test classes to one VdmFixture, which xUnit creates once and
    /// disposes after the collection's last test; tests in one collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("VDM")]
    public class VdmCollection : ICollectionFixture<VdmFixture>
    {
    }

    /// <summary>
    /// Runs the VDM as its Main does, against a test-side Device Manager, once for all the tests of
    /// the collection: VDMManager, the scanner SDK and the slap device are static.
    /// </summary>
    public class VdmFixture : IDisposable
    {
        public readonly TestDeviceManager DeviceManager = new TestDeviceManager(Port("DMSocketPort"));
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public readonly VDMManager Manager;

        public VdmFixture()
        {
            // The listener is added before the VDM starts, so startup lines, including the one
            // awaited below, are recorded.
            Trace.Listeners.Add(new LogRecorder(Log));
            DeviceManager.Start();
            Manager = new VDMManager();
            // Start is queued on the thread pool, and the constructor waits up to 40 seconds for
            // the initialization line instead.
            ThreadPool.QueueUserWorkItem(Manager.Start);
            WaitFor(() => Logged("Initialized Slap Device Object"), 40);
        }

        public static int Port(string setting)
        {
            // A missing setting gives 0, since Convert.ToInt32 returns 0 for a null string.
            return Convert.ToInt32(ConfigurationManager.AppSettings[setting]);
        }

        /// <summary>
        /// Checks the condition, then fails with "Timed out" once the time has run out, otherwise
        /// sleeps 100 ms; seconds = 5 allows about 50 checks.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out");
                Thread.Sleep(100);
            }
        }

        public bool Logged(string text)
        {
            return Log.Any(line => line.Contains(text));
        }

        public void Dispose()
        {
            Manager.Shutdown();
            Manager.Dispose();
            DeviceManager.Stop();
        }

        private class LogRecorder : TraceListener
        {
            private readonly ConcurrentQueue<string> _Lines;

            public LogRecorder(ConcurrentQueue<string> lines)
            {
                _Lines = lines;
            }

            /// <summary>
            /// Text written without a line end is dropped; only WriteLine, which TraceLogger.Log
            /// uses, adds a line.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                _Lines.Enqueue(message);
            }
        }
    }

    /// <summary>
    /// A few lines in the Device Manager's place: records each request and answers it with the same
    /// message type and correlation id; a Connect gets a HeartBeat of one second.
    /// </summary>
    public class TestDeviceManager
    {
        private readonly int _Port;
        /// <summary>
        /// Every framed request from any VDM connection, in arrival order. Stop does not clear it,
        /// so counts only grow across a restart.
        /// </summary>
        private readonly List<SocketMessage> _Requests = new List<SocketMessage>();
        /// <summary>
        /// Open connections to the VDM, closed by Stop.
        /// </summary>
        private readonly List<TcpClient> _Clients = new List<TcpClient>();
        private TcpListener _Listener;

        public TestDeviceManager(int port)
        {
            _Port = port;
        }

        public List<DeviceManagerEventRequest> Requests(MessageType type)
        {
            lock (_Requests)
            {
                // Deserializes afresh on each call under the lock, so the caller gets a new list
                // that later requests do not change.
                return _Requests.Where(m => m.MessageType == type).Select(m => MessageSerializer.Deserialize<DeviceManagerEventRequest>(m.Message)).ToList();
            }
        }

        public void Start()
        {
            _Listener = new TcpListener(IPAddress.Loopback, _Port);
            // ReuseAddress lets Start bind the same port again right after Stop, while old
            // connections may still linger.
            _Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Listener.Start();
            // The thread captures this listener rather than the field. After Stop and Start, the
            // old thread's AcceptTcpClient throws on its stopped listener, and the catch ends that
            // thread.
            TcpListener listener = _Listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (_Clients)
                        {
                            _Clients.Add(client);
                        }
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Goes away: the connections are closed and nothing listens any more.
        /// </summary>
        public void Stop()
        {
            // Stopping the listener ends the accept thread. Closing each client makes its Serve
            // read fail, and Serve's catch then ends that thread.
            _Listener.Stop();
            lock (_Clients)
            {
                _Clients.ForEach(client => client.Close());
                _Clients.Clear();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                while (true)
                {
                    SocketMessage request = SocketMessage.Read(client.GetStream());
                    lock (_Requests)
                    {
                        _Requests.Add(request);
                    }
                    DeviceManagerEventResponse response = new DeviceManagerEventResponse();
                    // The answer's RequestId is taken from the framing's correlation id, not from
                    // the id inside the request's XML.
                    response.RequestId = request.CorrelationID;
                    if (request.MessageType == MessageType.Connect)
                    {
                        // A HeartBeat of 1 second keeps pings frequent enough for the ping test's
                        // 10-second wait.
                        response.ConnectResponse = new DeviceManagerEventResponseConnectResponse() { HeartBeat = 1 };
                    }
                    new SocketMessage()
                    {
                        IsRequest = false,
                        MessageType = request.MessageType,
                        CorrelationID = request.CorrelationID,
                        Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(response))
                    }.Write(client.GetStream());
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The client of one device socket; messages that arrive while another is awaited are kept.
    /// </summary>
    public class DeviceClient : IDisposable
    {
        private readonly TcpClient _Client;
        /// <summary>
        /// Messages read while a different one was awaited, oldest first; Receive searches these
        /// before reading the socket.
        /// </summary>
        private readonly List<SocketMessage> _Kept = new List<SocketMessage>();

        public DeviceClient(string setting)
        {
            _Client = new TcpClient("127.0.0.1", VdmFixture.Port(setting));
            // A 15-second receive timeout turns a missing answer into an IOException that fails
            // the test, instead of a hang.
            _Client.ReceiveTimeout = 15000;
        }

        public void Send(MessageType type, string correlationID, byte[] message)
        {
            new SocketMessage() { IsRequest = true, MessageType = type, CorrelationID = correlationID, Message = message }.Write(_Client.GetStream());
        }

        public SocketMessage Receive(Func<SocketMessage, bool> match)
        {
            SocketMessage message = _Kept.FirstOrDefault(match);
            if (message != null)
            {
                _Kept.Remove(message);
                return message;
            }
            while (true)
            {
                message = SocketMessage.Read(_Client.GetStream());
                if (match(message))
                {
                    return message;
                }
                _Kept.Add(message);
            }
        }

        /// <summary>
        /// Reads nothing from the socket, so it sees only messages that arrived before the last
        /// Receive returned.
        /// </summary>
        public bool Holds(Func<SocketMessage, bool> match)
        {
            return _Kept.Any(match);
        }

        /// <summary>
        /// Only a start capture carries the position. The answer is picked out by the new
        /// RequestId, which is also sent as the correlation id.
        /// </summary>
        public DeviceCommandResponse Command(MessageType type, BiometricPositionType position = BiometricPositionType.UNKNOWN)
        {
            DeviceCommandRequest request = new DeviceCommandRequest() { RequestId = Guid.NewGuid().ToString() };
            if (type == MessageType.DeviceStartCaptureRequest)
            {
                request.StartCapture = new DeviceCommandRequestStartCapture() { BiometricPosition = position };
            }
            Send(type, request.RequestId, Encoding.ASCII.GetBytes(MessageSerializer.Serialize(request)));
            return MessageSerializer.Deserialize<DeviceCommandResponse>(Receive(m => m.CorrelationID == request.RequestId).Message);
        }

        /// <summary>
        /// Frame and sample requests are BER-encoded rather than XML, and their answers are matched
        /// by correlation id in the same way.
        /// </summary>
        public BERResponse Fetch(MessageType type, BERRequestCode code)
        {
            BERRequest request = new BERRequest() { RequestId = Guid.NewGuid().ToString(), RequestCode = code };
            Send(type, request.RequestId, request.Serialize());
            return BERResponse.Deserialize(Receive(m => m.CorrelationID == request.RequestId).Message);
        }

        public void Dispose()
        {
            _Client.Close();
        }
    }
}
