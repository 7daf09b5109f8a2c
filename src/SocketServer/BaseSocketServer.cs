using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Listens on one port, reads the SocketMessages of each client on a thread of its own and
    /// sends to the client that connected last.
    /// </summary>
    public abstract class BaseSocketServer : IDisposable
    {
        private readonly int _Port;
        private readonly object _SendLock = new object();
        private TcpListener _Listener;
        private TcpClient _Client;

        /// <summary>
        /// Raised once the server is listening.
        /// </summary>
        public event Delegates.SocketServerStartedHandler OnSocketServerStarted;

        protected BaseSocketServer(int port)
        {
            _Port = port;
        }

        public void Start()
        {
            _Listener = new TcpListener(IPAddress.Any, _Port);
            _Listener.Start();
            if (OnSocketServerStarted != null)
            {
                OnSocketServerStarted();
            }
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends the message to the connected client; a failure is logged, not thrown, since the
        /// device sends events from its own threads.
        /// </summary>
        public void Send(SocketMessage message)
        {
            lock (_SendLock)
            {
                try
                {
                    message.Write(_Client.GetStream());
                }
                catch (Exception ex)
                {
                    TraceLogger.Log(GetType().Name + ".Send(): Unable to send " + message.MessageType + " on port " + _Port + " - " + ex.Message, TraceEventType.Error, LogType.ErrorLog);
                }
            }
        }

        /// <summary>
        /// Handles one message read from a client.
        /// </summary>
        protected abstract void OnMessageReceived(SocketMessage message);

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    _Client = client;
                    new Thread(() => Receive(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener has been stopped.
            }
        }

        private void Receive(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    OnMessageReceived(SocketMessage.Read(stream));
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(GetType().Name + ".Receive(): Connection on port " + _Port + " closed - " + ex.Message, TraceEventType.Information, LogType.Message);
            }
            finally
            {
                client.Close();
            }
        }

        public void Dispose()
        {
            _Listener.Stop();
            if (_Client != null)
            {
                _Client.Close();
            }
        }
    }
}
