/*
 * Serves frame requests: of each message the base class reads, only BERGetFrameRequest is decoded
 * and raised, and anything else is dropped.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Serves a device's preview frames.
    /// </summary>
    public class VideoSocketServer : BaseSocketServer
    {
        public event Delegates.FrameRequestHandler OnFrameRequest;

        public VideoSocketServer(int port)
            : base(port)
        {
        }

        protected override void OnMessageReceived(SocketMessage message)
        {
            // Without a subscriber the body is not decoded, so a malformed request is ignored.
            if (message.MessageType == MessageType.BERGetFrameRequest && OnFrameRequest != null)
            {
                // Runs on the client's reader thread; a decoding exception ends that connection.
                OnFrameRequest(BERRequest.Deserialize(message.Message));
            }
        }
    }
}
