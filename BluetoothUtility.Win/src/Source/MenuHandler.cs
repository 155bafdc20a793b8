using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary;
using BluetoothUtility.ResourceLibrary.Resources;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using GalaSoft.MvvmLight.Messaging;
using Logger.Core;
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SpeakerInformationManager.Core.Interfaces;
using System.Threading.Tasks;
using System.Windows.Interop;
using BluetoothUtility.Core.Source;
using DeviceLibrary.Core.DeviceInterfaces;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Adds update, autorun and eject items to the window's system menu and keeps their enabled
    /// state in step with network, app state and device.
    /// </summary>
    internal class MenuHandler : IMenuHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int ManualUpdateSysMenuId = 1000;
        private const int AutoLaunchSysMenuId = 1001;
        private const int EjectSysMenuId = 1002;

        /// <summary>
        /// Positions are absolute indexes into the system menu, so the separator and items must be
        /// inserted in rising order; eject at 8 relies on 5 to 7 being present.
        /// </summary>
        private const int SeparatorMenuPosition = 5;
        private const int ManualUpdateMenuPosition = 6;
        private const int AutoLaunchMenuPosition = 7;
        private const int EjectMenuPosition = 8;

        private IntPtr _windowHandle;

        private IntPtr _systemMenuHandle;

        private readonly IManualUpdateService _updateService;
        private readonly INetworkAvailableService _networkService;
        private readonly IRegistryController _registryController;
        private readonly ISpeakerInfoService _speakerInfoService;
        private readonly IEjectHandler _ejectHandler;

        private IDevice _device;

        private bool _ejectMenuItemExists;
        private string _ejectItemString;

        private bool _enableMenuOptions;

        private bool _currentNetworkState;

        private Action _startAutoLaunchAction;
        private Action _killAutoLaunchAction;

        public MenuHandler(IManualUpdateService updateService, INetworkAvailableService networkService, IRegistryController registryController, ISpeakerInfoService speakerInfoService, IEjectHandler ejectHandler, IDeviceManager deviceManager)
        {
            _updateService = updateService;
            _networkService = networkService;
            _registryController = registryController;
            _speakerInfoService = speakerInfoService;
            _ejectHandler = ejectHandler;

            deviceManager.DidDiscoverDevice += DeviceManagerOnDidDiscoverDevice;
            deviceManager.DidLoseDevice += DeviceManagerOnDidLoseDevice;

            // Replaces the tracked device only when one is already held, so an update never starts
            // tracking a new device.
            deviceManager.DidUpdateDevice += (sender, args) =>
            {
                if (_device != null)
                {
                    _device = args.UpdatedDevice;
                }
            };

            Messenger.Default.Register<bool>(this, MessengerTokens.ChangeMenuState, ReceivedMenuStateMessage);
        }

        IntPtr IMenuHandler.WindowHandle
        {
            set
            {
                _windowHandle = value;

                // The menu handle is taken when the window handle is set, so that setter must run
                // before any menu call.
                _systemMenuHandle = NativeMethods.GetSystemMenu(_windowHandle, false);
            }
        }

        void IMenuHandler.SetupMenuOptions()
        {
            if (_windowHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Must set WindowHandle");
            }

            // Add a separator
            NativeMethods.InsertMenu(_systemMenuHandle, SeparatorMenuPosition, NativeMethods.MfByPosition | NativeMethods.MfSeparator, 0, string.Empty);

            _currentNetworkState = _networkService.IsNetworkAvailable;

            var networkFlag = _currentNetworkState ? NativeMethods.MfEnabled : NativeMethods.MfGrayed;

            // Add the Manual Update menu item
            NativeMethods.InsertMenu(_systemMenuHandle, ManualUpdateMenuPosition, NativeMethods.MfByPosition | NativeMethods.MfString | networkFlag, ManualUpdateSysMenuId, MainResource.MAC_01);

            var autoRunFlag = _registryController.AutoRunEnabled ? NativeMethods.MfChecked : NativeMethods.MfUnchecked;

            // Add the Auto launch menu item
            NativeMethods.InsertMenu(_systemMenuHandle, AutoLaunchMenuPosition, NativeMethods.MfByPosition | NativeMethods.MfString | autoRunFlag, AutoLaunchSysMenuId, MainResource.MAC_03);

            var hwndSource = HwndSource.FromHwnd(_windowHandle);

            hwndSource?.AddHook(WndProc);

            _ejectMenuItemExists = false;

            _enableMenuOptions = true;

            _networkService.SetNetworkChangeCallback(NetworkStateChanged);
        }

        private void SetMenuItemState(bool state)
        {
            _enableMenuOptions = state;

            SetCheckForUpdateState();
        }

        private void NetworkStateChanged(bool state)
        {
            _currentNetworkState = state;

            SetCheckForUpdateState();
        }

        private void SetCheckForUpdateState()
        {
            var systemMenu = NativeMethods.GetSystemMenu(_windowHandle, false);

            // Manual update is enabled only when both menu options are on and the network is up;
            // either alone greys it.
            var enabledOrDisabled = _enableMenuOptions && _currentNetworkState ? NativeMethods.MfEnabled : NativeMethods.MfGrayed;

            NativeMethods.ModifyMenu(systemMenu, ManualUpdateMenuPosition, NativeMethods.MfByPosition | NativeMethods.MfString | enabledOrDisabled, ManualUpdateSysMenuId, MainResource.MAC_01);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returns zero with handled left false, so other messages and other system commands
            // pass on to default handling.
            if (msg != NativeMethods.WmSysCommand)
            {
                return IntPtr.Zero;
            }

            switch (wParam.ToInt32())
            {
                // Manual update
                case ManualUpdateSysMenuId:
                    ManualUpdateCommand();
                    handled = true;
                    break;

                // Run on start up
                case AutoLaunchSysMenuId:
                    AutoLaunchCommand();
                    handled = true;
                    break;
                case EjectSysMenuId:
                    EjectCommand();
                    handled = true;
                    break;
            }

            return IntPtr.Zero;
        }

        private void DeviceManagerOnDidDiscoverDevice(object sender, DeviceFoundEventArgs e)
        {
            // Only the first suitable device is taken; later ones are ignored until it is lost.
            if (_ejectMenuItemExists || !_enableMenuOptions)
            {
                return;
            }

            if (_device != null)
            {
                return;
            }

            var productInfoInterface = e.NewDevice.BestInterfaceForProtocol<IInfoDeviceInterface>();

            if (productInfoInterface == null)
            {
                return;
            }

            var package = e.NewDevice.GetPackage(_speakerInfoService);

            if (package == null)
            {
                return;
            }

            _device = e.NewDevice;

            // Greys manual update while a device is connected, even if that device has no eject
            // interface.
            SetMenuItemState(false);

            // Add eject option
            var eject = e.NewDevice.BestInterfaceForProtocol<IEjectDeviceInterface>();

            if (eject == null)
            {
                return;
            }

            _ejectMenuItemExists = true;

            // The eject label shows the ProductCode metadata taken from the device package.
            _ejectItemString = string.Format(MainResource.MAC_04, package.MetadataForKey("ProductCode"));

            NativeMethods.InsertMenu(_systemMenuHandle, EjectMenuPosition,
                NativeMethods.MfByPosition | NativeMethods.MfString | NativeMethods.MfEnabled, EjectSysMenuId, _ejectItemString);
        }

        private void DeviceManagerOnDidLoseDevice(object sender, DeviceLostEventArgs e)
        {
            // Only losing the tracked device resets the menu; other lost devices are ignored.
            if (_device == null || !_device.Equals(e.LostDevice))
            {
                return;
            }

            _device = null;

            SetMenuItemState(true);

            if (_ejectMenuItemExists)
            {
                _ejectMenuItemExists = false;

                _ejectItemString = string.Empty;

                // Removes by position, so it assumes nothing else was inserted above index 8.
                NativeMethods.RemoveMenu(_systemMenuHandle, EjectMenuPosition, NativeMethods.MfByPosition);
            }
        }

        private void ReceivedMenuStateMessage(bool state)
        {
            // The app-state value is fed in as the network state, so it greys or enables manual
            // update just as a network change would.
            NetworkStateChanged(state);

            if (_ejectMenuItemExists && state)
            {
                NativeMethods.ModifyMenu(_systemMenuHandle, EjectMenuPosition, NativeMethods.MfByPosition | NativeMethods.MfString | NativeMethods.MfEnabled,
                    EjectSysMenuId, _ejectItemString);
            }

            else if (_ejectMenuItemExists && !state)
            {
                NativeMethods.ModifyMenu(_systemMenuHandle, EjectMenuPosition, NativeMethods.MfByPosition | NativeMethods.MfString | NativeMethods.MfGrayed,
                    EjectSysMenuId, _ejectItemString);
            }
        }

        private void ManualUpdateCommand()
        {
            Log.Debug("Manual update check clicked");

            // Checked again here because the menu item can still be activated while flagged off.
            if (_enableMenuOptions)
            {
                // Runs the check on a worker thread so the window's message loop is not blocked.
                Task.Run(() => _updateService.PerformManualUpdateCheck());
            }
            else
            {
                Log.Debug("Menu item is disabled");
            }
        }

        internal void AutoLaunchCommand()
        {
            Log.DebugFormat("Auto launch clicked setting to - [{0}]", !_registryController.AutoRunEnabled);

            // The menu check mark is set from the value read back after the write, not from the
            // requested value.
            _registryController.SetAutoRunTo(!(_registryController.AutoRunEnabled));

            var autorun = _registryController.AutoRunEnabled;

            var autorunFlag = autorun ? NativeMethods.MfChecked : NativeMethods.MfUnchecked;

            NativeMethods.ModifyMenu(_systemMenuHandle, AutoLaunchMenuPosition, NativeMethods.MfByPosition | NativeMethods.MfString | autorunFlag, AutoLaunchSysMenuId, MainResource.MAC_03);

            if (autorun)
            {
                _startAutoLaunchAction.Invoke();
            }

            else
            {
                _killAutoLaunchAction.Invoke();
            }
        }

        private void EjectCommand()
        {
            Log.Debug("Eject clicked");

            _ejectHandler.Eject();
        }

        internal void SetAutoLaunchActions(Action startAction, Action killAction)
        {
            _startAutoLaunchAction = startAction;
            _killAutoLaunchAction = killAction;
        }
    }
}
