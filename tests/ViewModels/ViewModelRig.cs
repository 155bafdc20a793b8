using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BluetoothUtility.Core;
using BluetoothUtility.Core.DeviceSettings;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Models;
using BluetoothUtility.Core.Source;
using BluetoothUtility.ResourceLibrary;
using BluetoothUtility.ResourceLibrary.Resources;
using BluetoothUtility.Tests.SpeakerInformation;
using DdsBase.Portable;
using DeviceLibrary.Core;
using GalaSoft.MvvmLight.Messaging;
using SpeakerInformationManager.Core.Interfaces;
using Xunit;

namespace BluetoothUtility.Tests.ViewModels
{
    /// <summary>
    /// The Messenger, the DDS provider and the speaker-information manager are process-wide: these
    /// tests run alone.
    /// </summary>
    [CollectionDefinition(ViewModelRig.Collection, DisableParallelization = true)]
    public class ViewModelCollection
    {
    }

    /// <summary>
    /// The view models joined as the program joins them: the real DeviceManager fed by a fake
    /// discoverer, the real EjectHandler, the real SpeakerInfoManager against the catalogue stand-in (T7 as
    /// USB product 11, DFU 12), and the services the program binds, here recording what they are asked.
    /// </summary>
    internal sealed class ViewModelRig : ILocator, IDeviceLibraryService, IUrlButtonService, ISpeakerInfoService,
        IBrowserService, IPowerService, IManualUpdateService, IApplicationConfig, IDisposable
    {
        /// <summary>
        /// Name shared by the collection definition and the test classes, so every class that joins
        /// it runs one after another.
        /// </summary>
        public const string Collection = "ViewModels";
        /// <summary>
        /// Connect always uses this one path, so plugging in again uses the same path rather than
        /// adding a second device.
        /// </summary>
        public const string UsbPath = "usb1";

        public readonly SpeakerInfoRig Sim = new SpeakerInfoRig();
        public readonly FakeDiscoverer Discoverer = new FakeDiscoverer();
        public readonly RecordingBoxService Boxes = new RecordingBoxService();
        public readonly List<string> Browsed = new List<string>();
        public readonly IEjectHandler EjectHandler;
        public readonly PresenterViewModel Presenter;
        /// <summary>
        /// Counted with Interlocked because the unblink message may be sent from a thread other
        /// than the test's.
        /// </summary>
        private int _unblinks;

        /// <param name="extraProduct">another catalogue product file (name, xml), e.g. a Px</param>
        public ViewModelRig(string extraProduct = null, string extraXml = null)
        {
            // Swapped first so that no registration left by an earlier test receives this test's
            // messages.
            FreshMessenger();
            // WPF registers the pack: scheme the view models' box images use; here nothing does
            if (!UriParser.IsKnownScheme("pack"))
            {
                // UriParser.Register throws when a scheme is already registered, and the scheme
                // stays registered for the whole process, so only the first rig in a run registers
                // it; a port of -1 means the scheme has no default port.
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }
            // Initialised before any view model is built, since the dashboard and firmware views
            // each create a DdsProvider.
            DdsProvider.Initialize(null, "Bluetooth Utility", new Version(3, 2), new Version(10, 0));
            var products = Path.Combine(Sim.StandIn.DataFolder, "products");
            if (extraProduct != null)
            {
                // Written into the products folder before Sim.Init, so the catalogue load picks up
                // the extra product with the others.
                File.WriteAllText(Path.Combine(products, extraProduct + ".xml"), extraXml);
            }
            Sim.Init();
            // the packages' images are fetched first, so that no image download runs beside a firmware one
            SpeakerInfoRig.WaitFor(() => Sim.XmlCompletes > 0 && Sim.Manager.Packages.All(package => package.IsAvailable), "the catalogue");

            DeviceManager = ((IDeviceManagerFactory) new DeviceManagerFactory()).GetDeviceManager();
            // Attached so that Discoverer.Found, called by Connect, reaches the manager as a
            // plugged-in device.
            DeviceManager.AddDeviceInterfaceDiscoverer(Discoverer);
            EjectHandler = new EjectHandler(DeviceManager);
            SupportButtonModel = new UrlButtonModel(this);
            RegisterButtonModel = new UrlButtonModel(this);
            // The rig fills five of the presenter's six arguments in its different interface
            // roles; only the box service is separate.
            Presenter = new PresenterViewModel(this, this, this, Boxes, this);
            // Listens under the UnblinkFaceplateAnimation token only, so other object messages do
            // not change the count.
            Messenger.Default.Register<object>(this, AnimationCues.UnblinkFaceplateAnimation, state => Interlocked.Increment(ref _unblinks));
        }

        /// <summary>
        /// How often the firmware view ended an update (the last thing each of its update paths does).
        /// </summary>
        public int Unblinks => _unblinks;

        public IDeviceManager DeviceManager { get; private set; }
        public IDevice CurrentDevice { get; set; }
        public UrlButtonModel SupportButtonModel { get; private set; }
        public UrlButtonModel RegisterButtonModel { get; private set; }

        /// <summary>
        /// Each property reads the live view chain, so a cast throws InvalidCastException when the
        /// presenter shows a different view.
        /// </summary>
        public DashboardViewModel Dashboard => (DashboardViewModel) Presenter.CurrentViewModel;
        public SideBarViewModel SideBar => (SideBarViewModel) Dashboard.SideBarControl;
        public TabbedViewModel Tabs => (TabbedViewModel) Dashboard.TabControl;
        /// <summary>
        /// Relies on GetViewModel putting the firmware tab last and the settings tab first.
        /// </summary>
        public FirmwareViewModel Firmware => (FirmwareViewModel) Tabs.Tabs.Last().ViewToLoad;
        public DeviceSettingsViewModel Settings => (DeviceSettingsViewModel) Tabs.Tabs.First().ViewToLoad;

        public T Setting<T>()
        {
            // Single throws when the settings hold none or more than one view of type T.
            return Settings.SettingViews.OfType<T>().Single();
        }

        /// <summary>
        /// A T7 (or the product given) in service mode plugged in.
        /// </summary>
        public FakeSpeaker Connect(string firmware = "1.2.0", short productId = 11)
        {
            var speaker = new FakeSpeaker(UsbPath, productId, firmware);
            Discoverer.Found(UsbPath, speaker);
            return speaker;
        }

        public T GetViewModel<T>() where T : class
        {
            // Read once, so every view model built in one call, including the nested tabs and
            // settings, uses the same device.
            var device = CurrentDevice;
            object viewModel = null;
            // A type not matched by any branch leaves viewModel null, and the method returns null.
            if (typeof(T) == typeof(DashboardViewModel))
            {
                viewModel = new DashboardViewModel(this, this, device, this, new DdsProvider());
            }
            else if (typeof(T) == typeof(SideBarViewModel))
            {
                viewModel = new SideBarViewModel(device, this, EjectHandler);
            }
            else if (typeof(T) == typeof(TabbedViewModel))
            {
                // Building the tabs also builds the settings and firmware view models through
                // recursive calls.
                var tabs = new List<TabModel>
                {
                    new TabModel { ButtonContent = MainResource.DEV_001_02, ViewToLoad = GetViewModel<DeviceSettingsViewModel>(), AnimationName = "TabSwitchToDetails" },
                    new TabModel { ButtonContent = MainResource.DEV_001_03, ViewToLoad = GetViewModel<FirmwareViewModel>(), AnimationName = "TabSwitchToFirmware" }
                };
                viewModel = new TabbedViewModel(new Lists { TabCollection = tabs }, device, this);
            }
            else if (typeof(T) == typeof(DeviceSettingsViewModel))
            {
                // These four settings views are the ones Setting<T> searches.
                var settings = new List<IDeviceSettingView>
                {
                    new DisplayedNameViewModel(device, Boxes, this),
                    new MacAddressViewModel(device),
                    new PairedDevicesViewModel(device, Boxes, this, EjectHandler),
                    new SerialNumberViewModel(device)
                };
                viewModel = new DeviceSettingsViewModel(new Lists { DeviceSettingViews = settings });
            }
            else if (typeof(T) == typeof(FirmwareViewModel))
            {
                viewModel = new FirmwareViewModel(device, Boxes, this, this, this, new HttpClientWrapper(), new DdsProvider(),
                    EjectHandler, this, this);
            }
            return (T) viewModel;
        }

        public ISpeakerInfoManager SpeakerInfoManager => Sim.Manager;

        public DeviceType GetDeviceType(string macAddress, string firmwareVersion)
        {
            // The rig does not serve device types; any call throws.
            throw new NotSupportedException();
        }

        public DeviceType GetDeviceType(ISpeakerInfoPackage package)
        {
            throw new NotSupportedException();
        }

        public ISpeakerInfoPackage GetPackage(string macAddress, string firmwareVersion)
        {
            // Looks up the package through the speaker-information manager from the rig.
            return Sim.Manager.PackageForMAC(macAddress, firmwareVersion);
        }

        public ISpeakerInfoPackage GetPackage(short vendorId, short productId)
        {
            // Both ids are sent as decimal strings, so product 11 is looked up as "11".
            return Sim.Manager.PackageForVidPid($"{vendorId}", $"{productId}");
        }

        public void LaunchCommand(string launchUrl)
        {
            // URLs are recorded in order rather than opened, so tests can check Browsed.
            Browsed.Add(launchUrl);
        }

        public IntPtr WindowHandle { get; set; }
        /// <summary>
        /// Fixed values, so the power checks never report battery power or a cancelled shutdown.
        /// </summary>
        public bool OnBatteryPower => false;
        public bool CancelShutdown => false;

        /// <summary>
        /// The shutdown and power-notification members are empty, so registered callbacks are never
        /// invoked.
        /// </summary>
        public void DisableShutdown()
        {
        }

        public void EnableShutdown()
        {
        }

        public void ListenForPowerNotification(Action<bool> callback)
        {
        }

        public void StopListeningForPowerNotification()
        {
        }

        public void PerformManualUpdateCheck()
        {
        }

        /// <summary>
        /// Null means no threshold override.
        /// </summary>
        public int? FakeBatteryThreshold => null;

        /// <summary>
        /// A fresh Messenger instead of the view models' Cleanup: a thread still leaving its last Send
        /// keeps to the old instance.
        /// </summary>
        public void Dispose()
        {
            // The old Messenger and its registrations are dropped rather than unregistered one by
            // one.
            FreshMessenger();
            // Tears down the speaker-information rig after the messenger swap.
            Sim.Dispose();
        }

        /// <summary>
        /// MVVM Light posts its list cleanup to the SynchronizationContext it was made on (the UI
        /// thread in the program); made on xunit's, the cleanup runs on another thread and races the
        /// test's own registrations. Made without one, it cleans up inline.
        /// </summary>
        private static void FreshMessenger()
        {
            // The current context is kept so that the test's own context is put back after the new
            // Messenger is created without one.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            Messenger.OverrideDefault(new Messenger());
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>
        /// One class serves both list services, and each use sets only the property that its
        /// consumer reads.
        /// </summary>
        private sealed class Lists : ITabService, IDeviceSettingsService
        {
            public IEnumerable<TabModel> TabCollection { get; set; }
            public IEnumerable<IDeviceSettingView> DeviceSettingViews { get; set; }
        }
    }

    /// <summary>
    /// Records each box as "title: content [confirm button]"; a blocking box takes the next queued
    /// answer (Decline when none is queued).
    /// </summary>
    internal sealed class RecordingBoxService : IMessageBoxService
    {
        /// <summary>
        /// Concurrent queues, because boxes may be shown from worker threads while the test reads
        /// them.
        /// </summary>
        private readonly ConcurrentQueue<string> _shown = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<MessageBoxResult> Answers = new ConcurrentQueue<MessageBoxResult>();

        /// <summary>
        /// A snapshot in the order the boxes were shown; later boxes do not change an array already
        /// returned.
        /// </summary>
        public string[] Shown => _shown.ToArray();

        /// <summary>
        /// For example, Text("Update", "Done", "OK") gives "Update: Done [OK]", and a null button
        /// gives "Update: Done []".
        /// </summary>
        public static string Text(string title, string content, string confirmButton)
        {
            return title + ": " + content + " [" + confirmButton + "]";
        }

        /// <summary>
        /// The blocking overloads ignore the decline text and both actions, so no button action is
        /// ever invoked.
        /// </summary>
        public MessageBoxResult Display(string title, string content, string confirmButtonString, string declineButtonString = "")
        {
            return Blocking(title, content, confirmButtonString);
        }

        public MessageBoxResult Display(string title, string content, string confirmButtonString, Action confirmButtonAction)
        {
            return Blocking(title, content, confirmButtonString);
        }

        public MessageBoxResult Display(string title, string content, string confirmButtonString, string declineButtonString,
            Action confirmButtonAction, Action declineButtonAction)
        {
            return Blocking(title, content, confirmButtonString);
        }

        /// <summary>
        /// The non-blocking overloads only record the box; they never take a queued answer.
        /// </summary>
        public void DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString = "")
        {
            _shown.Enqueue(Text(title, content, confirmButtonString));
        }

        public void DisplayAsync(string title, string content, string confirmButtonString, Action confirmButtonAction)
        {
            _shown.Enqueue(Text(title, content, confirmButtonString));
        }

        public void DisplayAsync(string title, string content, Uri imageLocation)
        {
            // The image is ignored, and with no button the text ends in "[]".
            _shown.Enqueue(Text(title, content, null));
        }

        public void DisplayAsync(string title, string content, Uri imageLocation, string confirmButtonString, Action confirmButtonAction)
        {
            _shown.Enqueue(Text(title, content, confirmButtonString));
        }

        public void DisplayAsync(string title, string content, string confirmButtonString, string declineButtonString,
            Action confirmButtonAction, Action declineButtonAction)
        {
            _shown.Enqueue(Text(title, content, confirmButtonString));
        }

        /// <summary>
        /// There is nothing to close, since recorded boxes are never shown.
        /// </summary>
        public void CloseMessageBoxes()
        {
        }

        private MessageBoxResult Blocking(string title, string content, string confirmButton)
        {
            _shown.Enqueue(Text(title, content, confirmButton));
            MessageBoxResult answer;
            // Queued answers are taken in order, one per blocking box, and an empty queue gives
            // Decline.
            return Answers.TryDequeue(out answer) ? answer : MessageBoxResult.Decline;
        }
    }
}
