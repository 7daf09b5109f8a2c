using System;
using System.Diagnostics;
using System.Globalization;

namespace Peltevel.Dormezo.OBBERIA.EC.Utilities
{
    /// <summary>
    /// Writes log lines through System.Diagnostics.Trace, so the listeners configured in App.config
    /// decide where they go.
    /// </summary>
    public static class TraceLogger
    {
        public static void Log(string message, TraceEventType type, LogType logType)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, type, logType, message));
        }
    }
}
