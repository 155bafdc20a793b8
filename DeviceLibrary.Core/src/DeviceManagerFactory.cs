/*
 * Creates a new, independent DeviceManager with an empty device table and no discoverers on every
 * call.
 */
using System.Diagnostics.CodeAnalysis;

namespace DeviceLibrary.Core
{
    [ExcludeFromCodeCoverage]
    public class DeviceManagerFactory : IDeviceManagerFactory
    {
        IDeviceManager IDeviceManagerFactory.GetDeviceManager()
        {
            return new DeviceManager();
        }
    }
}
