/*
 * Plain data classes that MessageSerializer writes as XML: Return holds the outcome codes, State
 * the Detected flag and Video the VideoURI.
 */
namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Answer to a DeviceCommandRequest.
    /// </summary>
    public class DeviceCommandResponse
    {
        public string RequestId { get; set; }
        public DeviceCommandResponseReturn Return { get; set; }
        /// <summary>
        /// XmlSerializer omits a null member, so an unset State or Video is simply absent from the
        /// XML.
        /// </summary>
        public DeviceCommandResponseState State { get; set; }
        public DeviceCommandResponseVideo Video { get; set; }
    }

    public class DeviceCommandResponseReturn
    {
        public ReturnValueCode Value { get; set; }
        public FailureReasonCode FailureReason { get; set; }
    }

    public class DeviceCommandResponseState
    {
        public bool Detected { get; set; }
    }

    public class DeviceCommandResponseVideo
    {
        public string VideoURI { get; set; }
    }
}
