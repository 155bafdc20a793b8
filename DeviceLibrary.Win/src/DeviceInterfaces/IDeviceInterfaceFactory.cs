/*
 * Declares the factory that builds a DeviceInterface of type T from loosely typed constructor
 * arguments.
 */
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Serial;
using DeviceLibrary.Win.UPnP;
using Interop.UPNPlib;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    public interface IDeviceInterfaceFactory
    {
        DeviceInterface Create<T>(params object[] parameters) where T : DeviceInterface;
    }
}
