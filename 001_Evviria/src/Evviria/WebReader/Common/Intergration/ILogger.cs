using System;

namespace Evviria.WebReader.Common.Intergration
{
    /// <summary>
    /// A named logger supplied by the hosting portal.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception ex);

        void Fatal(Exception ex);

        bool IsDebugEnabled();

        bool IsErrorEnabled();

        bool IsFatalEnabled();

        bool IsInfoEnabled();
    }
}
