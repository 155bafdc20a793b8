/*
 * Produces discoverers by type parameter, optionally passing construction arguments.
 */
using System;

namespace DeviceLibrary.Core
{
    public interface IDeviceInterfaceDiscovererFactory
    {
        IDeviceInterfaceDiscoverer Get<T>();
        IDeviceInterfaceDiscoverer Get<T>(params Object[] args);
    }
}
