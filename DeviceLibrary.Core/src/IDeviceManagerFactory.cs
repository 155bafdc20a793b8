/*
 * Single-method factory that hands out an IDeviceManager.
 */
namespace DeviceLibrary.Core
{
    public interface IDeviceManagerFactory
    {
        IDeviceManager GetDeviceManager();
    }
}
