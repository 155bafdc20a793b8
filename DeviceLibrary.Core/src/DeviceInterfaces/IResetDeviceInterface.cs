/*
 * Single-call contract that triggers a device's factory reset.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
   public interface IResetDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        void FactoryReset();
    }
}
