using BluetoothUtility.Core;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Source;
using BluetoothUtility.Win.Services;
using DdsBase.Portable;
using DeviceLibrary.Core;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;
using Ninject;
using Ninject.Modules;
using SpeakerInformationManager.Core;
using SpeakerInformationManager.Core.Interfaces;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// The program's composition: what each constructor is given. View models other than the
    /// presenter are concrete classes and come new on each request; the device manager and the
    /// current speaker are always those of the one device library service.
    /// </summary>
    internal class NinjectBindings : NinjectModule
    {
        public override void Load()
        {
            Bind<ILocator>().To<ViewModelLocator>().InSingletonScope();
            Bind<PresenterViewModel>().ToSelf().InSingletonScope();

            Bind<IDeviceManagerFactory>().To<DeviceManagerFactory>();
            Bind<IDeviceInterfaceDiscovererFactory>().To<DeviceInterfaceDiscovererFactory>();
            Bind<IDeviceLibraryService>().To<DeviceLibraryService>().InSingletonScope();
            Bind<IDeviceManager>().ToMethod(context => context.Kernel.Get<IDeviceLibraryService>().DeviceManager);
            Bind<IDevice>().ToMethod(context => context.Kernel.Get<IDeviceLibraryService>().CurrentDevice);

            // First resolved after SpeakerInfo.Setup has given the manager its configuration and files.
            Bind<ISpeakerInfoManager>().ToMethod(context => new SpeakerInfoManager()).InSingletonScope();
            Bind<ISpeakerInfoService>().To<SpeakerInfoService>();

            Bind<IMessageBoxProvider>().To<MessageBoxProvider>();
            Bind<IMessageBoxService>().To<MessageBoxService>();
            Bind<IBrowserService>().To<BrowserService>();
            Bind<IUrlButtonService>().To<UrlButtonService>().InSingletonScope();
            Bind<ITabService>().To<TabService>();
            Bind<IDeviceSettingsService>().To<DeviceSettingsService>();
            Bind<INetworkAvailableService>().To<NetworkAvailableService>();
            Bind<IRegistryController>().To<RegistryController>();
            Bind<IPowerService>().To<PowerService>().InSingletonScope();
            Bind<IEjectHandler>().To<EjectHandler>().InSingletonScope();
            Bind<IHttpClient>().To<HttpClientWrapper>();
            Bind<IDdsProvider>().To<DdsProvider>();
            Bind<IApplicationConfig>().ToProvider<ApplicationConfigProvider>();

            Bind<NetSparkleHandler>().ToSelf().InSingletonScope();
            Bind<IManualUpdateService>().ToMethod(context => context.Kernel.Get<NetSparkleHandler>());
            Bind<IMenuHandler>().To<MenuHandler>().InSingletonScope();
        }
    }
}
