/*
 * A Ninject provider that creates a new UPnP device finder COM object from its CLSID each time a
 * finder is requested.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Interop.UPNPlib;
using Ninject.Activation;

namespace DeviceLibrary.Win.UPnP
{
    [ExcludeFromCodeCoverage]
    internal class UPnPFinderFactory : IProvider<IUPnPDeviceFinder>
    {
        object IProvider.Create(IContext context)
        {
            // Activation fails with an exception if that class isn't registered on the machine.
            var type = Marshal.GetTypeFromCLSID(new Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02"));
            return (UPnPDeviceFinder) Activator.CreateInstance(type);
        }

        Type IProvider.Type { get { return typeof (UPnPDeviceFinder); } }
    }
}
