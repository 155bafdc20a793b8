/*
 * Checks that a held global mutex refuses a second open, even by plain name from the same handler,
 * until it is closed, and can then be opened again.
 */
using SelnoTro.Mutex;
using Xunit;

namespace BluetoothUtility.Tests.Mutex
{
    public class MutexHandlerTests
    {
        [Fact]
        public void AHeldGlobalMutexCannotBeOpenedAgainUntilClosed()
        {
            var handler = new MutexHandlerFactory().GetMutexHandler();

            Assert.True(handler.OpenGlobalMutex(MutexHandle.BluetoothUtilityUpdater));
            try
            {
                Assert.False(handler.OpenGlobalMutex("BluetoothUtilityUpdater"));
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving the mutex held for
                // later runs.
                handler.CloseGlobalMutex(MutexHandle.BluetoothUtilityUpdater);
            }

            Assert.True(handler.OpenGlobalMutex(MutexHandle.BluetoothUtilityUpdater));
            handler.CloseGlobalMutex(MutexHandle.BluetoothUtilityUpdater);
        }
    }
}
