using System;
using System.Diagnostics;

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// The reader's log. Entries go to System.Diagnostics.Trace, so the host's configuration
    /// (the system.diagnostics section of web.config) decides where they are written.
    /// </summary>
    public static class Logger
    {
        public static void Info(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void Error(string message, Exception ex)
        {
            Trace.TraceError(message + Environment.NewLine + ex);
        }
    }
}
