/*
 * Returns one MutexHandler, created on first request and shared by all factory instances through a
 * static field.
 */
namespace SelnoTro.Mutex
{
    public sealed class MutexHandlerFactory
    {
        private static IMutexHandler _mutexHandler;

        public IMutexHandler GetMutexHandler()
        {
            return _mutexHandler ?? (_mutexHandler = new MutexHandler());
        }
    }
}
