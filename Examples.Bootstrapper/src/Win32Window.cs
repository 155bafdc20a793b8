/*
 * Wraps a raw window handle as a WinForms IWin32Window; FindProcess uses a zero handle to mean no
 * window found.
 */
namespace Examples.Bootstrapper
{
    using System;
    using System.Windows.Forms;

    public class Win32Window : IWin32Window
    {
        private IntPtr _hwnd;

        public static Win32Window CurrentWindow
        {
            get { return new Win32Window(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle); }
        }

        public Win32Window(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get
            {
                return _hwnd;
            }
        }
    }
}
