// Stand-in for the Device Manager, the host program that the VDM plugs into. It is for trying the
// VDM by hand and is not the real Device Manager.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.DeviceManager
{
    /// <summary>
    /// Answers the VDM on the DM socket, and sends the device commands typed on stdin as a client
    /// of the device's XML, video and sample sockets.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: subscribe | start POSITION [MISSING...] | force | stop | frame | sample | quit";

        private static readonly Dictionary<string, TcpClient> _Connections = new Dictionary<string, TcpClient>();
        private static int _HeartBeat;

        public static void Main(string[] args)
        {
            _HeartBeat = args.Length > 0 ? int.Parse(args[0]) : 30;
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["DMSocketPort"]));
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => ServeVdm(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("Listening for the VDM at " + listener.LocalEndpoint + ", HeartBeat " + _HeartBeat + " s");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    RunCommand(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException)
                {
                    Console.WriteLine("Unable to send: " + ex.Message);
                }
            }
        }

        private static void RunCommand(string[] words)
        {
            switch (words.FirstOrDefault())
            {
                case "subscribe":
                    SendCommand(MessageType.DeviceSubscriptionRequest, null);
                    break;
                case "start":
                    if (words.Length > 1 && words.Skip(1).All(word => Enum.IsDefined(typeof(BiometricPositionType), word)))
                    {
                        BiometricPositionType[] positions = words.Skip(1).Select(word => (BiometricPositionType)Enum.Parse(typeof(BiometricPositionType), word)).ToArray();
                        SendCommand(MessageType.DeviceStartCaptureRequest, new DeviceCommandRequestStartCapture() { BiometricPosition = positions[0], MissingBiometrics = positions.Skip(1).ToArray() });
                        break;
                    }
                    goto default;
                case "force":
                    SendCommand(MessageType.DeviceForceCaptureRequest, null);
                    break;
                case "stop":
                    SendCommand(MessageType.DeviceStopCaptureRequest, null);
                    break;
                case "frame":
                    FetchAndPrint(DeviceUri("SlapVideoSocketServerPort"), BERRequestCode.GetFrame, MessageType.BERGetFrameRequest);
                    break;
                case "sample":
                    FetchAndPrint(DeviceUri("SlapSampleSocketServerPort"), BERRequestCode.GetSample, MessageType.BERGetSampleRequest);
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        private static void ServeVdm(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    SocketMessage message = SocketMessage.Read(stream);
                    DeviceManagerEventRequest request = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message.Message);
                    DeviceManagerEventResponse response = new DeviceManagerEventResponse() { RequestId = request.RequestId };
                    string details = request.Connect != null ? string.Format("{0} {1} by {2}, API {3}", request.Connect.VDM.VDMName, request.Connect.VDM.VDMVersion, request.Connect.VDM.Vendor, request.Connect.APIVersion)
                        : request.Ping != null ? request.Ping.VDMName
                        : request.Arrival != null ? string.Format("{0}, serial {1}, model {2}", request.Arrival.DeviceURI, request.Arrival.SerialNumber, request.Arrival.DeviceModel)
                        : request.Removal != null ? request.Removal.DeviceURI : string.Empty;
                    if (request.Connect != null)
                    {
                        response.ConnectResponse = new DeviceManagerEventResponseConnectResponse() { HeartBeat = _HeartBeat };
                    }
                    Console.WriteLine("VDM: " + message.MessageType + " " + request.RequestId + " " + details);
                    Send(stream, message.MessageType, message.CorrelationID, false, Xml(response));
                }
            }
            catch (IOException ex)
            {
                client.Close();
                Console.WriteLine("VDM: connection closed (" + ex.Message + ")");
            }
        }

        private static void SendCommand(MessageType messageType, DeviceCommandRequestStartCapture startCapture)
        {
            DeviceCommandRequest request = new DeviceCommandRequest() { RequestId = Guid.NewGuid().ToString(), StartCapture = startCapture };
            Send(Open(DeviceUri("SlapXmlSocketServerPort"), 0), messageType, request.RequestId, true, Xml(request));
        }

        /// <summary>
        /// Prints what the device sends on the XML socket; a capture-complete event is fetched and
        /// answered.
        /// </summary>
        private static void ReadDevice(string uri, NetworkStream stream)
        {
            try
            {
                while (true)
                {
                    SocketMessage message = SocketMessage.Read(stream);
                    if (message.MessageType == MessageType.DeviceEventRequest)
                    {
                        DeviceEventRequest request = MessageSerializer.Deserialize<DeviceEventRequest>(message.Message);
                        Console.WriteLine("Device: " + message.MessageType + " " + request.RequestId + " SampleURI " + request.CaptureComplete.SampleURI);
                        FetchAndPrint(request.CaptureComplete.SampleURI, BERRequestCode.GetSample, MessageType.BERGetSampleRequest);
                        Send(stream, MessageType.DeviceEventResponse, request.RequestId, false, Xml(new DeviceEventResponse() { RequestId = request.RequestId }));
                        Console.WriteLine("  answered the event");
                    }
                    else
                    {
                        DeviceCommandResponse response = MessageSerializer.Deserialize<DeviceCommandResponse>(message.Message);
                        Console.WriteLine("Device: " + message.MessageType + " " + response.Return.Value + " " + response.Return.FailureReason
                            + (response.Video != null ? " VideoURI " + response.Video.VideoURI : string.Empty));
                    }
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine("Device: XML connection closed (" + ex.Message + ")");
                Drop(uri);
            }
        }

        /// <summary>
        /// Asks the video or sample socket at uri ("ip:port") for a frame or sample and prints the
        /// answer. An answer not given within the receive timeout drops the connection, so that a
        /// late answer is not taken for the next one.
        /// </summary>
        private static void FetchAndPrint(string uri, BERRequestCode requestCode, MessageType messageType)
        {
            lock (_Connections)
            {
                try
                {
                    NetworkStream stream = Open(uri, 5000);
                    BERRequest request = new BERRequest() { RequestId = Guid.NewGuid().ToString(), RequestCode = requestCode };
                    Send(stream, messageType, request.RequestId, true, request.Serialize());
                    SocketMessage message = SocketMessage.Read(stream);
                    BERResponse response = BERResponse.Deserialize(message.Message);
                    byte[] data = response.BiometricSample.Data;
                    string text = string.Format("  {0} {1} {2}, {3} bytes", message.MessageType, response.Return.ReturnValue, response.Return.FailureReason, data.Length);
                    if (data.Length >= 46)
                    {
                        // ISO/IEC 19794-4: a 32-byte general header, then the finger image header
                        long recordLength = data.Skip(8).Take(6).Aggregate(0L, (value, next) => (value << 8) | next);
                        text += string.Format(": record length {0}, finger position {1}, {2} x {3}, quality {4}",
                            recordLength, data[32 + 4], (data[32 + 9] << 8) | data[32 + 10], (data[32 + 11] << 8) | data[32 + 12], data[32 + 7]);
                    }
                    Console.WriteLine(text);
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException)
                {
                    Drop(uri);
                    Console.WriteLine("  no answer from " + uri + " (" + ex.Message + ")");
                }
            }
        }

        /// <summary>
        /// Returns the kept connection to uri ("ip:port"), connecting first when there is none; a
        /// new XML connection gets its reader thread.
        /// </summary>
        private static NetworkStream Open(string uri, int receiveTimeout)
        {
            lock (_Connections)
            {
                TcpClient client;
                if (!_Connections.TryGetValue(uri, out client))
                {
                    string[] parts = uri.Split(':');
                    client = new TcpClient(parts[0], int.Parse(parts[1])) { ReceiveTimeout = receiveTimeout };
                    _Connections[uri] = client;
                    if (uri == DeviceUri("SlapXmlSocketServerPort"))
                    {
                        NetworkStream stream = client.GetStream();
                        new Thread(() => ReadDevice(uri, stream)) { IsBackground = true }.Start();
                    }
                }
                return client.GetStream();
            }
        }

        private static void Drop(string uri)
        {
            lock (_Connections)
            {
                TcpClient client;
                if (_Connections.TryGetValue(uri, out client))
                {
                    client.Close();
                    _Connections.Remove(uri);
                }
            }
        }

        private static void Send(NetworkStream stream, MessageType messageType, string correlationId, bool isRequest, byte[] message)
        {
            SocketMessage socketMessage = new SocketMessage() { IsRequest = isRequest, MessageType = messageType, CorrelationID = correlationId, Message = message };
            lock (stream)
            {
                socketMessage.Write(stream);
            }
        }

        private static byte[] Xml(object message)
        {
            return Encoding.ASCII.GetBytes(MessageSerializer.Serialize(message));
        }

        private static string DeviceUri(string portSetting)
        {
            return IPAddress.Loopback + ":" + ConfigurationManager.AppSettings[portSetting];
        }
    }
}
