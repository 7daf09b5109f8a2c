using System;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// Thrown when a request cannot be sent to the Device Manager.
    /// </summary>
    public class SocketAgentException : Exception
    {
        public SocketAgentException(string message)
            : base(message)
        {
        }

        public SocketAgentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
