/*
 * Routes the XML socket's messages by type. The four command request types are decoded as
 * DeviceCommandRequest and raised on their own event, and DeviceEventResponse is decoded and
 * raised as OnCaptureCompleteResponse. Any other type is dropped without decoding, and all
 * handlers run on the client's reader thread.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Serves the XML commands of a device and the client's answers to its events.
    /// </summary>
    public class XmlSocketServer : BaseSocketServer
    {
        /// <summary>
        /// The four command events share one signature; a subscriber learns which command arrived
        /// only from the event it handles.
        /// </summary>
        public event Delegates.DeviceCommandRequestHandler OnSubscriptionRequest;
        public event Delegates.DeviceCommandRequestHandler OnStartCaptureRequest;
        public event Delegates.DeviceCommandRequestHandler OnForceCaptureRequest;
        public event Delegates.DeviceCommandRequestHandler OnStopCaptureRequest;
        /// <summary>
        /// Raised for every DeviceEventResponse the client sends, whatever event it answers.
        /// </summary>
        public event Delegates.DeviceEventResponseHandler OnCaptureCompleteResponse;

        public XmlSocketServer(int port)
            : base(port)
        {
        }

        protected override void OnMessageReceived(SocketMessage message)
        {
            switch (message.MessageType)
            {
                case MessageType.DeviceSubscriptionRequest:
                    // Raise receives the event's current value, so a handler added after this
                    // point misses this message.
                    Raise(OnSubscriptionRequest, message);
                    break;
                case MessageType.DeviceStartCaptureRequest:
                    Raise(OnStartCaptureRequest, message);
                    break;
                case MessageType.DeviceForceCaptureRequest:
                    Raise(OnForceCaptureRequest, message);
                    break;
                case MessageType.DeviceStopCaptureRequest:
                    Raise(OnStopCaptureRequest, message);
                    break;
                case MessageType.DeviceEventResponse:
                    if (OnCaptureCompleteResponse != null)
                    {
                        // Decoded only when subscribed; a malformed body then throws out to the
                        // base reader, which closes the connection.
                        OnCaptureCompleteResponse(MessageSerializer.Deserialize<DeviceEventResponse>(message.Message));
                    }
                    break;
            }
        }

        /// <summary>
        /// Shared by the four command cases so they have one null check and one decode.
        /// </summary>
        private static void Raise(Delegates.DeviceCommandRequestHandler handler, SocketMessage message)
        {
            if (handler != null)
            {
                // MessageSerializer decodes the bytes as ASCII, so any non-ASCII byte in the XML
                // reads as '?'.
                handler(MessageSerializer.Deserialize<DeviceCommandRequest>(message.Message));
            }
        }
    }
}
