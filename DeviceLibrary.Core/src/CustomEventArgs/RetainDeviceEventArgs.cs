/*
 * Reports whether a device, given by its identifier, should be retained; both values are fixed at
 * construction by private setters.
 */
namespace DeviceLibrary.Core.CustomEventArgs
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RetainDeviceEventArgs : EventArgs
    {
        public IDeviceIdentifier DeviceIdentifier { get; private set; }

        public bool Retain { get; private set; }

        public RetainDeviceEventArgs(IDeviceIdentifier deviceIdentifier, bool retain)
        {
            this.DeviceIdentifier = deviceIdentifier;
            this.Retain = retain;
        }
    }
}
