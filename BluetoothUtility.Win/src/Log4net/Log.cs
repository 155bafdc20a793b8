using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Logger.Core;

namespace Logger.log4net
{
    /// <summary>
    /// An <see cref="ILog"/> that forwards each level to a log4net logger and builds the diagnostic
    /// details from the running system.
    /// </summary>
    public class Log : ILog
    {
        private const int Megabyte = 1024 * 1024;

        private readonly global::log4net.ILog _log;

        public Log(global::log4net.ILog log)
        {
            _log = log;
        }

        public bool IsDebugEnabled => _log.IsDebugEnabled;

        public bool IsInfoEnabled => _log.IsInfoEnabled;

        public bool IsWarnEnabled => _log.IsWarnEnabled;

        public bool IsErrorEnabled => _log.IsErrorEnabled;

        public bool IsFatalEnabled => _log.IsFatalEnabled;

        public void Debug(string message) => _log.Debug(message);

        public void DebugFormat(string format, params object[] args) => _log.DebugFormat(format, args);

        public void Info(string message) => _log.Info(message);

        public void InfoFormat(string format, params object[] args) => _log.InfoFormat(format, args);

        public void Warn(string message) => _log.Warn(message);

        public void WarnFormat(string format, params object[] args) => _log.WarnFormat(format, args);

        public void Error(string message) => _log.Error(message);

        public void Error(Exception exception) => _log.Error(exception.Message, exception);

        public void ErrorFormat(string format, params object[] args) => _log.ErrorFormat(format, args);

        public void Fatal(string message) => _log.Fatal(message);

        public void Fatal(Exception exception) => _log.Fatal(exception.Message, exception);

        public void FatalFormat(string format, params object[] args) => _log.FatalFormat(format, args);

        /// <summary>
        /// The entry assembly (the program) with its assembly and file versions and location.
        /// </summary>
        public string GetApplicationDetails()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var name = assembly.GetName();

            return string.Format("Application: {0} {1} (file version {2}) at {3}",
                name.Name, name.Version, FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion, assembly.Location);
        }

        /// <summary>
        /// The operating system and the runtime.
        /// </summary>
        public string GetSystemDetails()
        {
            return string.Format("System: {0} ({1}-bit OS, {2}-bit process), CLR {3}, machine {4}",
                Environment.OSVersion, Environment.Is64BitOperatingSystem ? 64 : 32, Environment.Is64BitProcess ? 64 : 32,
                Environment.Version, Environment.MachineName);
        }

        /// <summary>
        /// The processors and the memory this process uses.
        /// </summary>
        public string GetHardwareDetails()
        {
            return string.Format("Hardware: {0} processor(s) {1}, working set {2} MB, managed heap {3} MB",
                Environment.ProcessorCount, Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"),
                Environment.WorkingSet / Megabyte, GC.GetTotalMemory(false) / Megabyte);
        }

        /// <summary>
        /// Every process, by name and id.
        /// </summary>
        public string GetSystemProcesses()
        {
            return Describe("Processes", Process.GetProcesses(), process => string.Format("{0} ({1})", process.ProcessName, process.Id));
        }

        /// <summary>
        /// The processes that have a main window, by name and window title.
        /// </summary>
        public string GetRunningApplications()
        {
            return Describe("Applications", Process.GetProcesses(), process => process.MainWindowHandle != IntPtr.Zero
                ? string.Format("{0} \"{1}\"", process.ProcessName, process.MainWindowTitle)
                : null);
        }

        private static string Describe(string title, Process[] processes, Func<Process, string> describe)
        {
            var lines = processes.Select(process => Describe(process, describe)).Where(line => line != null).OrderBy(line => line).ToArray();
            var details = new StringBuilder();
            details.AppendFormat("{0} ({1}):", title, lines.Length);

            foreach (var line in lines)
            {
                details.AppendLine().Append("  ").Append(line);
            }

            return details.ToString();
        }

        /// <summary>
        /// Null when the process ended while it was read (or <paramref name="describe"/> leaves it out).
        /// </summary>
        private static string Describe(Process process, Func<Process, string> describe)
        {
            try
            {
                return describe(process);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
