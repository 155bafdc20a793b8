using System.Collections.Generic;

using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Core
{
    public interface IDeviceManager
    {
        //Public Member
        List<IDevice> Devices { get; }

        //Public Events
        event System.EventHandler<DeviceFoundEventArgs> DidDiscoverDevice;
        event System.EventHandler<DeviceLostEventArgs> DidLoseDevice;
        event System.EventHandler<DeviceUpdatedEventArgs> DidUpdateDevice;

        /// <summary>
        /// Start searching for Bluetooth and USB Devices
        /// </summary>
        void StartDiscovery();

        /// <summary>
        /// Stop Searching for Bluetooth and USB Devices
        /// </summary>
        void StopDiscovery();

        /// <summary>
        /// A discoverer added here reports through its found and lost events.
        /// </summary>
        void AddDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer newDiscoverer);
        void RemoveDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer remDiscoverer);

        void ForceRescan();
    }
}
