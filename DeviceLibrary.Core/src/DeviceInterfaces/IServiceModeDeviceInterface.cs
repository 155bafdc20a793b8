/*
 * Paired calls that move a device into and out of service mode.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    using System.ComponentModel;
    public interface IServiceModeDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        void EnterServiceMode();
        void ExitServiceMode();
    }
}
