/*
 * Creates a hidden message-only window and lets callers hook its messages. The constructor
 * registers the window class with CustomWndProc as its procedure, tolerating a class that already
 * exists, then creates the window with HWND_MESSAGE (-3) as parent. Each message goes to every
 * hook and then to DefWindowProcW. Dispose destroys the window once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DeviceLibrary.Win.Tools
{
    internal class WindowWrapper : IHwnd
    {
        private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private const int ErrorClassAlreadyExists = 1410;

        private bool _disposed;
        private IntPtr _handle;
        /// <summary>
        /// Kept in a field so the delegate behind the native function pointer isn't garbage
        /// collected while the window can still call it.
        /// </summary>
        private readonly WindowWrapper.WndProc _wndProcDelegate;
        private readonly INativeMethods _nativeMethods;
        private readonly List<Action<IntPtr, uint, IntPtr, IntPtr>> _windowCallbacks;

        IntPtr IHwnd.Handle { get { return _handle; } }

        public WindowWrapper(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;

            _windowCallbacks = new List<Action<IntPtr, uint, IntPtr, IntPtr>>();

            _wndProcDelegate = CustomWndProc;

            var wndClass = new NativeMethods.WNDCLASS
            {
                lpszClassName = "MessageWindowName",
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcDelegate)
            };
            var classAtom = _nativeMethods.RegisterClassW(ref wndClass);

            var lastError = Marshal.GetLastWin32Error();
            // Only a failure other than ERROR_CLASS_ALREADY_EXISTS (1410) throws, so a second
            // instance reuses the already registered class.
            if (classAtom == 0 && lastError != ErrorClassAlreadyExists)
            {
                throw new Exception("Could not register window class");
            }

            // -3 is HWND_MESSAGE, which makes a message-only window: it is never shown and
            // receives only messages sent or posted to it.
            _handle = _nativeMethods.CreateWindowExW(
                0,
                "MessageWindowName",
                string.Empty,
                0,
                0,
                0,
                0,
                0,
                new IntPtr(-3),
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);
        }

        private IntPtr CustomWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Hooks run in the order they were added; all of them see every message, and the
            // result always comes from DefWindowProcW. A copy is walked, so a hook may add or
            // remove hooks while it runs.
            foreach (var callback in _windowCallbacks.ToArray())
            {
                callback.Invoke(hWnd, msg, wParam, lParam);
            }
            return _nativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Duplicates are skipped by delegate equality, so adding the same method twice registers
        /// it once.
        /// </summary>
        void IHwnd.AddHook(Action<IntPtr, uint, IntPtr, IntPtr> command)
        {
            if (_windowCallbacks.Contains(command) == false)
            {
                _windowCallbacks.Add(command);
            }
        }

        /// <summary>
        /// Removing a hook that isn't registered does nothing.
        /// </summary>
        void IHwnd.RemoveHook(Action<IntPtr, uint, IntPtr, IntPtr> command)
        {
            if (_windowCallbacks.Contains(command))
            {
                _windowCallbacks.Remove(command);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls after the first do nothing, and a zero handle is left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                if (_handle != IntPtr.Zero)
                {
                    _nativeMethods.DestroyWindow(_handle);
                    _handle = IntPtr.Zero;
                }
                _disposed = true;
            }
        }
    }
}
