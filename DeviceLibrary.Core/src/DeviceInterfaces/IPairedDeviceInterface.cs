/*
 * Lists a device's paired devices as strings; CanClearPairedDeviceList tells callers whether
 * ClearPairedDeviceList is available.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IPairedDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        bool CanClearPairedDeviceList { get; }
        IEnumerable<string> PairedDeviceList { get; }
        void ClearPairedDeviceList();
    }
}
