/*
 * Lets callers ask whether a device is asleep, as a method call.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface ISleepDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        bool IsAsleep();
    }
}
