/*
 * Sends the logger interface's messages to SharePoint logging through
 * SharepointHelper.LogToSharepoint, tagging each with the name given at construction. Each level
 * maps to a fixed pair of trace and event severities. Error and Fatal split one event into
 * separate entries for the caller's message, the exception message and the stack trace. Each level
 * reports itself enabled, so level checks made before logging always pass.
 */
using System;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Microsoft.SharePoint.Administration;

namespace Evviria.WebReader.Intergration.Sharepoint.TimerJob
{
    public class SharepointLog : ILogger
    {
        private string _loggerName;
        public SharepointLog(string loggerName)
        {
            _loggerName = loggerName;
        }

        #region ILogger Members

        /// <summary>
        /// Debug uses Medium trace severity, above the Verbose that Info uses, so debug messages
        /// rank higher than info ones in the trace log.
        /// </summary>
        public void Debug(string message)
        {
            SharepointHelper.LogToSharepoint(_loggerName,
                                    TraceSeverity.Medium,
                                    EventSeverity.Information,
                                    message);
        }

        public void Warn(string message)
        {
            SharepointHelper.LogToSharepoint(_loggerName,
                                    TraceSeverity.High,
                                    EventSeverity.Warning,
                                    message);
        }

        public void Info(string message)
        {
            SharepointHelper.LogToSharepoint(_loggerName,
                                    TraceSeverity.Verbose,
                                    EventSeverity.Information,
                                    message);
        }

        /// <summary>
        /// Writes three entries at Unexpected/Error: the message, then ex.Message, then
        /// ex.StackTrace. The exception's message is read directly, so ex must not be null.
        /// </summary>
        public void Error(string message, Exception ex)
        {
            SharepointHelper.LogToSharepoint(_loggerName,
                                   TraceSeverity.Unexpected,
                                   EventSeverity.Error,
                                   message);
            SharepointHelper.LogToSharepoint(_loggerName,
                                   TraceSeverity.Unexpected,
                                   EventSeverity.Error,
                                   ex.Message);
            SharepointHelper.LogToSharepoint(_loggerName,
                                   TraceSeverity.Unexpected,
                                   EventSeverity.Error,
                                   ex.StackTrace);
        }

        /// <summary>
        /// Like Error but with no caller message: two entries, the exception message and the stack
        /// trace, both at ErrorCritical.
        /// </summary>
        public void Fatal(Exception ex)
        {
            SharepointHelper.LogToSharepoint(_loggerName,
                                   TraceSeverity.Unexpected,
                                   EventSeverity.ErrorCritical,
                                   ex.Message);
            SharepointHelper.LogToSharepoint(_loggerName,
                                   TraceSeverity.Unexpected,
                                   EventSeverity.ErrorCritical,
                                   ex.StackTrace);
        }

        public bool IsDebugEnabled()
        {
            return true;
        }

        public bool IsErrorEnabled()
        {
            return true;
        }

        public bool IsFatalEnabled()
        {
            return true;
        }

        public bool IsInfoEnabled()
        {
            return true;
        }

        #endregion
    }
}
