/*
 * Checks that LogManager falls back to a NullLog while no provider is set and otherwise hands out
 * the provider's logger, telling it which type asked. The static provider is saved and restored in
 * a finally block so other tests keep theirs.
 */
using System;
using Logger.Core;
using Xunit;

namespace BluetoothUtility.Tests.Logger
{
    public class LogManagerTests
    {
        private sealed class RecordingProvider : ILogProvider
        {
            public readonly ILog Log = new NullLog();

            public Type AskedFor;

            public ILog GetLogger(Type type)
            {
                AskedFor = type;
                return Log;
            }

            public ILog GetLogger<T>()
            {
                // Routed through the Type overload so AskedFor is recorded either way.
                return GetLogger(typeof(T));
            }
        }

        [Fact]
        public void HandsOutTheProvidersLoggerOnceSetAndANullLogBefore()
        {
            var previous = LogManager.Provider;
            try
            {
                LogManager.Provider = null;
                Assert.IsType<NullLog>(LogManager.GetLogger<LogManagerTests>());

                var provider = new RecordingProvider();
                LogManager.Provider = provider;
                Assert.Same(provider.Log, LogManager.GetLogger<LogManagerTests>());
                Assert.Equal(typeof(LogManagerTests), provider.AskedFor);
            }
            finally
            {
                LogManager.Provider = previous;
            }
        }
    }
}
