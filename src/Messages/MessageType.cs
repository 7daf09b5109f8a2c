/*
 * SocketMessage writes this as its int value, so member order sets the wire numbers: Connect is 0
 * and BERGetSampleResponse is 17.
 */
namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Kind of message a SocketMessage carries.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// DeviceManagerSocketAgent routes responses by these first four members.
        /// </summary>
        Connect,
        Ping,
        DeviceArrival,
        DeviceRemoval,
        DeviceSubscriptionRequest,
        DeviceStartCaptureRequest,
        DeviceForceCaptureRequest,
        DeviceStopCaptureRequest,
        DeviceCommandResponse,
        DeviceStartCaptureResponse,
        DeviceForceCaptureResponse,
        DeviceStopCaptureResponse,
        DeviceEventRequest,
        DeviceEventResponse,
        BERGetFrameRequest,
        BERGetFrameResponse,
        BERGetSampleRequest,
        BERGetSampleResponse
    }
}
