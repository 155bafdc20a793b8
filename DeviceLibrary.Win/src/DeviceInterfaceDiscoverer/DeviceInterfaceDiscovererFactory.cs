/*
 * Creates device-interface discoverers, resolving T from one static Ninject kernel built from
 * NinjectBinder, or by reflection when constructor arguments are given.
 */
using System;
using DeviceLibrary.Core;
using DeviceLibrary.Win.Tools;
using Ninject;
using Ninject.Parameters;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    public class DeviceInterfaceDiscovererFactory : IDeviceInterfaceDiscovererFactory
    {
        private static readonly IKernel Binder = new StandardKernel (new NinjectBinder ());
        IDeviceInterfaceDiscoverer IDeviceInterfaceDiscovererFactory.Get<T> ()
        {
            return (IDeviceInterfaceDiscoverer) Binder.Get<T> ();
        }

        IDeviceInterfaceDiscoverer IDeviceInterfaceDiscovererFactory.Get<T> (params object[] args)
        {
            // Skips the kernel's bindings, so T needs a public constructor matching args.
            return (IDeviceInterfaceDiscoverer) Activator.CreateInstance (typeof (T), args);
        }
    }
}
