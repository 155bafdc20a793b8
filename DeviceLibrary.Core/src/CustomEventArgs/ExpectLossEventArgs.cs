using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    /// <summary>
    /// Carries the identifier of the device about to reset; managers match it using IsEqual.
    /// </summary>
    public class ExpectLossEventArgs : EventArgs
    {
        public IDeviceIdentifier DeviceIdentifier { get; private set; }

        public ExpectLossEventArgs(IDeviceIdentifier deviceIdentifier)
        {
            DeviceIdentifier = deviceIdentifier;
        }
    }
}
