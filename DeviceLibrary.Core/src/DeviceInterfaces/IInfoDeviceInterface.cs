/*
 * Read-only identity and status strings for a device; even BatteryLevel is exposed as a string.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
	using System.ComponentModel;

	public interface IInfoDeviceInterface : IDeviceInterface, INotifyPropertyChanged
	{
		string MacAddress { get; }
		string SerialNumber { get; }
		string FirmwareVersion { get; }
		string DeviceName { get; }
		string BatteryLevel { get; }
	}
}
