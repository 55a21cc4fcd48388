using System.Diagnostics;

namespace BraroTec.ProcessingService.Logging
{
    /// <summary>
    /// Logs of the processing service, written through System.Diagnostics.Trace.
    /// </summary>
    public static class Logs
    {
        /// <summary>
        /// The log for messages that belong to no particular part.
        /// </summary>
        public static class Common
        {
            public static void Warning(string message)
            {
                Trace.TraceWarning(message);
            }
        }
    }
}
