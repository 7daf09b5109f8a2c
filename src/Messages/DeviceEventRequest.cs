namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Event the device sends to the client; CaptureComplete points at the sample socket.
    /// </summary>
    public class DeviceEventRequest
    {
        public string RequestId { get; set; }
        public DeviceEventRequestCaptureComplete CaptureComplete { get; set; }
    }

    public class DeviceEventRequestCaptureComplete
    {
        public string SampleURI { get; set; }
    }
}
