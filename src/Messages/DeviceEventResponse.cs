namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// The client's answer to a DeviceEventRequest.
    /// </summary>
    public class DeviceEventResponse
    {
        public string RequestId { get; set; }
    }
}
