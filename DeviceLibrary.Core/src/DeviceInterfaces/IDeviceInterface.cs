/*
 * Base contract for every device interface: property-change notification plus a Cleanup call.
 */
using System.ComponentModel;
namespace DeviceLibrary.Core.DeviceInterfaces
{
	public interface IDeviceInterface : INotifyPropertyChanged
	{
		void Cleanup();
	}
}
