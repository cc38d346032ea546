/*
 * Log is the single instance, since the constructor is private, and it forwards messages to
 * System.Diagnostics.Trace. Trace writes under the "Trace" category, while Info and Error use the
 * information and error levels.
 */
namespace ElleLix.Tracing
{
    using System.Diagnostics;

    /// <summary>
    /// The program's log, written to the trace listeners.
    /// </summary>
    public sealed class ElleLixEventSource
    {
        /// <summary>
        /// Gets the one log.
        /// </summary>
        public static ElleLixEventSource Log { get; } = new ElleLixEventSource();

        private ElleLixEventSource()
        {
        }

        public void Trace(string message, string details = "")
        {
            System.Diagnostics.Trace.WriteLine(Join(message, details), "Trace");
        }

        public void Info(string message)
        {
            System.Diagnostics.Trace.TraceInformation(message);
        }

        public void Error(string message, string details = "")
        {
            System.Diagnostics.Trace.TraceError(Join(message, details));
        }

        private static string Join(string message, string details)
        {
            // For example, ("Read failed", "timeout") gives "Read failed: timeout"; null or empty
            // details give the message alone.
            return string.IsNullOrEmpty(details) ? message : message + ": " + details;
        }
    }
}
