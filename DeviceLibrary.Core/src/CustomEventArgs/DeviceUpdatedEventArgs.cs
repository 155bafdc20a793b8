using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    /// <summary>
    /// Carries a known device whose interfaces changed but which is still tracked.
    /// </summary>
    public class DeviceUpdatedEventArgs : EventArgs
    {
        public IDevice UpdatedDevice;

        public DeviceUpdatedEventArgs(IDevice updatedDevice)
        {
            UpdatedDevice = updatedDevice;
        }
    }
}
