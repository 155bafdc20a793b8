/*
 * Implements ILog as a logger that does nothing: every level reports disabled, every write call is
 * ignored, and every details query returns an empty string. LogManager falls back to it when no
 * provider is set. Members are implemented explicitly, so they are reachable only through an ILog
 * reference.
 */
using System;






namespace Logger.Core

{
    public class NullLog : ILog

    {

        /// <summary>
        /// Reporting false lets callers that check the level skip building their messages.
        /// </summary>
        bool ILog.IsDebugEnabled { get { return false; } }



        bool ILog.IsInfoEnabled { get { return false; } }



        bool ILog.IsWarnEnabled { get { return false; } }



        bool ILog.IsErrorEnabled { get { return false; } }



        bool ILog.IsFatalEnabled { get { return false; } }



        void ILog.Debug(string message)

        {

        }



        /// <summary>
        /// Format arguments are ignored without being formatted, so a malformed format string
        /// raises nothing here.
        /// </summary>
        void ILog.DebugFormat(string format, params object[] args)

        {

        }



        void ILog.Info(string message)

        {

        }



        void ILog.InfoFormat(string format, params object[] args)

        {

        }



        void ILog.Warn(string message)

        {

        }



        void ILog.WarnFormat(string format, params object[] args)

        {

        }



        void ILog.Error(string message)

        {

        }



        void ILog.Error(Exception exception)

        {

        }



        void ILog.ErrorFormat(string format, params object[] args)

        {

        }



        void ILog.Fatal(string message)

        {

        }



        void ILog.Fatal(Exception exception)

        {

        }



        void ILog.FatalFormat(string format, params object[] args)

        {

        }



        /// <summary>
        /// Details queries return an empty string rather than null.
        /// </summary>
        string ILog.GetApplicationDetails()

        {

            return "";

        }



        string ILog.GetSystemDetails()

        {

            return "";

        }



        string ILog.GetHardwareDetails()

        {

            return "";

        }



        string ILog.GetSystemProcesses()

        {

            return "";

        }



        string ILog.GetRunningApplications()

        {

            return "";

        }

    }

}
