/*
 * A process-wide set of pending correlation ids: DeviceManagerSocketAgent adds one before writing
 * a request and removes it when a message with that id is read back. Every access locks the set,
 * since sends and the reader run on different threads.
 */
using System.Collections.Generic;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// Correlation ids of the requests sent to the Device Manager and not answered yet.
    /// </summary>
    public static class CorrelationIDDictionary
    {
        private static readonly HashSet<string> _CorrelationIDs = new HashSet<string>();

        public static void Add(string correlationID)
        {
            lock (_CorrelationIDs)
            {
                // Adding an id already present is a no-op, as is removing an absent one.
                _CorrelationIDs.Add(correlationID);
            }
        }

        public static void Remove(string correlationID)
        {
            lock (_CorrelationIDs)
            {
                _CorrelationIDs.Remove(correlationID);
            }
        }

        public static bool Contains(string correlationID)
        {
            lock (_CorrelationIDs)
            {
                return _CorrelationIDs.Contains(correlationID);
            }
        }
    }
}
