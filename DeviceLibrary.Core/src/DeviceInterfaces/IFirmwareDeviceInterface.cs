/*
 * Exposes a device's IFirmwareDriver, which applies firmware and reports progress.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
	public interface IFirmwareDeviceInterface : IDeviceInterface, INotifyPropertyChanged
	{
		IFirmwareDriver GetFirmwareDriver();
	}
}
