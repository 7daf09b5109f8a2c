/*
 * Exposes the first fingerprint reader found in RealScanReader.Readers to the device manager. The
 * constructor reads three ports from app settings and builds the device URI from the XML port.
 * Initialize then starts the XML, video and sample socket servers one after another, takes a
 * reader and loads a license file. Reader events drive the rest: a count change re-takes the
 * reader and announces an arrival only for a licensed serial number, and preview and final images
 * are stored with SetCurrentFrame. A final image also sends a capture-complete message over the
 * XML socket, and GetFrame and GetSample serve the stored frame on the video and sample sockets.
 */
using System;




using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;


using System.Threading;
using System.Configuration;

using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents;
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    public class FingerDeviceObject : BaseDeviceObject
    {
       /// <summary>
       /// Loaded once in Initialize from a file beside the executing assembly, then asked whether
       /// the serial number of an arriving reader is allowed.
       /// </summary>
       VDMLicense.classLicense LicenseObj = new VDMLicense.classLicense();
       
        public FingerDeviceObject()
            : base()
        {
           
            // Convert.ToInt32 returns 0 for a null string, so a missing key yields port 0 rather
            // than an exception, while a non-numeric value throws FormatException.
            XmlSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["SlapXmlSocketServerPort"], CultureInfo.CurrentCulture);
            VideoSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["SlapVideoSocketServerPort"], CultureInfo.CurrentCulture);
            SampleSocketServerPort = Convert.ToInt32(ConfigurationManager.AppSettings["SlapSampleSocketServerPort"], CultureInfo.CurrentCulture);

            // The ports must be read first because the URI uses the XML port. For an XML port of
            // 9000 this is the local address followed by ":9000". The arrival, removal and
            // shutdown messages rebuild the same string.
            DeviceUri = LocalIPAddress.ToString() + ":" + XmlSocketServerPort;
        }

        public override void Initialize()
        {

            // Each server start is queued on the thread pool, and the caller then blocks until the
            // event is signalled. Resetting first keeps an earlier signal from letting WaitOne
            // return before this start has run. The three sockets therefore come up strictly in
            // order (XML, video, sample), all before the reader is looked for.
            XmlThreadNotifyingEvent.Reset();
            ThreadPool.QueueUserWorkItem(new WaitCallback(StartXmlSocket));
            XmlThreadNotifyingEvent.WaitOne();
            
            VideoThreadNotifyingEvent.Reset();
            ThreadPool.QueueUserWorkItem(new WaitCallback(StartVideoSocket));
            VideoThreadNotifyingEvent.WaitOne();

            SampleThreadNotifyingEvent.Reset();
            ThreadPool.QueueUserWorkItem(new WaitCallback(StartSampleSocket));
            SampleThreadNotifyingEvent.WaitOne();
            
            // The reader is taken before the license is loaded.
            InitializeDevice();
            string path = Assembly.GetExecutingAssembly().Location;
            path = System.IO.Path.GetDirectoryName(path);

            // The license file is expected in the same directory as the running assembly.
            string strpath = path + "\\talneRexVDM.lic";

            // Only the results -1 and 1 are logged. Any other result passes silently, and
            // Initialize carries on in every case.
            int rs = LicenseObj.Init(strpath);
            if (rs == -1)
            {
                TraceLogger.Log("Invalid Device authentication File Contact Brightpath Labs", TraceEventType.Information, LogType.EnrolmentClient);
            }
            if (rs == 1)
            {

                TraceLogger.Log("Device authentication File not found Contact Brightpath Labs", TraceEventType.Information, LogType.EnrolmentClient);
            }
        }

        #region Member Variables

        /// <summary>
        /// Live reader list from the vendor library, assigned once and watched for changes in its
        /// count.
        /// </summary>
        private ObservableKeyedCollection<String, RealScanReader> _SlapCollection;
        /// <summary>
        /// The reader that all capture commands act on. It stays null until a reader has been seen.
        /// </summary>
        private RealScanReader _Device;

        #endregion Member Variables

        #region Private Methods

        #region Vendor Device handlers

        private void InitializeDevice()
        {
            // The collection is fetched and its count handler attached only on the first call, so
            // the repeated calls made on count changes do not stack handlers.
            if (_SlapCollection == null)
            {
                _SlapCollection = RealScanReader.Readers;
                _SlapCollection.OnDeviceCountChangedEvent += new DeviceCountChangedHandler(SlapCollection_OnDeviceCountChangedEvent);
            }
            if (_SlapCollection.Count > 0 && _Device != _SlapCollection[0])
            {
                // Only the first reader is used, and its handlers are added once, when it is
                // taken; with no reader present _Device keeps its old value, which may be null.
                _Device = _SlapCollection[0];
                AddEventHandlers();
            }
        }

        /// <summary>
        /// Attaches the data, preview and disconnect handlers to the current reader. It does
        /// nothing when no reader has been taken.
        /// </summary>
        private void AddEventHandlers()
        {
            if (_Device != null)
            {
                _Device.OnDataAvailable += new SlapDataAvailableEventHandler(Device_OnDataAvailable);
                _Device.OnPreviewAvailable += new DataPreviewEventHandler(Device_OnPreviewAvailable);
                _Device.OnDisconnected += new DisconnectedEventHandler(Device_OnDisconnected);
            }
        }

        /// <summary>
        /// Called from the disconnect handler. It detaches the data and preview handlers from the
        /// current reader.
        /// </summary>
        private void RemoveEventHandlers()
        {
            if (_Device != null)
            {
                _Device.OnDataAvailable -= new SlapDataAvailableEventHandler(Device_OnDataAvailable);
                _Device.OnPreviewAvailable -= new DataPreviewEventHandler(Device_OnPreviewAvailable);
            }
        }

        #region Vendor Device Events

        void SlapCollection_OnDeviceCountChangedEvent(int deviceCount)
        {
            // A count of zero is ignored here. A lost reader is reported through
            // Device_OnDisconnected instead.
            if (deviceCount > 0)
            {
                InitializeDevice();

                // Any capture in progress is treated as abandoned when the set of readers changes.
                if (CaptureStarted)
                {
                    CaptureStarted = false;
                }




                // The arrival is announced only when the license accepts the serial number. An
                // unlicensed reader is still kept as _Device with its handlers attached, but only
                // a log entry is written.
                if (LicenseObj.IsValidSerialNumber(RealScanReader.DeviceSerialNumber) == true)
                {
                    DeviceManagerEventRequest request = GetDeviceArrivalRequest();
                    RaiseOnDeviceArrivalEventRequest(request);
                }
                else
                {
                    TraceLogger.Log(string.Format(RealScanReader.DeviceSerialNumber.ToString()+"-Unauthorised device,Please contact Brightpath Labs"), TraceEventType.Information, LogType.EnrolmentClient);
                }
            }


        }

        /// <summary>
        /// Tells the reader how many fingers to expect. A slap expects four and both thumbs expect
        /// two, minus one for each listed missing biometric; any single-finger position expects
        /// one. For example, a left slap with two missing fingers gives 4 - 2 = 2. A null
        /// MissingBiometrics counts as none missing.
        /// </summary>
        private static int GetNoOfDetectableObjects(DeviceCommandRequestStartCapture startCaptureRequest)
        {
            switch (startCaptureRequest.BiometricPosition) // No Of Objects to be detected
            {
                case BiometricPositionType.RIGHT_SLAP_FINGERS:
                case BiometricPositionType.LEFT_SLAP_FINGERS:
                    return 4 - (startCaptureRequest.MissingBiometrics == null ? 0 : startCaptureRequest.MissingBiometrics.Length);
                case BiometricPositionType.BOTH_THUMBS:
                    return 2 - (startCaptureRequest.MissingBiometrics == null ? 0 : startCaptureRequest.MissingBiometrics.Length);

                default:
                    return 1;
            }
        }

        /// <summary>
        /// Builds the arrival message from the current reader's info, so _Device must already be
        /// set. The capabilities are fixed: auto-capture, video and detection are on, user and
        /// graphical feedback are off, and there is one video format and one sample format, each
        /// with id 1 at 500ppi.
        /// </summary>
        private DeviceManagerEventRequest GetDeviceArrivalRequest()
        {

            DeviceManagerEventRequest deviceArrivalRequest = new DeviceManagerEventRequest();
            deviceArrivalRequest.RequestId = Guid.NewGuid().ToString();
            DeviceManagerEventRequestArrival arrivalRequest = new DeviceManagerEventRequestArrival();
            arrivalRequest.VDMName = VDMManager.VDMName;
            arrivalRequest.DeviceURI = LocalIPAddress.ToString() + ":" + XmlSocketServerPort;
            arrivalRequest.Modality = ModalityType.FINGER;
            arrivalRequest.SerialNumber = _Device.deviceInfo.serialNumber;
            arrivalRequest.DeviceMake = "Suprema Inc.";
            arrivalRequest.DeviceModel = _Device.deviceInfo.productName;
            arrivalRequest.HardwareRev = "1.0.0.0";
            arrivalRequest.FirmwareRev = _Device.deviceInfo.firmwareRev;


            arrivalRequest.Capabilities = new DeviceManagerEventRequestArrivalCapabilities();
            arrivalRequest.Capabilities.AutoCapture = true;
            arrivalRequest.Capabilities.Video = true;
            arrivalRequest.Capabilities.AutoCaptureSpecified = true;
            arrivalRequest.Capabilities.Detection = true;
            arrivalRequest.Capabilities.DetectionSpecified = true;
            arrivalRequest.Capabilities.DisableAutoCaptureSpecified = true;
            arrivalRequest.Capabilities.UserFeedbackSpecified = true;
            arrivalRequest.Capabilities.GraphicalFeedbackSpecified = true;

            arrivalRequest.Capabilities.GraphicalFeedback = false;
            arrivalRequest.Capabilities.UserFeedback = false;
            arrivalRequest.Capabilities.DisableAutoCapture = true;
            arrivalRequest.Capabilities.VideoFormats = new DeviceManagerEventRequestArrivalCapabilitiesVideoFormat[1];
            arrivalRequest.Capabilities.SampleFormats = new DeviceManagerEventRequestArrivalCapabilitiesSampleFormat[1];
            DeviceManagerEventRequestArrivalCapabilitiesVideoFormat videoFormat = new DeviceManagerEventRequestArrivalCapabilitiesVideoFormat();
            DeviceManagerEventRequestArrivalCapabilitiesSampleFormat sampleFormat = new DeviceManagerEventRequestArrivalCapabilitiesSampleFormat();
            sampleFormat.FormatId = 1;
            sampleFormat.PixelResolution = "500ppi";
            sampleFormat.SampleFormatId = FormatType.ISO_19794_4_2005;
            sampleFormat.Size = SizeType.COMPRESSED;
            sampleFormat.Views = 1;
            videoFormat.VideoFormatId = 1;
            videoFormat.Modality = ModalityType.FINGER;
            videoFormat.FrameType = new DeviceManagerEventRequestArrivalCapabilitiesVideoFormatFrameType();
            videoFormat.FrameType.BiometricPosition = BiometricPositionType.UNKNOWN;
            videoFormat.FrameType.PixelFormat = "Gray8";
            videoFormat.FrameType.PixelResolution = "500ppi";
            videoFormat.FrameType.Size = SizeType.COMPRESSED;
            arrivalRequest.Capabilities.VideoFormats[0] = videoFormat;
            arrivalRequest.Capabilities.SampleFormats[0] = sampleFormat;
            deviceArrivalRequest.Arrival = arrivalRequest;

            return deviceArrivalRequest;
        }

        /// <summary>
        /// Detaches the handlers and reports the removal under the same URI used for the arrival,
        /// so the receiver can match the two.
        /// </summary>
        void Device_OnDisconnected()
        {
            RemoveEventHandlers();
            DeviceManagerEventRequest request = new DeviceManagerEventRequest();
            request.RequestId = Guid.NewGuid().ToString();
            request.Removal = new DeviceManagerEventRequestRemoval();
            request.Removal.DeviceURI = LocalIPAddress.ToString() + ":" + XmlSocketServerPort;
            RaiseOnDeviceRemovalEventRequest(request);
        }

        /// <summary>
        /// Preview images only replace the current frame, which GetFrame can then serve as live
        /// video. No message is sent.
        /// </summary>
        void Device_OnPreviewAvailable(object sender, SlapDataAvailableEventArgs e)
        {
            SetCurrentFrame(e.GetBiometricData());
        }

        /// <summary>
        /// A final image becomes the current frame, which GetSample then serves. The capture flags
        /// are updated before the completion message goes out.
        /// </summary>
        void Device_OnDataAvailable(object sender, SlapDataAvailableEventArgs e)
        {
            SetCurrentFrame(e.GetBiometricData());
            CaptureComplete = true;
            CaptureStarted = false;
            DeviceEventRequest deviceEventRequest = new DeviceEventRequest();
            deviceEventRequest.RequestId = Guid.NewGuid().ToString();
            deviceEventRequest.CaptureComplete = new DeviceEventRequestCaptureComplete();
            // The completion message names the sample socket, not the XML socket, as the place to
            // fetch the image.
            deviceEventRequest.CaptureComplete.SampleURI = LocalIPAddress.ToString() + ":" + SampleSocketServerPort;
            SocketMessage message = new SocketMessage
            {
                IsRequest = true,
                MessageType = MessageType.DeviceEventRequest,
                CorrelationID = deviceEventRequest.RequestId
            };
            // The serialized request is ASCII-encoded. The correlation ID equals the request ID,
            // so a reply can be matched to it.
            message.Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(deviceEventRequest));
            XmlSocketServer.Send(message);
        }

        #endregion

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Closes the reader, then detaches the collection and reader handlers. It always raises a
        /// removal, even when no reader was ever taken.
        /// </summary>
        public override void Shutdown()
        {
           
            if (_Device != null)
            {
                _Device.CloseDevice();
            }
            if (_SlapCollection != null)
            {
                _SlapCollection.OnDeviceCountChangedEvent -= new DeviceCountChangedHandler(SlapCollection_OnDeviceCountChangedEvent);
            }
            if (_Device != null)
            {
                _Device.OnDataAvailable -= new SlapDataAvailableEventHandler(Device_OnDataAvailable);
                _Device.OnPreviewAvailable -= new DataPreviewEventHandler(Device_OnPreviewAvailable);
                _Device.OnDisconnected -= new DisconnectedEventHandler(Device_OnDisconnected);
            }

            DeviceManagerEventRequest request = new DeviceManagerEventRequest();
            request.RequestId = Guid.NewGuid().ToString();
            request.Removal = new DeviceManagerEventRequestRemoval();
            request.Removal.DeviceURI = LocalIPAddress.ToString() + ":" + XmlSocketServerPort;
            RaiseOnDeviceRemovalEventRequest(request);
        }

        public override void Subscribe(DeviceCommandRequest subscriptionRequest)
        {
            
        }

        #region Capture Methods

        /// <summary>
        /// Maps a position to the reader's finger code: 1 to 5 right thumb to little finger, 6 to 10
        /// left, 13 and 14 right and left slap, 15 both thumbs. Anything else becomes 0.
        /// </summary>
        private static int GetFingerPosition(BiometricPositionType bioPosition)
        {
            switch (bioPosition)
            {
                case BiometricPositionType.LEFT_THUMB:
                    {
                        return 6;
                    }
                case BiometricPositionType.LEFT_INDEX_FINGER:
                    {
                        return 7;
                    }
                case BiometricPositionType.LEFT_MIDDLE_FINGER:
                    {
                        return 8;
                    }
                case BiometricPositionType.LEFT_RING_FINGER:
                    {
                        return 9;
                    }
                case BiometricPositionType.LEFT_LITTLE_FINGER:
                    {
                        return 10;
                    }
                case BiometricPositionType.RIGHT_THUMB:
                    {
                        return 1;
                    }
                case BiometricPositionType.RIGHT_INDEX_FINGER:
                    {
                        return 2;
                    }
                case BiometricPositionType.RIGHT_MIDDLE_FINGER:
                    {
                        return 3;
                    }
                case BiometricPositionType.RIGHT_RING_FINGER:
                    {
                        return 4;
                    }
                case BiometricPositionType.RIGHT_LITTLE_FINGER:
                    {
                        return 5;
                    }
                case BiometricPositionType.RIGHT_SLAP_FINGERS:
                    {
                        return 13;
                    }
                case BiometricPositionType.LEFT_SLAP_FINGERS:
                    {
                        return 14;
                    }
                case BiometricPositionType.BOTH_THUMBS:
                    {
                        return 15;
                    }
                default: return 0;
            }
        }

        /// <summary>
        /// Needs a reader taken by InitializeDevice. FingerPosition gets the reader's own finger
        /// code, while RequestedFingerPosition gets the enum's integer value. Capture is set only
        /// after the expected count and both positions are written.
        /// </summary>
        public override void StartCapture(DeviceCommandRequest startCaptureRequest)
        {
            Thread.Sleep(400); // time delay added for capture and device discovery message
            TraceLogger.Log(string.Format("Entered Start Capture"), TraceEventType.Information, LogType.Functionality);
            _Device.NoOfDetectableObjects = GetNoOfDetectableObjects(startCaptureRequest.StartCapture);
            _Device.FingerPosition = GetFingerPosition(startCaptureRequest.StartCapture.BiometricPosition);
            _Device.RequestedFingerPosition = (int)startCaptureRequest.StartCapture.BiometricPosition;
            _Device.Capture = true;
            
        }
        #endregion

        #region Force Capture

        /// <summary>
        /// Acts on the reader only while a capture is in progress; otherwise it just logs entry and
        /// completion.
        /// </summary>
        public override void ForceCapture(DeviceCommandRequest forceCaptureRequest)
        {
            TraceLogger.Log(string.Format("Entered Force Capture"), TraceEventType.Information, LogType.Functionality);
            if (CaptureStarted)
            {
                _Device.ForceCapture();
                TraceLogger.Log(string.Format("Executed Force Capture"), TraceEventType.Information, LogType.Functionality);
            }
            TraceLogger.Log(string.Format("Completed Force Capture"), TraceEventType.Information, LogType.Functionality);
        }
        #endregion

        #region Stop Capture

        /// <summary>
        /// As with ForceCapture, the reader is cancelled only while CaptureStarted is true, and
        /// both log lines are written either way.
        /// </summary>
        public override void StopCapture(DeviceCommandRequest stopCaptureRequest)
        {
            TraceLogger.Log(string.Format("Entered Stop Capture"), TraceEventType.Information, LogType.Functionality);
            if (CaptureStarted)
            {
                _Device.Cancel();
                TraceLogger.Log(string.Format("Executed Stop Capture"), TraceEventType.Information, LogType.Functionality);
            }
            TraceLogger.Log(string.Format("Completed Stop Capture"), TraceEventType.Information, LogType.Functionality);
        }

        #endregion


        #region GetFrame

        /// <summary>
        /// Sends the stored frame on the video socket, labelled with the ISO/IEC 19794-4 2005
        /// finger image format.
        /// </summary>
        public override void GetFrame(BERRequest getFrameRequest)
        {
            SendVideoFrame(getFrameRequest, "ISO_IEC_19794_4_2005", VideoSocketServer);
        }

        #endregion

        #region GetSample

        /// <summary>
        /// Uses the same frame source and format label as GetFrame, but replies on the sample
        /// socket named in the capture-complete message.
        /// </summary>
        public override void GetSample(BERRequest getSampleRequest)
        {
                SendVideoFrame(getSampleRequest, "ISO_IEC_19794_4_2005", SampleSocketServer);
        }



        #endregion

        #endregion
    }
}
