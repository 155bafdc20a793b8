/*
 * Declares how callers claim and give up named mutexes, by enum value or by string, in the
 * session-local or the machine-wide namespace.
 */
namespace SelnoTro.Mutex
{
    public interface IMutexHandler
    {
        bool OpenMutex(MutexHandle mutexHandle);

        bool OpenMutex(string mutexHandle);

        bool OpenGlobalMutex(MutexHandle mutexHandle);

        bool OpenGlobalMutex(string mutexHandle);

        void CloseMutex(MutexHandle mutexHandle);

        void CloseMutex(string mutexHandle);

        void CloseGlobalMutex(MutexHandle mutexHandle);

        void CloseGlobalMutex(string mutexHandle);
    }
}
