using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    /// <summary>
    /// Carries the removed device, with its last interfaces still attached while handlers run.
    /// </summary>
    public class DeviceLostEventArgs : EventArgs
    {
        public IDevice LostDevice;

        public DeviceLostEventArgs(IDevice lostDevice)
        {
            LostDevice = lostDevice;
        }
    }
}
