/*
 * Declares the logging contract: for each of five levels an enabled flag, a plain message method
 * and a composite-format method taking params arguments. Only Error and Fatal also take an
 * exception.
 */
using System;

namespace Logger.Core
{
    /// <summary>
    /// Logger handed out by LogManager: one method per level, and the diagnostic details a crash
    /// report carries.
    /// </summary>
    public interface ILog
    {
        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        bool IsErrorEnabled { get; }

        bool IsFatalEnabled { get; }

        void Debug(string message);

        void DebugFormat(string format, params object[] args);

        void Info(string message);

        void InfoFormat(string format, params object[] args);

        void Warn(string message);

        void WarnFormat(string format, params object[] args);

        void Error(string message);

        void Error(Exception exception);

        void ErrorFormat(string format, params object[] args);

        void Fatal(string message);

        void Fatal(Exception exception);

        void FatalFormat(string format, params object[] args);

        /// <summary>
        /// These five return text instead of writing a log entry. What each one gathers is left to
        /// the implementation.
        /// </summary>
        string GetApplicationDetails();

        string GetSystemDetails();

        string GetHardwareDetails();

        string GetSystemProcesses();

        string GetRunningApplications();
    }
}
