/*
 * Keeps one TCP connection to the Device Manager, opened by the first SendRequest by trying each
 * configured port in turn. Sends, connects and disconnects share _SendLock. Each connection gets a
 * background reader thread that reads SocketMessages, clears their correlation ids and hands the
 * XML body to the event matching the message type. After that reader closes its client, the next
 * send throws SocketAgentException and clears _Client, so the send after that reconnects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// Shared by the four response events; handlers run on the reader thread.
    /// </summary>
    public delegate void DeviceManagerEventResponseHandler(DeviceManagerEventResponse response);

    /// <summary>
    /// The VDM's connection to the Device Manager: sends requests, and raises the Device Manager's
    /// responses, by their message type, from a reader thread.
    /// </summary>
    public class DeviceManagerSocketAgent
    {
        private readonly string _IPAddress;
        /// <summary>
        /// Tried in list order; the first port that accepts is used.
        /// </summary>
        private readonly List<int> _Ports;
        private readonly object _SendLock = new object();
        /// <summary>
        /// Null until the first send and after Disconnect; only Connect assigns it.
        /// </summary>
        private TcpClient _Client;

        public event DeviceManagerEventResponseHandler OnHandshakeEventResponse;
        public event DeviceManagerEventResponseHandler OnPingEventResponse;
        public event DeviceManagerEventResponseHandler OnDeviceArrivalEventResponse;
        public event DeviceManagerEventResponseHandler OnDeviceRemovalEventResponse;

        public DeviceManagerSocketAgent(string ipAddress, List<int> ports)
        {
            _IPAddress = ipAddress;
            _Ports = ports;
        }

        /// <summary>
        /// Sends the request, connecting first when there is no connection, and lists its
        /// correlation id until the response arrives.
        /// </summary>
        public void SendRequest(SocketMessage message)
        {
            lock (_SendLock)
            {
                try
                {
                    if (_Client == null)
                    {
                        // A SocketAgentException from Connect is outside the catch filter, so it
                        // reaches the caller unwrapped and without Disconnect.
                        Connect();
                    }
                    // Listed before the write so a fast response cannot be read and removed before
                    // Add runs.
                    CorrelationIDDictionary.Add(message.CorrelationID);
                    // On a client the reader has closed, GetStream throws ObjectDisposedException,
                    // which is an InvalidOperationException and so is caught below.
                    message.Write(_Client.GetStream());
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
                {
                    // Disconnect takes _SendLock again; Monitor locks are reentrant, so this does
                    // not deadlock.
                    Disconnect();
                    throw new SocketAgentException("Unable to send " + message.MessageType + " to the Device Manager - " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Closing the client makes the reader's blocked read throw, which ends its thread with a
        /// log entry.
        /// </summary>
        public void Disconnect()
        {
            lock (_SendLock)
            {
                if (_Client != null)
                {
                    _Client.Close();
                    _Client = null;
                }
            }
        }

        /// <summary>
        /// Connects to the first port that accepts.
        /// </summary>
        private void Connect()
        {
            foreach (int port in _Ports)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(_IPAddress, port);
                }
                catch (SocketException)
                {
                    // A TcpClient that failed to connect is closed and replaced by a fresh one for
                    // the next port.
                    client.Close();
                    continue;
                }
                _Client = client;
                // The lambda captures the local client, not _Client, so the reader closes only its
                // own connection.
                new Thread(() => Receive(client)) { IsBackground = true }.Start();
                return;
            }
            // Reached when every port refused or the list is empty; e.g. ports 5000 and 5001 both
            // refused gives "on port(s) 5000, 5001".
            throw new SocketAgentException("No Device Manager accepts connections at " + _IPAddress + " on port(s) " + string.Join(", ", _Ports));
        }

        private void Receive(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    // Blocks until a whole message has arrived; end of stream or a socket error
                    // throws and ends the loop.
                    SocketMessage message = SocketMessage.Read(stream);
                    // Each message read clears its id, even one whose type has no handler.
                    CorrelationIDDictionary.Remove(message.CorrelationID);
                    // Copying the event to a local means an unsubscribe between the null check and
                    // the call cannot cause a NullReferenceException.
                    DeviceManagerEventResponseHandler handler = null;
                    // Any other message type is read and dropped.
                    switch (message.MessageType)
                    {
                        case MessageType.Connect:
                            handler = OnHandshakeEventResponse;
                            break;
                        case MessageType.Ping:
                            handler = OnPingEventResponse;
                            break;
                        case MessageType.DeviceArrival:
                            handler = OnDeviceArrivalEventResponse;
                            break;
                        case MessageType.DeviceRemoval:
                            handler = OnDeviceRemovalEventResponse;
                            break;
                    }
                    if (handler != null)
                    {
                        // Runs on this reader thread, so a slow handler delays later responses,
                        // and an exception from it or from a malformed body ends the connection
                        // through the catch below.
                        handler(MessageSerializer.Deserialize<DeviceManagerEventResponse>(message.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exit, including a close by Disconnect, is logged as information.
                TraceLogger.Log("DeviceManagerSocketAgent.Receive(): Connection to the Device Manager closed - " + ex.Message, TraceEventType.Information, LogType.Connect);
            }
            finally
            {
                // The next request finds the client closed and fails, so the VDM handshakes anew.
                client.Close();
            }
        }
    }
}
