/*
 * Paired calls that move a device into and out of firmware mode.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
	public interface IFirmwareModeDeviceInterface : IDeviceInterface, INotifyPropertyChanged
	{
		void EnterFirmwareMode();
		void ExitFirmwareMode();
	}
}
