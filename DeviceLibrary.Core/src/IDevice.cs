/*
 * A device built from device interfaces that can be added or removed and then looked up by
 * requested type.
 */
namespace DeviceLibrary.Core
{
	using DeviceLibrary.Core.DeviceInterfaces;

	public interface IDevice
    {
        T BestInterfaceForProtocol<T>() where T : class;

		void AddInterface(IDeviceInterface newInterface);
		void RemoveInterface(IDeviceInterface remInterface);

		bool HasInterfaces();
    }
}
