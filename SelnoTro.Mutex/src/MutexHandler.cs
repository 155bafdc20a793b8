/*
 * Claims named mutexes so the caller can tell whether another holder already has a name. Every
 * public overload builds a name string, adding the Global\ prefix for global variants, and passes
 * it to the private OpenMutex or CloseMutex. Mutexes this instance created are kept by name, so
 * closing affects only names this handler opened.
 */
using System.Collections.Generic;
using System.Threading;

namespace SelnoTro.Mutex
{
    internal sealed class MutexHandler : IMutexHandler
    {
        private readonly Dictionary<string, System.Threading.Mutex> _heldMutexes =
            new Dictionary<string, System.Threading.Mutex>();

        /// <summary>
        /// Windows prefix that puts the name in the namespace shared by all sessions instead of the
        /// caller's own session.
        /// </summary>
        private const string GlobalPrefix = "Global\\";

        bool IMutexHandler.OpenMutex(MutexHandle mutexHandle)
        {
            return OpenMutex(mutexHandle.ToString());
        }

        bool IMutexHandler.OpenMutex(string mutexHandle)
        {
            return OpenMutex(mutexHandle);
        }

        bool IMutexHandler.OpenGlobalMutex(MutexHandle mutexHandle)
        {
            return OpenMutex(GlobalPrefix + mutexHandle);
        }

        bool IMutexHandler.OpenGlobalMutex(string mutexHandle)
        {
            return OpenMutex(GlobalPrefix + mutexHandle);
        }

        void IMutexHandler.CloseMutex(MutexHandle mutexHandle)
        {
            CloseMutex(mutexHandle.ToString());
        }

        void IMutexHandler.CloseMutex(string mutexHandle)
        {
            CloseMutex(mutexHandle);
        }

        void IMutexHandler.CloseGlobalMutex(MutexHandle mutexHandle)
        {
            CloseMutex(GlobalPrefix + mutexHandle);
        }

        void IMutexHandler.CloseGlobalMutex(string mutexHandle)
        {
            CloseMutex(GlobalPrefix + mutexHandle);
        }

        private bool OpenMutex(string handle)
        {
            // A name this handler already holds returns false, the same answer as when another
            // holder owns it.
            if (_heldMutexes.ContainsKey(handle))
            {
                return false;
            }

            bool result;
            // Initial ownership is granted only when result shows this call created the mutex; a
            // second process opening SelnoTro_A5 gets false.
            var mutex = new System.Threading.Mutex(true, handle, out result);

            if (result)
            {
                _heldMutexes[handle] = mutex;
            }
            else
            {
                // Not owned here, so the handle is dropped and nothing is stored.
                mutex.Dispose();
            }

            return result;
        }

        private void CloseMutex(string handle)
        {
            if (!_heldMutexes.ContainsKey(handle))
            {
                return;
            }

            // Release must come before Dispose and run on the thread that opened the mutex,
            // because a mutex belongs to the thread that acquired it.
            _heldMutexes[handle].ReleaseMutex();
            _heldMutexes[handle].Dispose();
            _heldMutexes.Remove(handle);
        }
    }
}
