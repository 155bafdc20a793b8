/*
 * Registers the library's Ninject bindings. Each interface maps to a concrete class created anew
 * per request, except the window wrapper and native methods, which the kernel shares as
 * singletons. IUPnPDeviceFinder comes from a provider instead of a class.
 */
using System.Diagnostics.CodeAnalysis;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.UPnP;
using Interop.UPNPlib;
using Ninject.Modules;

namespace DeviceLibrary.Win.Tools
{
    [ExcludeFromCodeCoverage]
    internal class NinjectBinder : NinjectModule
    {
        public override void Load()
        {
            Bind<IHttpClientFactory>().To<HttpClientFactory>();
            Bind<IDeviceInterfaceFactory>().To<DeviceInterfaceFactory>();
            Bind<IFirmwareDriverFactory>().To<FirmwareDriverFactory>();
            // As a singleton, all consumers share one message window and its hooks.
            Bind<IHwnd>().To<WindowWrapper>().InSingletonScope();
            Bind<IHidInteraction>().To<HidInteraction>();
            Bind<IHidInteractionFactory>().To<HidInteractionFactory>();
            Bind<IUPnPInteractionFactory>().To<UPnPInteractionFactory>();
            Bind<IUPnPDeviceFinder>().ToProvider<UPnPFinderFactory>();
            Bind<INativeMethods>().To<NativeMethods>().InSingletonScope();
        }
    }
}
