/*
 * Event signatures of the socket servers: the XML server raises the command and event-response
 * handlers, the video and sample servers the BER request handlers, each with the decoded message.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Signatures of the socket servers' events.
    /// </summary>
    public static class Delegates
    {
        public delegate void SocketServerStartedHandler();

        public delegate void DeviceCommandRequestHandler(DeviceCommandRequest request);

        public delegate void DeviceEventResponseHandler(DeviceEventResponse response);

        /// <summary>
        /// Frame and sample handlers have the same parameters but are separate delegate types.
        /// </summary>
        public delegate void FrameRequestHandler(BERRequest request);

        public delegate void SampleRequestHandler(BERRequest request);
    }
}
