/*
 * Callback-based Wi-Fi setup: a scan hands the NetworkModel list it finds to a callback, and
 * joining reports success through a boolean callback.
 */
using DeviceLibrary.Core.Models;

using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface ISetupDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        void ScanForWirelessNetworks(Action<IList<NetworkModel>> completionHandler);
        void JoinNetwork(NetworkModel network, Action<bool> completionHandler);

    }
}
