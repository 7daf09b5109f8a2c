/*
 * Data classes for the VDM's XML messages to the Device Manager, written by MessageSerializer. The
 * request carries one child object per kind of event, and is sent in a SocketMessage whose type
 * (Connect, Ping, DeviceArrival or DeviceRemoval) names the same kind. DeviceManagerSocketAgent
 * routes the answers by that type.
 */
namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Request the VDM sends to the Device Manager: one of Connect, Ping, Arrival or Removal is set.
    /// </summary>
    public class DeviceManagerEventRequest
    {
        public string RequestId { get; set; }
        /// <summary>
        /// XmlSerializer leaves null members out, so only the set event appears in the XML.
        /// </summary>
        public DeviceManagerEventRequestConnect Connect { get; set; }
        public DeviceManagerEventRequestPing Ping { get; set; }
        public DeviceManagerEventRequestArrival Arrival { get; set; }
        public DeviceManagerEventRequestRemoval Removal { get; set; }
    }

    /// <summary>
    /// Handshake content: the API version plus the VDM's name, version and vendor.
    /// </summary>
    public class DeviceManagerEventRequestConnect
    {
        public string APIVersion { get; set; }
        public DeviceManagerEventRequestConnectVDM VDM { get; set; }
    }

    public class DeviceManagerEventRequestConnectVDM
    {
        public string VDMName { get; set; }
        public string VDMVersion { get; set; }
        public string Vendor { get; set; }
    }

    /// <summary>
    /// Keep-alive identified only by VDMName; the interval comes from HeartBeat in the answer to
    /// Connect.
    /// </summary>
    public class DeviceManagerEventRequestPing
    {
        public string VDMName { get; set; }
    }

    /// <summary>
    /// Describes a newly attached device: DeviceURI names it, the make, model and revision strings
    /// describe it, and Capabilities lists what it supports.
    /// </summary>
    public class DeviceManagerEventRequestArrival
    {
        public string VDMName { get; set; }
        public string DeviceURI { get; set; }
        public ModalityType Modality { get; set; }
        public string SerialNumber { get; set; }
        public string DeviceMake { get; set; }
        public string DeviceModel { get; set; }
        public string HardwareRev { get; set; }
        public string FirmwareRev { get; set; }
        public DeviceManagerEventRequestArrivalCapabilities Capabilities { get; set; }
    }

    /// <summary>
    /// Each value with a matching *Specified flag is written only when its flag is true.
    /// </summary>
    public class DeviceManagerEventRequestArrivalCapabilities
    {
        public bool AutoCapture { get; set; }
        public bool AutoCaptureSpecified { get; set; }
        /// <summary>
        /// Video has no Specified flag and is always written; on reading, XmlSerializer sets each
        /// flag true when its value is present.
        /// </summary>
        public bool Video { get; set; }
        public bool Detection { get; set; }
        public bool DetectionSpecified { get; set; }
        public bool DisableAutoCapture { get; set; }
        public bool DisableAutoCaptureSpecified { get; set; }
        public bool UserFeedback { get; set; }
        public bool UserFeedbackSpecified { get; set; }
        public bool GraphicalFeedback { get; set; }
        public bool GraphicalFeedbackSpecified { get; set; }
        /// <summary>
        /// Each array becomes a wrapper element with one child per entry; a null array is left out.
        /// </summary>
        public DeviceManagerEventRequestArrivalCapabilitiesVideoFormat[] VideoFormats { get; set; }
        public DeviceManagerEventRequestArrivalCapabilitiesSampleFormat[] SampleFormats { get; set; }
    }

    public class DeviceManagerEventRequestArrivalCapabilitiesVideoFormat
    {
        public int VideoFormatId { get; set; }
        public ModalityType Modality { get; set; }
        public DeviceManagerEventRequestArrivalCapabilitiesVideoFormatFrameType FrameType { get; set; }
    }

    public class DeviceManagerEventRequestArrivalCapabilitiesVideoFormatFrameType
    {
        public BiometricPositionType BiometricPosition { get; set; }
        public string PixelFormat { get; set; }
        public string PixelResolution { get; set; }
        /// <summary>
        /// SizeType has only COMPRESSED.
        /// </summary>
        public SizeType Size { get; set; }
    }

    public class DeviceManagerEventRequestArrivalCapabilitiesSampleFormat
    {
        public int FormatId { get; set; }
        public string PixelResolution { get; set; }
        /// <summary>
        /// FormatType has only ISO_19794_4_2005.
        /// </summary>
        public FormatType SampleFormatId { get; set; }
        public SizeType Size { get; set; }
        public int Views { get; set; }
    }

    /// <summary>
    /// The removed device is identified only by DeviceURI.
    /// </summary>
    public class DeviceManagerEventRequestRemoval
    {
        public string DeviceURI { get; set; }
    }
}
