/*
 * Serves sample requests: of each message the base class reads, only BERGetSampleRequest is
 * decoded and raised, and anything else is dropped.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Serves a device's captured samples.
    /// </summary>
    public class SampleSocketServer : BaseSocketServer
    {
        public event Delegates.SampleRequestHandler OnSampleRequest;

        public SampleSocketServer(int port)
            : base(port)
        {
        }

        protected override void OnMessageReceived(SocketMessage message)
        {
            // Without a subscriber the body is not decoded, so a malformed request is ignored.
            if (message.MessageType == MessageType.BERGetSampleRequest && OnSampleRequest != null)
            {
                // Runs on the client's reader thread; a decoding exception ends that connection.
                OnSampleRequest(BERRequest.Deserialize(message.Message));
            }
        }
    }
}
