using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    /// <summary>
    /// Carries the device that was just created from its first interfaces.
    /// </summary>
    public class DeviceFoundEventArgs : EventArgs
    {
        public IDevice NewDevice;

        public DeviceFoundEventArgs(IDevice newDevice)
        {
            NewDevice = newDevice;
        }
    }
}
