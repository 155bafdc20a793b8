/*
 * Defines event arguments for device interfaces that appear or disappear, each pairing a set of
 * interfaces with the identifier of their device. Both classes accept either one interface, which
 * is wrapped in a new one-element list, or an existing sequence, which is stored as given. Fields
 * are public and writable.
 */
using System;
using System.Collections.Generic;

using DeviceLibrary.Core.DeviceInterfaces;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class InterfaceFoundEventArgs : EventArgs
    {
        public IEnumerable<IDeviceInterface> NewInterfaces; 
        public IDeviceIdentifier DeviceIdentifier;

        /// <summary>
        /// Instantiate an InterfaceFoundEventArgs using a single IDeviceInterface
        /// </summary>
        public InterfaceFoundEventArgs(IDeviceInterface newInterface, IDeviceIdentifier deviceIdentifier) {
            // Wrapping lets handlers enumerate NewInterfaces the same way for one interface or
            // many; a null argument becomes a one-element list holding null.
            NewInterfaces = new List<IDeviceInterface>() {newInterface};
            DeviceIdentifier = deviceIdentifier;
        }

        /// <summary>
        /// Instantiate an InterfaceFoundEventArgs using an IEnumerable<IDeviceInterface>
        /// </summary>
        public InterfaceFoundEventArgs(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            // Keeps the caller's sequence reference itself, so later changes to that sequence show
            // through to handlers.
            NewInterfaces = newInterfaces;
            DeviceIdentifier = deviceIdentifier;
        }
    }

    public class InterfaceLostEventArgs : EventArgs
    {
        public IEnumerable<IDeviceInterface> LostInterfaces;
        public IDeviceIdentifier DeviceIdentifier;

        /// <summary>
        /// Instantiate an InterfaceLostEventArgs using a single IDeviceInterface
        /// </summary>
        public InterfaceLostEventArgs(IDeviceInterface remInterface, IDeviceIdentifier deviceIdentifier)
        {
            LostInterfaces = new List<IDeviceInterface> { remInterface };
            DeviceIdentifier = deviceIdentifier;
        }

        /// <summary>
	    /// Instantiate an InterfaceLostEventArgs using an IEnumerable<IDeviceInterface>
	    /// </summary>
        public InterfaceLostEventArgs(IEnumerable<IDeviceInterface> remInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            // Stores the caller's sequence reference as is, so a lazily built sequence is
            // evaluated again each time handlers enumerate it.
            LostInterfaces = remInterfaces;
            DeviceIdentifier = deviceIdentifier;
        }
    }
}
