namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// The Device Manager's answer to a DeviceManagerEventRequest; a Connect is answered with
    /// ConnectResponse.
    /// </summary>
    public class DeviceManagerEventResponse
    {
        public string RequestId { get; set; }
        public DeviceManagerEventResponseConnectResponse ConnectResponse { get; set; }
    }

    public class DeviceManagerEventResponseConnectResponse
    {
        /// <summary>
        /// Ping interval in seconds.
        /// </summary>
        public int HeartBeat { get; set; }
    }
}
