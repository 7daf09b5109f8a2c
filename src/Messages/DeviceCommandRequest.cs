namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Command sent by the client on the XML socket; the socket message type tells subscribe,
    /// start, force and stop apart, and only start carries StartCapture.
    /// </summary>
    public class DeviceCommandRequest
    {
        public string RequestId { get; set; }
        public DeviceCommandRequestStartCapture StartCapture { get; set; }
    }

    public class DeviceCommandRequestStartCapture
    {
        public BiometricPositionType BiometricPosition { get; set; }
        public BiometricPositionType[] MissingBiometrics { get; set; }
    }
}
