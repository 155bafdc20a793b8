/*
 * Exposes a native window handle and adds or removes callbacks with window-message-shaped
 * arguments.
 */
using System;

namespace DeviceLibrary.Win.Tools
{
    public interface IHwnd
    {
        IntPtr Handle { get; }

        void AddHook(Action<IntPtr, uint, IntPtr, IntPtr> command);

        void RemoveHook(Action<IntPtr, uint, IntPtr, IntPtr> command);
    }
}
