/*
 * Exposes the native handle and device path of a HID device.
 */
using System;

namespace DeviceLibrary.Win.Hid
{
    interface IHidInterface
    {
        IntPtr DeviceRef { get; }
        string DevicePath { get; }
    }
}
