using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    /// <summary>
    /// Carries whether a device is now available.
    /// </summary>
    public class DeviceAvailableEventArgs : EventArgs
    {
        public bool Available { get; private set; }

        public DeviceAvailableEventArgs(bool available)
        {
            Available = available;
        }
    }
}
