/*
 * Checks that a logger from the log4net-backed provider writes each level into a memory appender,
 * and that its system descriptions mention the current process id and the CLR version.
 */
using System;
using System.Diagnostics;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using Logger.log4net;
using Xunit;

namespace BluetoothUtility.Tests.Program
{
    public class LogProviderTests
    {
        [Fact]
        public void ALoggerOfTheProviderWritesEachLevelThroughLog4netAndDescribesTheSystem()
        {
            var appender = new MemoryAppender();
            var repository = log4net.LogManager.GetRepository();
            BasicConfigurator.Configure(repository, appender);
            try
            {
                // the repository is configured already, so the provider leaves it as it is
                var log = new LogProvider().GetLogger<LogProviderTests>();
                Assert.True(log.IsDebugEnabled);

                log.Debug("one");
                log.InfoFormat("two {0}", 2);
                log.Error(new InvalidOperationException("three"));

                // The repository is shared, so events are filtered to this test's logger name.
                var events = appender.GetEvents().Where(e => e.LoggerName == typeof(LogProviderTests).FullName).ToArray();
                Assert.Equal(new[] { "DEBUG one", "INFO two 2", "ERROR three" }, events.Select(e => e.Level + " " + e.RenderedMessage));
                // Logging an exception renders its message and also keeps the exception object on
                // the event.
                Assert.IsType<InvalidOperationException>(events[2].ExceptionObject);

                Assert.Contains(" (" + Process.GetCurrentProcess().Id + ")", log.GetSystemProcesses());
                Assert.Contains("CLR " + Environment.Version, log.GetSystemDetails());
            }
            finally
            {
                // Resetting in finally removes the memory appender from the shared repository.
                repository.ResetConfiguration();
            }
        }
    }
}
