using DeviceLibrary.Core.CustomEventArgs;
using System;

namespace DeviceLibrary.Core
{
    /// <summary>
    /// Discovers DeviceInterfaces and relays back events to the DeviceManager
    /// </summary>
    public interface IDeviceInterfaceDiscoverer
    {
        /// <summary>
        /// Begin scanning for DeviceInterfaces
        /// </summary>
        void StartInterfaceDiscovery();
        /// <summary>
        /// Stop scanning for DeviceInterfaces
        /// </summary>
        void StopInterfaceDiscovery();
        /// <summary>
        /// Re-scan for DeviceInterfaces
        /// </summary>
        void ForceRescan();

        /// <summary>
        /// Each event may carry several interfaces for one device identifier, so handlers should go
        /// through the whole sequence.
        /// </summary>
        event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;
    }
}
