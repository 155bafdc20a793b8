using System;
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface ISettingsDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        /// <summary>
        /// Sets device name
        /// </summary>
        /// <param name="name">Name to be set</param>
        /// <param name="callback">Bool true on success, false otherwise</param>
        void UpdateName(string name, Action<bool> callback);
    }
}
