using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents;
using Peltevel.Dormezo.OBBERIA.EC.SocketServer;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// Base device object for a fingerprint device
    /// </summary>
    public abstract class BaseDeviceObject : IDeviceObject, IDisposable
    {
        // Current frame received from the device
        private volatile byte[] _CurrentFrame;

        // Indicates whether the start capture response has been sent
        private volatile bool _StartCaptureResponseSent;

        // Indicates whether the capture is complete
        private volatile bool _CaptureComplete;

        // Indicates whether the capture has started
        private volatile bool _CaptureStarted;

        #region Abstract methods

        /// <summary>
        /// Initializes the fingerprint device
        /// </summary>
        public abstract void Initialize();


        /// <summary>
        /// Shuts down the fingerprint device
        /// </summary>
        public abstract void Shutdown();


        /// <summary>
        /// Subscribes for events from the device
        /// </summary>
        /// <param name="subscriptionRequest">DeviceCommandRequest object</param>
        public abstract void Subscribe(DeviceCommandRequest subscriptionRequest);


        /// <summary>
        /// Starts capture on the device
        /// </summary>
        /// <param name="startCaptureRequest">DeviceCommandRequest object</param>
        public abstract void StartCapture(DeviceCommandRequest startCaptureRequest);


        /// <summary>
        /// Forces capture on the device
        /// </summary>
        /// <param name="forceCaptureRequest">DeviceCommandRequest object</param>
        public abstract void ForceCapture(DeviceCommandRequest forceCaptureRequest);


        /// <summary>
        /// Stops capture on the device
        /// </summary>
        /// <param name="stopCaptureRequest">DeviceCommandRequest object</param>
        public abstract void StopCapture(DeviceCommandRequest stopCaptureRequest);


        /// <summary>
        /// Gets preview frame from the device
        /// </summary>
        /// <param name="getFrameRequest">BERRequest object</param>
        public abstract void GetFrame(BERRequest getFrameRequest);


        /// <summary>
        /// Gets sample from the device
        /// </summary>
        /// <param name="getSampleRequest">BERRequest object</param>
        public abstract void GetSample(BERRequest getSampleRequest);

        #endregion

        #region Protected properties

        /// <summary>
        /// Gets or sets the local IP address
        /// </summary>
        protected IPAddress LocalIPAddress { get; set; }


        /// <summary>
        /// Gets or sets the Device URI
        /// </summary>
        public string DeviceUri { get; set; }


        #endregion

        #region Protected properties - Capture and Threading

        /// <summary>
        /// Gets or sets whether the device capture is started
        /// </summary>
        protected bool CaptureStarted
        {
            // The volatile backing fields make a flag written while handling one request visible
            // at once to other threads.
            get { return _CaptureStarted; }
            set { _CaptureStarted = value; }
        }


        /// <summary>
        /// Gets or sets whether the device capture is complete
        /// </summary>
        protected bool CaptureComplete
        {
            get { return _CaptureComplete; }
            set { _CaptureComplete = value; }
        }


        /// <summary>
        /// Gets or sets the ManualResetEvent class to determine Xml socket server has started
        /// </summary>
        protected ManualResetEvent XmlThreadNotifyingEvent { get; set; }


        /// <summary>
        /// Gets or sets the ManualResetEvent class to determine video socket server has started
        /// </summary>
        protected ManualResetEvent VideoThreadNotifyingEvent { get; set; }


        /// <summary>
        /// Gets or sets the ManualResetEvent class to determine sample socket server has started
        /// </summary>
        protected ManualResetEvent SampleThreadNotifyingEvent { get; set; }

        #endregion

        #region Protected properties - Socket servers

        /// <summary>
        /// Gets or sets the XML socket server port
        /// </summary>
        protected int XmlSocketServerPort { get; set; }


        /// <summary>
        /// Gets or sets the video socket server port
        /// </summary>
        protected int VideoSocketServerPort { get; set; }


        /// <summary>
        /// Gets or sets the sample socket server port
        /// </summary>
        protected int SampleSocketServerPort { get; set; }


        /// <summary>
        /// Gets or sets the XML socket server
        /// </summary>
        protected XmlSocketServer XmlSocketServer { get; set; }


        /// <summary>
        /// Gets or sets the video (preview) socket server
        /// </summary>
        protected VideoSocketServer VideoSocketServer { get; set; }


        /// <summary>
        /// Gets or sets the sample (image) socket server
        /// </summary>
        protected SampleSocketServer SampleSocketServer { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// This event is raised when a device arrives
        /// </summary>
        public event DeviceArrivalEventRequestHandler OnDeviceArrivalEventRequest;


        /// <summary>
        /// This event is raised when a device is removed
        /// </summary>
        public event DeviceRemovalEventRequestHandler OnDeviceRemovalEventRequest;

        #endregion

        #region Constructors and destructors

        /// <summary>
        /// Initializes the BaseDeviceObject class
        /// </summary>
        public BaseDeviceObject()
        {
            #region Read Local IP Address from configuration settings

            // A missing or blank setting falls back to loopback. Any other value must be a literal
            // IP address, since IPAddress.Parse throws FormatException and the constructor then
            // fails. This address is the one handed to the client in the start-capture video URI.
            if ((System.Configuration.ConfigurationManager.AppSettings["IPAddress"] != null) &&
                (System.Configuration.ConfigurationManager.AppSettings["IPAddress"].Trim() != string.Empty))
            {
                this.LocalIPAddress = IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["IPAddress"]);
            }
            else
            {
                this.LocalIPAddress = IPAddress.Loopback;
            }

            #endregion

            // Starting with CaptureComplete true and CaptureStarted false means stop and force are
            // refused with NoValidCaptureToStop. A GetSample before the first capture finds no
            // frame and is answered with NoValidCaptureToStop.
            this.CaptureComplete = true;
            this.CaptureStarted = false;

            // The Start*Socket methods build each server from these ports, so a derived class sets
            // them before starting the servers.
            this.XmlSocketServerPort = 0;
            this.VideoSocketServerPort = 0;
            this.SampleSocketServerPort = 0;

            // Created unsignalled. Each is set by its server's started callback and, being
            // manual-reset, stays set, so a derived class can wait on it to know that server has
            // started.
            this.XmlThreadNotifyingEvent = new ManualResetEvent(false);
            this.VideoThreadNotifyingEvent = new ManualResetEvent(false);
            this.SampleThreadNotifyingEvent = new ManualResetEvent(false);
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Shuts down the device and its socket servers
        /// </summary>
        public void ShutdownDevice()
        {
            // The device is shut down first. After a 200 ms pause the video, sample and finally
            // the XML server are disposed, so the command channel is the last to go.
            this.Shutdown();

            Thread.Sleep(200);

            this.ShutdownVideoSocket();
            this.ShutdownSampleSocket();
            this.ShutdownXmlSocket();
        }

        #endregion

        #region Private methods


        /// <summary>
        /// Runs when the XML server reports it has started. The two handlers below do the same for
        /// the video and sample servers.
        /// </summary>
        private void XmlSocketServerOnSocketServerStarted()
        {
            this.XmlThreadNotifyingEvent.Set();
        }


        private void VideoSocketServerOnSocketServerStarted()
        {
            this.VideoThreadNotifyingEvent.Set();
        }


        private void SampleSocketServerOnSocketServerStarted()
        {
            this.SampleThreadNotifyingEvent.Set();
        }


        /// <summary>
        /// Handles XmlSocketServerOnSubscriptionRequest event
        /// </summary>
        /// <param name="subscriptionRequest">XML socket server subscription request</param>
        private void XmlSocketServerOnSubscriptionRequest(DeviceCommandRequest subscriptionRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnSubscriptionRequest(): " +
                "Received subscription request with Request Id:{0}",
                subscriptionRequest.RequestId),
                TraceEventType.Information, LogType.Message);

            DeviceCommandResponse deviceCommandResponseMessage = new DeviceCommandResponse();

            deviceCommandResponseMessage.RequestId = subscriptionRequest.RequestId;
            deviceCommandResponseMessage.Return = new DeviceCommandResponseReturn();
            // On failure State is left null. On success State.Detected is always reported as false
            // here.
            try
            {

                this.Subscribe(subscriptionRequest);
                deviceCommandResponseMessage.Return.Value = ReturnValueCode.Success;
                deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.None;
                deviceCommandResponseMessage.State = new DeviceCommandResponseState();
                deviceCommandResponseMessage.State.Detected = false;

            }
            catch
            {
                deviceCommandResponseMessage.Return.Value = ReturnValueCode.Failure;
                deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.DeviceProviderInternalError;
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnSubscriptionRequest(): " +
                "Sending subscription response for Request Id:{0}",
                subscriptionRequest.RequestId),
                TraceEventType.Information, LogType.SubscriptionResponseLog);

            SocketMessage socketMessage = new SocketMessage()
            {
                IsRequest = false,
                MessageType = MessageType.DeviceCommandResponse,
                CorrelationID = deviceCommandResponseMessage.RequestId
            };

            // Encoding.ASCII turns any non-ASCII character in the serialized XML into '?', so the
            // response must be plain ASCII to reach the client unchanged.
            socketMessage.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceCommandResponseMessage));

            // Every path through this handler ends here, so each subscription request gets exactly
            // one response, success or failure. The other command handlers follow the same rule.
            this.XmlSocketServer.Send(socketMessage);

        }


        /// <summary>
        /// Handles XmlSocketServerOnStartCaptureRequest event
        /// </summary>
        /// <param name="startCaptureRequest">XML socket server start capture request</param>
        private void XmlSocketServerOnStartCaptureRequest(DeviceCommandRequest startCaptureRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnStartCaptureRequest(): " +
                "Received start capture request with Request Id:{0}",
                startCaptureRequest.RequestId),
                TraceEventType.Information, LogType.RequestLog);

            DeviceCommandResponse deviceCommandResponseMessage = new DeviceCommandResponse();

            deviceCommandResponseMessage.RequestId = startCaptureRequest.RequestId;
            deviceCommandResponseMessage.Return = new DeviceCommandResponseReturn();

            // A second start while one is running is refused as busy without touching the device.
            if (this.CaptureStarted)
            {
                deviceCommandResponseMessage.Return.Value = ReturnValueCode.Failure;
                deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.DeviceServiceBusy;
            }
            else
            {
                // The flags change before StartCapture runs, so sample requests handled while
                // StartCapture is in progress go unanswered until the capture completes. If
                // StartCapture throws, the flags stay as set here. Every further start request is
                // then answered DeviceServiceBusy until a force capture, or a stop that succeeds,
                // clears CaptureStarted.
                this.CaptureStarted = true;
                this.CaptureComplete = false;
                // Cleared only when a new capture is accepted, so it stays false while
                // StartCapture runs and the response is built.
                this._StartCaptureResponseSent = false;

                try
                {
                    this.StartCapture(startCaptureRequest);
                    deviceCommandResponseMessage.Video = new DeviceCommandResponseVideo();
                    deviceCommandResponseMessage.Video.VideoURI =
                        this.LocalIPAddress.ToString() + ":" + this.VideoSocketServerPort.ToString();
                    deviceCommandResponseMessage.Return.Value = ReturnValueCode.Success;
                    deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.None;
                }
                catch
                {
                    deviceCommandResponseMessage.Return.Value = ReturnValueCode.Failure;
                    deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.DeviceProviderInternalError;
                }
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnStartCaptureRequest(): " +
                "Sending start capture response for Request Id:{0}",
                startCaptureRequest.RequestId),
                TraceEventType.Information, LogType.ResponseLog);

            SocketMessage socketMessage = new SocketMessage()
            {
                IsRequest = false,
                MessageType = MessageType.DeviceStartCaptureResponse,
                CorrelationID = deviceCommandResponseMessage.RequestId
            };

            socketMessage.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceCommandResponseMessage));

            this.XmlSocketServer.Send(socketMessage);

            // Set on every path, including the busy and failure answers, once Send has returned.
            _StartCaptureResponseSent = true;
        }


        /// <summary>
        /// Handles XmlSocketServerOnForceCaptureRequest event
        /// </summary>
        /// <param name="forceCaptureRequest">XML socket server force capture request</param>
        private void XmlSocketServerOnForceCaptureRequest(DeviceCommandRequest forceCaptureRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnForceCaptureRequest(): " +
                "Received force capture request with Request Id:{0}",
                forceCaptureRequest.RequestId),
                TraceEventType.Information, LogType.ForceCaptureRequestLog);

            DeviceCommandResponse deviceCommandResponseMessage = new DeviceCommandResponse();

            deviceCommandResponseMessage.RequestId = forceCaptureRequest.RequestId;
            deviceCommandResponseMessage.Return = new DeviceCommandResponseReturn();

            // Force needs a started capture and is refused otherwise.
            if (!this.CaptureStarted)
            {
                deviceCommandResponseMessage.Return.Value = ReturnValueCode.Failure;
                deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.NoValidCaptureToStop;
            }
            else
            {
                try
                {
                    // ForceCapture is skipped when the device already reported completion, yet the
                    // request still succeeds. CaptureStarted is cleared on both success and
                    // failure. CaptureComplete is left to the derived class, so it does not follow
                    // the force.
                    if (!this.CaptureComplete)
                    {
                        this.ForceCapture(forceCaptureRequest);
                    }
                    this.CaptureStarted = false;
                    deviceCommandResponseMessage.Return.Value = ReturnValueCode.Success;
                    deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.None;
                }
                catch
                {
                    deviceCommandResponseMessage.Return.Value = ReturnValueCode.Failure;
                    deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.DeviceProviderInternalError;
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                    this.GetType().Name + ".XmlSocketServerOnForceCaptureRequest(): UnableToPerformRequest ID{0}",
                    forceCaptureRequest.RequestId),
                    TraceEventType.Information, LogType.ErrorLog);                   
                    // Also cleared on failure, so a new start is accepted even though forcing
                    // failed.
                    this.CaptureStarted = false;
                }
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnForceCaptureRequest(): " +
                "Sending force capture response for Request Id:{0}",
                forceCaptureRequest.RequestId),
                TraceEventType.Information, LogType.ErrorLog);

            SocketMessage socketMessage = new SocketMessage()
            {
                IsRequest = false,
                MessageType = MessageType.DeviceForceCaptureResponse,
                CorrelationID = deviceCommandResponseMessage.RequestId
            };

            socketMessage.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceCommandResponseMessage));

            this.XmlSocketServer.Send(socketMessage);
        }


        /// <summary>
        /// Handles XmlSocketServerOnStopCaptureRequest event
        /// </summary>
        /// <param name="stopCaptureRequest">XML socket server stop capture request</param>
        private void XmlSocketServerOnStopCaptureRequest(DeviceCommandRequest stopCaptureRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnStopCaptureRequest(): " +
                "Received stop capture request with Request Id:{0}",
                stopCaptureRequest.RequestId),
                TraceEventType.Information, LogType.StopCaptureRequestLog);

            DeviceCommandResponse deviceCommandResponseMessage = new DeviceCommandResponse();

            deviceCommandResponseMessage.RequestId = stopCaptureRequest.RequestId;
            deviceCommandResponseMessage.Return = new DeviceCommandResponseReturn();

            if (!this.CaptureStarted)
            {
                deviceCommandResponseMessage.Return.Value = ReturnValueCode.Failure;
                deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.NoValidCaptureToStop;
            }
            else
            {
                try
                {
                    // As with force, the device call is skipped once capture is complete. Only a
                    // successful stop resets both flags. When StopCapture throws, the capture
                    // still counts as started, so a later stop or force tries again.
                    if (!this.CaptureComplete)
                    {
                        this.StopCapture(stopCaptureRequest);
                    }
                    deviceCommandResponseMessage.Return.Value = ReturnValueCode.Success;
                    deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.None;
                    this.CaptureStarted = false;
                    this.CaptureComplete = true;
                }
                catch
                {
                    deviceCommandResponseMessage.Return.Value = ReturnValueCode.Failure;
                    deviceCommandResponseMessage.Return.FailureReason = FailureReasonCode.DeviceProviderInternalError;
                }
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnStopCaptureRequest(): " +
                "Sending stop capture response for Request Id:{0}",
                stopCaptureRequest.RequestId),
                TraceEventType.Information, LogType.StopCaptureResponseLog);

            SocketMessage socketMessage = new SocketMessage()
            {
                IsRequest = false,
                MessageType = MessageType.DeviceStopCaptureResponse,
                CorrelationID = deviceCommandResponseMessage.RequestId
            };

            socketMessage.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceCommandResponseMessage));

            this.XmlSocketServer.Send(socketMessage);

            // The frame is cleared after the response has been sent, whatever the outcome, so the
            // next preview request gets an empty frame instead of the last image.
            this.SetCurrentFrame(new byte[0]);

        }


        /// <summary>
        /// Handles XmlSocketServerOnCaptureCompleteResponse event
        /// </summary>
        /// <param name="eventResponse">XML socket server capture complete event</param>
        private void XmlSocketServerOnCaptureCompleteResponse(DeviceEventResponse eventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".XmlSocketServerOnCaptureCompleteResponse(): " +
                "Received capture complete response with Request Id:{0}",
                eventResponse.RequestId),
                TraceEventType.Information, LogType.CaptureCompleteResponseLog);

            // Clears the frame but does not change the capture flags.
            this.SetCurrentFrame(new byte[0]);
        }


        /// <summary>
        /// Handles VideoSocketServerOnFrameRequest event
        /// </summary>
        /// <param name="getFrameRequest">Video socket server get frame request</param>
        private void VideoSocketServerOnFrameRequest(BERRequest getFrameRequest)
        {
            this.GetFrame(getFrameRequest);
        }


        /// <summary>
        /// Handles SampleSocketServerOnSampleRequest event
        /// </summary>
        /// <param name="getSampleRequest">Sample socket server get sample request</param>
        private void SampleSocketServerOnSampleRequest(BERRequest getSampleRequest)
        {

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".SampleSocketServerOnSampleRequest(): " +
                "Received Get Sample request with Request Id:{0}",
                getSampleRequest.RequestId),
                TraceEventType.Information, LogType.BERGetSampleRequestReceivedLog);

            // The frame is cleared as soon as GetSample returns, so a derived class must read or
            // send the current frame inside GetSample, not later on another thread.
            this.GetSample(getSampleRequest);

            //Reset current frame to blank
            this.SetCurrentFrame(new byte[0]);
        }

        #endregion

        #region Protected methods


        /// <summary>
        /// Invokes OnDeviceArrival event
        /// </summary>
        /// <param name="deviceArrival">Device arrival event request</param>
        protected void RaiseOnDeviceArrivalEventRequest(DeviceManagerEventRequest deviceArrival)
        {
            // With no subscriber the event is dropped.
            if (this.OnDeviceArrivalEventRequest != null)
            {
                this.OnDeviceArrivalEventRequest(deviceArrival);
            }
        }


        /// <summary>
        /// Invokes OnDeviceRemoval event
        /// </summary>
        /// <param name="deviceRemoval">Device removal event request</param>
        protected void RaiseOnDeviceRemovalEventRequest(DeviceManagerEventRequest deviceRemoval)
        {
            if (this.OnDeviceRemovalEventRequest != null)
            {
                this.OnDeviceRemovalEventRequest(deviceRemoval);
            }
        }


        /// <summary>
        /// Sets the current frame
        /// </summary>
        /// <param name="currentFrame">Current frame content</param>
        protected void SetCurrentFrame(byte[] currentFrame)
        {
            // The array reference is stored as given, not copied, so a caller that keeps changing
            // the array changes what later frame responses send. The volatile field makes the new
            // reference visible at once to other threads.
            _CurrentFrame = currentFrame;
        }


        /// <summary>
        /// Returns the current frame
        /// </summary>
        /// <returns>Current frame</returns>
        protected byte[] GetCurrentFrame()
        {
            // Returns null until a frame has first been set.
            return _CurrentFrame;
        }


        /// <summary>
        /// Sends video frame to the caller
        /// </summary>
        /// <param name="request">BERRequest object</param>
        /// <param name="formatType">Format type of the image</param>
        /// <param name="socketServer">Socket server object to which the frame needs to be sent to</param>
        protected void SendVideoFrame(BERRequest request, string formatType, BaseSocketServer socketServer)
        {
            // GetFrame is always answered from the current frame, but GetSample only once the
            // capture is complete, so it gets the final image. While a capture is running this
            // method sends nothing for a GetSample.
            if ((request.RequestCode == BERRequestCode.GetFrame) ||
                (request.RequestCode == BERRequestCode.GetSample && this.CaptureComplete))
            {
                BERResponse berResponse = new BERResponse();

                berResponse.RequestId = request.RequestId;
                // Frame and sample responses both carry GetSampleResponse here. Only the socket
                // MessageType set below tells them apart.
                berResponse.MessageType = BERMessageType.GetSampleResponse;
                berResponse.BiometricSample = new BERBiometricSample();
                berResponse.BiometricSample.Data = this.GetCurrentFrame();
                berResponse.BiometricSample.Format = formatType;
                berResponse.Return = new BERReturn();

                // Only a null frame counts as failure. The empty array left by stop,
                // capture-complete and sample handling is sent back as a success with no image
                // data. A frame that was never set is still null and is reported as
                // NoValidCaptureToStop.
                if (berResponse.BiometricSample.Data == null)
                {
                    berResponse.Return.ReturnValue = ReturnValueCode.Failure;
                    berResponse.Return.FailureReason = FailureReasonCode.NoValidCaptureToStop;
                }
                else
                {
                    berResponse.Return.ReturnValue = ReturnValueCode.Success;
                    berResponse.Return.FailureReason = FailureReasonCode.None;
                }

                SocketMessage socketMessage = new SocketMessage()
                {
                    IsRequest = false,
                    CorrelationID = berResponse.RequestId
                };

                if (request.RequestCode == BERRequestCode.GetSample)
                {
                    socketMessage.MessageType = MessageType.BERGetSampleResponse;
                }
                else
                {
                    socketMessage.MessageType = MessageType.BERGetFrameResponse;

                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                        this.GetType().Name + ".SendVideoFrame(): " +
                        "Sending Get Sample response for Request Id:{0}",
                        request.RequestId),
                        TraceEventType.Information, LogType.BERGetSampleResponseSentLog);
                }

                socketMessage.Message = berResponse.Serialize();

                socketServer.Send(socketMessage);
            }
        }

        #endregion

        #region Protected methods - Start and shutdown socket servers

        /// <summary>
        /// Starts the XML socket server
        /// </summary>
        /// <param name="state">State of the thread</param>
        protected void StartXmlSocket(object state)
        {
            // Handlers are attached before Start, so the started callback and the first requests
            // cannot arrive before there is a receiver. The object parameter lets these methods be
            // queued as thread-pool or thread-start callbacks.
            this.XmlSocketServer = new XmlSocketServer(this.XmlSocketServerPort);
            this.XmlSocketServer.OnSocketServerStarted += new Delegates.SocketServerStartedHandler(XmlSocketServerOnSocketServerStarted);
            this.XmlSocketServer.OnSubscriptionRequest += new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnSubscriptionRequest);
            this.XmlSocketServer.OnStartCaptureRequest += new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnStartCaptureRequest);
            this.XmlSocketServer.OnForceCaptureRequest += new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnForceCaptureRequest);
            this.XmlSocketServer.OnStopCaptureRequest += new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnStopCaptureRequest);
            this.XmlSocketServer.OnCaptureCompleteResponse += new Delegates.DeviceEventResponseHandler(XmlSocketServerOnCaptureCompleteResponse);
            this.XmlSocketServer.Start();

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".StartXmlSocket(): " +
                "Started XML socket server on port {0}",
                this.XmlSocketServerPort),
                TraceEventType.Information, LogType.Startup);
        }


        /// <summary>
        /// Starts the video (preview) socket server
        /// </summary>
        /// <param name="state">State of the thread</param>
        protected void StartVideoSocket(object state)
        {
            this.VideoSocketServer = new VideoSocketServer(this.VideoSocketServerPort);
            this.VideoSocketServer.OnSocketServerStarted += new Delegates.SocketServerStartedHandler(VideoSocketServerOnSocketServerStarted);
            this.VideoSocketServer.OnFrameRequest += new Delegates.FrameRequestHandler(VideoSocketServerOnFrameRequest);
            this.VideoSocketServer.Start();

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".StartVideoSocket(): " +
                "Started video socket server on port {0}",
                this.VideoSocketServerPort),
                TraceEventType.Information, LogType.Startup);
        }


        /// <summary>
        /// Starts the sample socket server
        /// </summary>
        /// <param name="state">State of the thread</param>
        protected void StartSampleSocket(object state)
        {
            this.SampleSocketServer = new SampleSocketServer(this.SampleSocketServerPort);
            this.SampleSocketServer.OnSocketServerStarted += new Delegates.SocketServerStartedHandler(SampleSocketServerOnSocketServerStarted);
            this.SampleSocketServer.OnSampleRequest += new Delegates.SampleRequestHandler(SampleSocketServerOnSampleRequest);
            this.SampleSocketServer.Start();

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                this.GetType().Name + ".StartSampleSocket(): " +
                "Started sample socket server on port {0}",
                this.SampleSocketServerPort),
                TraceEventType.Information, LogType.Startup);
        }


        /// <summary>
        /// Shuts down XML socket server
        /// </summary>
        protected void ShutdownXmlSocket()
        {
            if (this.XmlSocketServer != null)
            {
                try
                {
                    // Removing with a new delegate works because delegates compare equal by target
                    // and method. Errors while detaching are swallowed, so the server is still
                    // disposed.
                    this.XmlSocketServer.OnSocketServerStarted -= new Delegates.SocketServerStartedHandler(XmlSocketServerOnSocketServerStarted);
                    this.XmlSocketServer.OnSubscriptionRequest -= new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnSubscriptionRequest);
                    this.XmlSocketServer.OnStartCaptureRequest -= new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnStartCaptureRequest);
                    this.XmlSocketServer.OnForceCaptureRequest -= new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnForceCaptureRequest);
                    this.XmlSocketServer.OnStopCaptureRequest -= new Delegates.DeviceCommandRequestHandler(XmlSocketServerOnStopCaptureRequest);
                    this.XmlSocketServer.OnCaptureCompleteResponse -= new Delegates.DeviceEventResponseHandler(XmlSocketServerOnCaptureCompleteResponse);
                }
                catch
                {
                }

                this.XmlSocketServer.Dispose();
                // Nulling the reference makes a second shutdown call a no-op through the null
                // check above.
                this.XmlSocketServer = null;

                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                        this.GetType().Name + ".ShutdownXmlSocket(): Xml socket server has been shutdown"),
                        TraceEventType.Information, LogType.Shutdown);
            }
        }


        /// <summary>
        /// Shuts down video (preview) socket server
        /// </summary>
        protected void ShutdownVideoSocket()
        {
            if (this.VideoSocketServer != null)
            {
                try
                {
                    this.VideoSocketServer.OnSocketServerStarted -= new Delegates.SocketServerStartedHandler(VideoSocketServerOnSocketServerStarted);
                    this.VideoSocketServer.OnFrameRequest -= new Delegates.FrameRequestHandler(VideoSocketServerOnFrameRequest);
                }
                catch
                {
                }

                this.VideoSocketServer.Dispose();
                this.VideoSocketServer = null;

                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                        this.GetType().Name + ".ShutdownVideoSocket(): Video socket server has been shutdown"),
                        TraceEventType.Information, LogType.Shutdown);
            }
        }


        /// <summary>
        /// Shuts down sample (image) socket server
        /// </summary>
        protected void ShutdownSampleSocket()
        {
            if (this.SampleSocketServer != null)
            {
                try
                {
                    this.SampleSocketServer.OnSocketServerStarted -= new Delegates.SocketServerStartedHandler(SampleSocketServerOnSocketServerStarted);
                    this.SampleSocketServer.OnSampleRequest -= new Delegates.SampleRequestHandler(SampleSocketServerOnSampleRequest);
                }
                catch
                {
                }

                this.SampleSocketServer.Dispose();
                this.SampleSocketServer = null;

                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture,
                        this.GetType().Name + ".ShutdownSampleSocket(): Sample socket server has been shutdown"),
                        TraceEventType.Information, LogType.Shutdown);
            }
        }

        #endregion

        #region Methods from IDisposable

        /// <summary>
        /// Dispose method that calls the internal Dispose method
        /// </summary>
        public void Dispose()
        {
            //Call the protected dispose method with true
            this.Dispose(true);

            //Prevent finalize from getting called 
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Internal dispose method
        /// </summary>
        /// <param name="disposing">Indicates whether destructor needs to be called</param>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose closes only the three notifying events. It neither shuts down the device nor
            // disposes the socket servers, so ShutdownDevice must be called separately.
            if (disposing)
            {
                if (this.VideoThreadNotifyingEvent != null)
                {
                    this.VideoThreadNotifyingEvent.Close();
                    // Setting the field to null after closing makes a repeated Dispose skip this
                    // event.
                    this.VideoThreadNotifyingEvent = null;
                }

                if (this.SampleThreadNotifyingEvent != null)
                {
                    this.SampleThreadNotifyingEvent.Close();
                    this.SampleThreadNotifyingEvent = null;
                }

                if (this.XmlThreadNotifyingEvent != null)
                {
                    this.XmlThreadNotifyingEvent.Close();
                    this.XmlThreadNotifyingEvent = null;
                }
            }
        }


        /// <summary>
        /// Destructor that calls the internal Dispose method
        /// </summary>
        ~BaseDeviceObject()
        {
            // Called with false, so nothing is closed here. The events are left to their own
            // finalization.
            this.Dispose(false);
        }

        #endregion
    }
}
