using System;
using System.Runtime.InteropServices;

namespace Examples.Bootstrapper
{
    /// <summary>
    /// The user32 calls MainView uses to grey and restore the close X of its system menu.
    /// </summary>
    internal static class NativeMethods
    {
        internal const uint SC_CLOSE = 0xF060;
        internal const uint MF_BYCOMMAND = 0x00000000;
        internal const uint MF_GRAYED = 0x00000001;
        internal const uint MF_ENABLED = 0x00000000;

        [DllImport("user32.dll")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        internal static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    }
}
