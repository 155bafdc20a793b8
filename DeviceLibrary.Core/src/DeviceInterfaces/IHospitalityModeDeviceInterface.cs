/*
 * Paired calls that switch a device into and out of hospitality mode.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IHospitalityModeDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        void EnterHospitalityMode();
        void ExitHospitalityMode();
    }
}
