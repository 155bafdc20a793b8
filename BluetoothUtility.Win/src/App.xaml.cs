using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BluetoothUtility.Core;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary.Resources;
using BluetoothUtility.Win.Services;
using BluetoothUtility.Win.Source;
using BluetoothUtility.Win.View;
using SelnoTro.Mutex;
using DdsBase.Portable;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;
using GalaSoft.MvvmLight.Threading;
using HockeyApp;
using Logger.Core;
using Ninject;
using SpeakerInformationManager.Core.Interfaces;
using SpeakerInformationManager.Core.Models;
using SpeakerInformationManager.Win;
using MessageBoxResult = BluetoothUtility.Core.Interfaces.MessageBoxResult;

namespace BluetoothUtility.Win
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const int SwRestore = 9;

        private const string HockeyAppId = "HOCKEYAPP_APP_ID";

        private NetSparkleHandler _sparkleHandler;

        private static ILog Log;

        private static IKernel _binder;

        private bool _disposed;

        private static EventWaitHandle _installerStartupEvent;

        [DllImport("USER32.DLL", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("USER32.DLL", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Runs before base.OnStartup and before logging is configured, so a second copy exits
        /// without creating windows or touching the log; Log is still null here, which is why the
        /// mutex path uses a null-conditional call.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            CheckForRunningProcess();

            base.OnStartup(e);

            LogManager.Provider = new Logger.log4net.LogProvider();

            Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            if (Log.IsDebugEnabled)
            {
                Log.Debug(Log.GetSystemDetails());
                Log.Debug(Log.GetHardwareDetails());
                Log.Debug(Log.GetApplicationDetails());
                Log.Debug(Log.GetRunningApplications());
                Log.Debug(Log.GetSystemProcesses());
            }

            if (ConfigurationManager.AppSettings["LanguageTest"] != null)
            {
                var testLanguage = ConfigurationManager.AppSettings["LanguageTest"];

                Log.DebugFormat("Running with test language of - [{0}]", testLanguage);

                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(testLanguage);
                MainResource.Culture = CultureInfo.GetCultureInfo(testLanguage);
            }

            var hockeyAppDebugId = ConfigurationManager.AppSettings["HockeyAppDebug"];

            HockeyClient.Current.Configure(string.IsNullOrEmpty(hockeyAppDebugId) ? HockeyAppId : hockeyAppDebugId);

            // Sends crash reports left from earlier runs before the domain handler is attached;
            // the rest of startup resumes after this await on the UI thread.
            await HockeyClient.Current.SendCrashesAsync(false);

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            DispatcherHelper.Initialize();

            // The version passed here comes from the assembly that holds NativeMethods, not from
            // the entry assembly that BuildSpeakerInfoManager reads.
            DdsProvider.Initialize(
                ConfigurationManager.AppSettings.ToDictionary(),
                MainResource.APP_01,
                Version.Parse(FileVersionInfo.GetVersionInfo(typeof(NativeMethods).GetTypeInfo().Assembly.Location).FileVersion),
                Environment.OSVersion.Version);

            // Every later _binder.Get call depends on this kernel, so nothing resolved from it can
            // move above this line.
            _binder = new StandardKernel(new NinjectBindings());

            _sparkleHandler = _binder.Get<NetSparkleHandler>();

            BuildSpeakerInfoManager();

            var presenter = _binder.Get<Presenter>();

            // The handler needs the native window handle, which exists only once the source is
            // initialized, so it must be attached before Show.
            presenter.SourceInitialized += ApplicationWindowOnSourceInitialized;

            presenter.Show();

            presenter.DataContext = _binder.Get<ILocator>().GetViewModel<PresenterViewModel>();

            // Show has run by now, so MainWindow is expected to be the presenter.
            Current.MainWindow.Closing += OnClosing;

            // The autorun prompt and the update check come after the window is shown so the
            // message box has an owner window.
            PerformAutorunCheck();

            _sparkleHandler.CheckForAutoUpdate();
        }

        private void ApplicationWindowOnSourceInitialized(object sender, EventArgs e)
        {
            var presenter = sender as Presenter;

            if (presenter == null)
            {
                return;
            }

            // Detaches itself so the menu items and discoverer are added once even if the event
            // fires again.
            presenter.SourceInitialized -= ApplicationWindowOnSourceInitialized;

            var powerService = _binder.Get<IPowerService>();

            var windowHandle = new WindowInteropHelper(presenter).Handle;

            powerService.WindowHandle = windowHandle;

            var deviceLibraryService = _binder.Get<IDeviceLibraryService>();

            var hidDiscoverer = _binder.Get<IDeviceInterfaceDiscovererFactory>().Get<HidDeviceInterfaceDiscoverer>();

            // The cast assumes the bound IDeviceLibraryService is the concrete
            // DeviceLibraryService; any other binding throws here.
            deviceLibraryService.DeviceManager.AddDeviceInterfaceDiscoverer(hidDiscoverer);

            ((DeviceLibraryService)deviceLibraryService).HidDiscoverer = hidDiscoverer as HidDeviceInterfaceDiscoverer;

            var menuHandler = _binder.Get<IMenuHandler>();

            menuHandler.WindowHandle = windowHandle;

            // Needs WindowHandle set first; SetupMenuOptions throws InvalidOperationException when
            // the handle is zero.
            menuHandler.SetupMenuOptions();
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.FatalFormat("Domain Unhandled exception occurred {0}", e.ExceptionObject);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // A UI exception can arrive before OnStartup has created the logger.
            if (Log != null)
            {
                Log.FatalFormat("App Unhandled exception occurred {0}", e.Exception);
            }

            // Marks the exception handled so WPF does not end the process abruptly, then shuts
            // down in order so OnExit still ejects the device.
            e.Handled = true;

            Shutdown();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            Log.Debug("MainWindow.Closing invoked");

            if (_binder.Get<IPowerService>().CancelShutdown)
            {
                Log.Debug("MainWindow.Closing cancelled");

                // While the power service asks to block shutdown, the window stays open and only a
                // message is shown; the handler stays attached for the next attempt.
                e.Cancel = true;

                _binder.Get<IMessageBoxService>().Display(MainResource.MSG_10_T, MainResource.MSG_12_B, MainResource.BTN_06, string.Empty);

                return;
            }

            Current.MainWindow.Closing -= OnClosing;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_binder != null)
            {
                // TryGet returns null rather than throwing when no device can be resolved, so exit
                // goes on without a connected device.
                var device = _binder.TryGet<IDevice>();

                if (device != null)
                {
                    var eject = device.BestInterfaceForProtocol<IEjectDeviceInterface>();

                    if (eject != null)
                    {
                        eject.Eject(true);
                    }
                }
            }

            // Guards the cleanup so it runs once even if OnExit is entered again.
            if (!_disposed)
            {
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;

                ViewModelLocator.Cleanup();

                _disposed = true;
            }

            base.OnExit(e);
        }

        private void BuildSpeakerInfoManager()
        {
            var versionInformation = new VersionInformationModel();

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            versionInformation.AppName = MainResource.APP_01;
            // Only the major and minor file version parts are passed on, e.g. 3.2.x.y gives
            // AppVersion "3" and Revision "2".
            versionInformation.AppVersion = fileVersionInfo.FileMajorPart.ToString(CultureInfo.InvariantCulture);
            versionInformation.Revision = fileVersionInfo.FileMinorPart.ToString(CultureInfo.InvariantCulture);
            versionInformation.OsVersion = Environment.OSVersion.Version;

            SpeakerInfo.Setup(versionInformation, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.GetTempPath(), ConfigurationManager.AppSettings, true);

            _binder.Get<ISpeakerInfoManager>().InstanceInit(true, "Bluetooth Utility", "category_string_id=bt_firmware&model=t7,p5,p7,px,px5,px7,pi3,pi4", manager =>
            {
                // Must stay in step with the model list in the query string above; each model gets
                // its own zip, e.g. T7 gives T7.zip in the cache folder.
                var models = new[] { "T7", "P5", "P7", "PX", "PX5", "PX7", "PI3", "PI4" };

                var cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtemex & Norbetix", "Bluetooth Utility");

                foreach (var model in models)
                {
                    manager.CacheImages(model, Path.Combine(cacheFolder, model + ".zip"));
                }

                manager.CacheFirmwareXml(Path.Combine(cacheFolder, "firmware.xml"));
            });
        }

        private void PerformAutorunCheck()
        {
            var registry = _binder.Get<IRegistryController>();

            var menuHandler = _binder.Get<IMenuHandler>();

            ((MenuHandler)menuHandler).SetAutoLaunchActions(
                () => StartupLauncherTask(registry.GetLauncherLocation()),
                () => KillLauncherTask(registry.GetLauncherLocation()));

            // The prompt appears only while the registry says autorun has not been checked; the
            // checked flag is written whatever the answer.
            if (!registry.HasCheckedAutoRun())
            {
                var result = _binder.Get<IMessageBoxService>().Display(MainResource.MSG_16_T, MainResource.MSG_16_B, MainResource.BTN_08, MainResource.BTN_07);

                // AutoLaunchCommand toggles autorun, so it is called only while autorun is off.
                if (result == MessageBoxResult.Confirm && !registry.AutoRunEnabled)
                {
                    ((MenuHandler)menuHandler).AutoLaunchCommand();
                }

                registry.SetCheckedAutoRun(1);
            }
        }

        private void StartupLauncherTask(string launcherLocation)
        {
            // A null or empty location means no launcher to start or stop.
            if (string.IsNullOrEmpty(launcherLocation))
            {
                return;
            }

            Log.DebugFormat("Attempting to start process - [{0}]", launcherLocation);

            Process.Start(launcherLocation);
        }

        private void KillLauncherTask(string launcherLocation)
        {
            if (string.IsNullOrEmpty(launcherLocation))
            {
                return;
            }

            // Matches by process name, not by path, so every launcher process with this name is
            // ended.
            foreach (var process in Process.GetProcessesByName("Ixtemex & Norbetix Bluetooth Utility Launcher"))
            {
                Log.DebugFormat("Attempting to kill process - [{0}]", process.ProcessName);

                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Error occurred trying to close the process - {0}", ex);
                }
            }
        }

        public static void CheckForRunningProcess()
        {
            var mutexHandler = new MutexHandlerFactory().GetMutexHandler();

            var mutexUnavailable = false;

            try
            {
                // Exits if any of the three mutexes is held, so the app never runs alongside
                // itself, its installer or its updater.
                if (!mutexHandler.OpenGlobalMutex(MutexHandle.BluetoothUtility)
                    || !mutexHandler.OpenGlobalMutex(MutexHandle.BluetoothUtilityInstaller)
                    || !mutexHandler.OpenGlobalMutex(MutexHandle.BluetoothUtilityUpdater))
                {
                    BringApplicationToFront();

                    mutexUnavailable = true;
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            finally
            {
                if (mutexUnavailable)
                {
                    Log?.Fatal("One or more Mutex unavailable, closing application");

                    Environment.Exit(0);
                }
            }

            bool createdNew;

            // A second guard: a named event already created by another process also ends this one.
            _installerStartupEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "bwbtutilinstaller#startup", out createdNew);

            if (!createdNew)
            {
                Environment.Exit(0);
            }
        }

        private static void BringApplicationToFront()
        {
            // Finds the running copy by its window title, so it only works while that title equals
            // APP_01.
            var windowHandle = FindWindow(null, MainResource.APP_01);

            if (windowHandle != IntPtr.Zero)
            {
                ShowWindow(windowHandle, SwRestore);

                SetForegroundWindow(windowHandle);
            }
        }
    }
}
