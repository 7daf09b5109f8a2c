using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using Peltevel.Dormezo.OBBERIA.EC.SocketAgents;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// This is the main class that handles all the low level operation required for VDM and Device Manager communication
    /// and Device Object and VDM communication.
    /// </summary>
    public class VDMManager : IDisposable
    {
        #region Class Variables

        #region Public Class Variables
        /// <summary>
        /// Represents the name of the VDM instantiated with this VDM Manager(Device Manager)
        /// </summary>
        public static string VDMName { get; private set; }
        #endregion

        #region Private Class Variables
        private ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);
        /// <summary>
        /// These dictionaries are static, so every instance shares them, together with the slap
        /// device below.
        /// </summary>
        private static Dictionary<string, BaseDeviceObject> _Devices = new Dictionary<string, BaseDeviceObject>();
        private static Dictionary<string, DeviceManagerEventRequest> _DeviceArrivals = new Dictionary<string, DeviceManagerEventRequest>();
        /// <summary>
        /// This is the ping interval in seconds. It is replaced by the DM's HeartBeat once the
        /// connection is made.
        /// </summary>
        private int _PingInterval = 30;
        private static int[] _PortNumbers = null;
        #endregion

        #endregion

        #region Instance Variables
        private DeviceManagerSocketAgent _DMSocketAgent = null;
        private bool _IsConnectedToDeviceManager;
        #endregion

        #region Constructors/Destructor
        /// <summary>
        /// Constructor instantiates the VDM name, Socket communication with device manager
        /// </summary>
        public VDMManager()
        {
            VDMName = "Veltra Fingerprint VDM";
            // The defaults must be set before GetPortNumbers runs below, because its fallback
            // copies this static array.
            _PortNumbers = new int[] { 4401, 4402, 4403, 4404, 4405, 4406, 4407, 4408, 4409, 4410 };

            IPAddress deviceManagerIPAddress;
            // A blank or whitespace-only setting uses the loopback address. Any other value must
            // parse as an IP address, or IPAddress.Parse throws FormatException here.
            if (ConfigurationManager.AppSettings["DMIPAddress"] != null && ConfigurationManager.AppSettings["DMIPAddress"].Trim() != string.Empty)
            {
                deviceManagerIPAddress = IPAddress.Parse(ConfigurationManager.AppSettings["DMIPAddress"]);
            }
            else
            {
                deviceManagerIPAddress = IPAddress.Loopback;
            }

            _DMSocketAgent = new DeviceManagerSocketAgent(deviceManagerIPAddress.ToString(), GetPortNumbers());
            _DMSocketAgent.OnHandshakeEventResponse += DMSocketAgentOnHandshakeEventResponse;
            _DMSocketAgent.OnPingEventResponse += DMSocketAgentOnPingEventResponse;
        }

        /// <summary>
        /// Releases the notifying event and disconnects from the Device Manager
        /// </summary>
        /// <param name="disposing">True when called from Dispose()</param>
        private void Dispose(bool disposing)
        {
            // Called with false from the finalizer, this does nothing, because the event and the
            // socket agent are released only through Dispose().
            if (disposing)
            {
                _ThreadNotifyingEvent.Close();
                _ThreadNotifyingEvent = null;

                _DMSocketAgent.Disconnect();
                // Both fields are null after disposal, so later calls that use them throw
                // NullReferenceException.
                _DMSocketAgent = null;
            }
        }
        #endregion

        #region Public Instance Methods
        /// <summary>
        /// Starts the VDM so that it starts polling the devices connected and gets in communication with Device Manager
        /// </summary>
        public void Start(object data)
        {
            // The handshake blocks until the DM accepts, so device objects, and any arrivals they
            // report, start only once a connection exists.
            HandshakeWithDeviceManager();
            StartDeviceObjects();
        }

        /// <summary>
        /// Stops the activities of the VDM
        /// </summary>
        public void Shutdown()
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.Shutdown(): Initiating VDM {0} shutdown", VDMName), System.Diagnostics.TraceEventType.Information, LogType.Shutdown);

            // Looping over a copy keeps the iteration valid even if a removal handler takes the
            // device out of _Devices while it is being shut down.
            foreach (BaseDeviceObject device in _Devices.Values.ToList())
            {
                device.ShutdownDevice();

                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.Shutdown(): Device {0} has been shut down", device.DeviceUri), System.Diagnostics.TraceEventType.Information, LogType.Shutdown);
            }

            // The socket stays open for 3 seconds after the devices are shut down, so removal
            // requests raised during that time can still be sent.
            Thread.Sleep(3000);

            _DMSocketAgent.Disconnect();

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.Shutdown(): VDM {0} has been shut down", VDMName), System.Diagnostics.TraceEventType.Information, LogType.Shutdown);
        }
        #endregion Public Instance Methods

        #region Private Instance Methods

        /// <summary>
        /// Method to be called when the DM has sent a connect response after successful validation
        /// </summary>
        /// <param name="deviceManagerEventResponse"></param>
        private void DMSocketAgentOnHandshakeEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnHandshakeEventResponse(): Received connect response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), System.Diagnostics.TraceEventType.Information, LogType.ConnectResponse);
            if (deviceManagerEventResponse.ConnectResponse != null)
            {
                _IsConnectedToDeviceManager = true;
                // HeartBeat is taken as seconds. A value of 0 makes the ping loop send without any
                // pause.
                _PingInterval = deviceManagerEventResponse.ConnectResponse.HeartBeat;
                // Pinging starts before the waiting thread is released and runs on its own pool
                // thread at the interval the DM supplied.
                PingDeviceManager();
            }
            else
            {
                // A response without ConnectResponse counts as a refusal. The handshake loop tries
                // again after its pause.
                _IsConnectedToDeviceManager = false;
            }
            _ThreadNotifyingEvent.Set();
        }

        /// <summary>
        /// Method that is called when the DM has sent a response to the ping request
        /// </summary>
        /// <param name="deviceManagerEventResponse"></param>
        private void DMSocketAgentOnPingEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnPingEventResponse(): Received ping response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), System.Diagnostics.TraceEventType.Information, LogType.PingResponse);
        }

        /// <summary>
        /// Method that is called when the DM has sent a response to the device arrival request
        /// </summary>
        /// <param name="deviceManagerEventResponse"></param>
        private void DMSocketAgentOnDeviceArrivalEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnDeviceArrivalEventResponse(): Received device arrival response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), System.Diagnostics.TraceEventType.Information, LogType.DeviceArrivalResponse);
        }

        /// <summary>
        /// Method that is called when the DM has sent a response to the device removal request
        /// </summary>
        /// <param name="deviceManagerEventResponse"></param>
        private void DMSocketAgentOnDeviceRemovalEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnDeviceRemovalEventResponse(): Received device removal response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), System.Diagnostics.TraceEventType.Information, LogType.DeviceRemovalResponse);
        }

        /// <summary>
        /// Establishes communication with Device Manager on supplied socket
        /// </summary>
        private void HandshakeWithDeviceManager()
        {
            _IsConnectedToDeviceManager = false;

            do
            {
                // Resetting before each attempt keeps a Set from the previous attempt from
                // releasing the wait early. Only the handshake response handler or the send
                // failure in SendHandshakeSignal sets the event.
                _ThreadNotifyingEvent.Reset();
                ThreadPool.QueueUserWorkItem(SendHandshakeSignal);
                _ThreadNotifyingEvent.WaitOne();
                // The 10-second pause follows every attempt, including the one that succeeds,
                // before the flag is checked again.
                Thread.Sleep(10000);
            } while (_IsConnectedToDeviceManager == false);

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.HandshakeWithDeviceManager(): Connected to Device Manager"), System.Diagnostics.TraceEventType.Information, LogType.Connect);
        }

        /// <summary>
        /// Sends a Ping request to the device manager periodically to check if it's up and running
        /// </summary>
        private void PingDeviceManager()
        {
            ThreadPool.QueueUserWorkItem(SendPingSignal);
        }

        /// <summary>
        /// Gets port numbers on which Device Manager communication socket is to be created. 
        /// </summary>
        private static List<int> GetPortNumbers()
        {
            List<int> ports = new List<int>();
            string sPort = ConfigurationManager.AppSettings["DMSocketPort"];
            // A missing, empty or "0" setting uses all ten default ports, 4401 to 4410. Text that
            // is not a number falls back to the same list.
            if (string.IsNullOrEmpty(sPort) || sPort == "0")
            {
                //*** Port number is not present in the config file
                ports.AddRange(_PortNumbers);
            }
            else
            {
                try
                {
                    // Only a FormatException falls back to the defaults. Any other conversion
                    // failure propagates out of the constructor.
                    ports.Add(Convert.ToInt32(sPort, CultureInfo.CurrentCulture));
                }
                catch (FormatException)
                {
                    ports.AddRange(_PortNumbers);
                }
            }

            return ports;
        }

        /// <summary>
        /// Sends a handshake message to the device manager 
        /// </summary>
        /// <param name="state">Default state for the ThreadPool</param>
        private void SendHandshakeSignal(object state)
        {
            DeviceManagerEventRequest handshakeRequest = new DeviceManagerEventRequest();
            handshakeRequest.RequestId = Guid.NewGuid().ToString();
            handshakeRequest.Connect = new DeviceManagerEventRequestConnect();
            handshakeRequest.Connect.APIVersion = "1.1.0.18";
            handshakeRequest.Connect.VDM = new DeviceManagerEventRequestConnectVDM();
            handshakeRequest.Connect.VDM.VDMName = VDMName;
            handshakeRequest.Connect.VDM.VDMVersion = "3.3.0";
            handshakeRequest.Connect.VDM.Vendor = "Veltra Biometrics";

            SocketMessage socketMessage = new SocketMessage() { CorrelationID = handshakeRequest.RequestId, IsRequest = true, MessageType = MessageType.Connect };
            // Encoding.ASCII replaces any character outside ASCII with '?' in the serialized
            // message.
            socketMessage.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(handshakeRequest));

            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendHandshakeSignal(): Sending connect request to DM with Request Id:{0}", socketMessage.CorrelationID), System.Diagnostics.TraceEventType.Information, LogType.Connect);
                _DMSocketAgent.SendRequest(socketMessage);
            }
            catch (SocketAgentException ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendHandshakeSignal(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), System.Diagnostics.TraceEventType.Error, LogType.Connect);
                // A failed send ends this attempt at once. Clearing the flag and setting the event
                // make the handshake loop pause and retry.
                _IsConnectedToDeviceManager = false;
                _ThreadNotifyingEvent.Set();
            }
        }

        /// <summary>
        /// Sends a ping signal to the device manager
        /// </summary>
        /// <param name="state">Default state for the thread pool</param>
        private void SendPingSignal(object state)
        {
            DeviceManagerEventRequest pingRequest = new DeviceManagerEventRequest();
            pingRequest.Ping = new DeviceManagerEventRequestPing() { VDMName = VDMName };
            bool connectionLost = false;
            int retry = 0;

            while (!connectionLost)
            {
                // A ping whose id is still listed in CorrelationIDDictionary when the next round
                // starts counts as a miss, and any other outcome resets the count. Pings A, B and
                // C going unanswered in a row give retry 1, 2 and 3, so with a HeartBeat of 30 the
                // loss is declared after about 90 seconds.
                if (pingRequest.RequestId != null && CorrelationIDDictionary.Contains(pingRequest.RequestId))
                {
                    retry++;
                    if (retry >= 3)
                    {
                        connectionLost = true;
                        break;
                    }
                }
                else
                {
                    connectionLost = false;
                    retry = 0;
                }

                // The same request object is reused each round and gets only a new id. The
                // previous id is checked above before it is replaced.
                pingRequest.RequestId = Guid.NewGuid().ToString();

                SocketMessage socketMessage = new SocketMessage() { CorrelationID = pingRequest.RequestId, IsRequest = true, MessageType = MessageType.Ping };
                socketMessage.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(pingRequest));

                try
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendPingSignal(): Sending ping request to DM with Request Id:{0}", socketMessage.CorrelationID), System.Diagnostics.TraceEventType.Information, LogType.Ping);
                    _DMSocketAgent.SendRequest(socketMessage);
                }
                catch (SocketAgentException ex)
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendPingSignal(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), System.Diagnostics.TraceEventType.Error, LogType.Ping);
                    connectionLost = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Anything else, such as the agent being gone after Dispose, ends the pinging.
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendPingSignal(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), System.Diagnostics.TraceEventType.Error, LogType.Ping);
                    break;
                }

                Thread.Sleep(_PingInterval * 1000);
            }

            if (connectionLost)
            {
                // Recovery runs on its own pool thread, so this ping loop ends here. The next
                // successful handshake starts a fresh loop through the handshake response handler.
                ThreadPool.QueueUserWorkItem(HandleConnectionReset);
            }
        }

        /// <summary>
        /// Handle the scenario when the existing connection with DM is broken
        /// </summary>
        /// <param name="data">Default state for the thread pool</param>
        private void HandleConnectionReset(object data)
        {
            HandshakeWithDeviceManager();

            // Stored arrival requests are replayed with their original RequestId, so every device
            // still attached is announced again on the new connection.
            foreach (DeviceManagerEventRequest deviceArrival in _DeviceArrivals.Values)
            {
                SendDeviceArrivalRequest(deviceArrival);
            }
        }

        /// <summary>
        /// Sends a device arrival notification to the DM informing it about the new device connection
        /// </summary>
        /// <param name="deviceArrival"></param>
        private void SendDeviceArrivalRequest(DeviceManagerEventRequest deviceArrival)
        {
            //*** Send device connect request to the device manager
            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceArrivalRequest(): Sending {0} device arrival event request with device URI {1} to DM with RequestId:{2}", deviceArrival.Arrival.Modality.ToString(), deviceArrival.Arrival.DeviceURI, deviceArrival.RequestId), System.Diagnostics.TraceEventType.Information, LogType.DeviceArrival);

                SocketMessage message = new SocketMessage() { CorrelationID = deviceArrival.RequestId, IsRequest = true, MessageType = MessageType.DeviceArrival };
                message.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceArrival));
                _DMSocketAgent.SendRequest(message);
            }
            catch (SocketAgentException ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceArrivalRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), System.Diagnostics.TraceEventType.Error, LogType.DeviceArrival);
            }
        }

        /// <summary>
        /// Sends a device removal notification to the DM informing it about the device disconnect
        /// </summary>
        /// <param name="deviceRemoval"></param>
        private void SendDeviceRemovalRequest(DeviceManagerEventRequest deviceRemoval)
        {
            
            //*** Send device disconnect request to the DM
            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceRemovalRequest(): Sending device removal event request for device URI {0} to DM with RequestId:{1}", deviceRemoval.Removal.DeviceURI, deviceRemoval.RequestId), System.Diagnostics.TraceEventType.Information, LogType.DeviceRemoval);

                SocketMessage message = new SocketMessage() { CorrelationID = deviceRemoval.RequestId, IsRequest = true, MessageType = MessageType.DeviceRemoval };
                message.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceRemoval));
                _DMSocketAgent.SendRequest(message);
            }
            catch (SocketAgentException ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceRemovalRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), System.Diagnostics.TraceEventType.Error, LogType.DeviceRemoval);
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the VDM Manager and its class members
        /// </summary>
        public void Dispose()
        {
            // GC.SuppressFinalize keeps the finalizer from running once Dispose has already
            // cleaned up.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Disposes the VDM Manager and its class members
        /// </summary>
        ~VDMManager()
        {
            Dispose(false);
        }
        #endregion

        #region Device Related Code. The VDM should handle these parts correctly
        
        #region Variables
        private static FingerDeviceObject _SlapDevice = null;
        #endregion

        private void StartDeviceObjects()
        {
            // These responses are only logged, and the handlers are attached here rather than in
            // the constructor.
            _DMSocketAgent.OnDeviceArrivalEventResponse += DMSocketAgentOnDeviceArrivalEventResponse;
            _DMSocketAgent.OnDeviceRemovalEventResponse += DMSocketAgentOnDeviceRemovalEventResponse;

            _SlapDevice = new FingerDeviceObject();
            // The handlers are attached before Initialize, so an arrival raised during
            // initialisation is not missed.
            _SlapDevice.OnDeviceArrivalEventRequest += SlapDeviceOnDeviceArrivalEventRequest;
            _SlapDevice.OnDeviceRemovalEventRequest += SlapDeviceOnDeviceRemovalEventRequest;

            _SlapDevice.Initialize();
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.StartDeviceObjects(): Initialized Slap Device Object with URI {0}", _SlapDevice.DeviceUri), System.Diagnostics.TraceEventType.Information, LogType.DeviceInitialization);
        }

        private void SlapDeviceOnDeviceArrivalEventRequest(DeviceManagerEventRequest deviceArrival)
        {
            // Both dictionaries are keyed by the slap device's URI, not by anything in the
            // request. A second arrival without a removal in between throws ArgumentException from
            // Add.
            _Devices.Add(_SlapDevice.DeviceUri, _SlapDevice);
            _DeviceArrivals.Add(_SlapDevice.DeviceUri, deviceArrival);
            SendDeviceArrivalRequest(deviceArrival);
        }

        private void SlapDeviceOnDeviceRemovalEventRequest(DeviceManagerEventRequest deviceRemoval)
        {
            _Devices.Remove(_SlapDevice.DeviceUri);
            // Dropping the stored arrival stops this device from being re-announced after a
            // reconnect.
            _DeviceArrivals.Remove(_SlapDevice.DeviceUri);
            SendDeviceRemovalRequest(deviceRemoval);
        }
        #endregion
    }
}
