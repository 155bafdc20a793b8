/*
 * Declares lookup of an IFirmwareDriver for type T, optionally with arguments.
 */
using DeviceLibrary.Core;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    public interface IFirmwareDriverFactory
    {
	    IFirmwareDriver GetFirmwareDriver<T>();
	    IFirmwareDriver GetFirmwareDriver<T>(params object[] parameters);
    }
}
