using System;
using System.Diagnostics;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Source;
using BluetoothUtility.ResourceLibrary;
using BluetoothUtility.ResourceLibrary.Resources;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Logger.Core;

namespace BluetoothUtility.Core.DeviceSettings
{
	/// <summary>
	/// The ViewModel for the Paired Devices Page
	/// </summary>
	public class PairedDevicesViewModel : ViewModelBase, IDeviceSettingView, IPresentation
	{
		/// <summary>
		/// Shows the paired-device count and runs the clear, locking tab switching and eject until
		/// the device reports back.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger<PairedDevicesViewModel>();

		private readonly IDevice _device;
		private readonly IMessageBoxService _boxService;
		private readonly IEjectHandler _ejectHandler;

		private bool _clearButtonEnabled;
		private string _pairedDeviceAmount;
		private bool _displayView;
		private bool _canSwitchTab;
		private readonly string _deviceType;
		private Action<bool> _tabInteractionCallback;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="device"></param>
		/// <param name="boxService"></param>
		/// <param name="simService"></param>
		/// <param name="ejectHandler"></param>
        public PairedDevicesViewModel(IDevice device, IMessageBoxService boxService, ISpeakerInfoService simService,
			IEjectHandler ejectHandler)
        {
			Log.Debug("Instantiating");
            _device = device;
            _boxService = boxService;
			_ejectHandler = ejectHandler;

            ((IPresentation) this).UpdateView();

            var package = _device.GetPackage(simService);
            if (package != null)
                _deviceType = package.SpeakerType;

		    _canSwitchTab = true;
            ClearButtonCommand = new RelayCommand(ClearCommand);
            ClearButtonEnabled = true;
            // Completion of a clear is detected from the next UpdateDevice message, not from the
            // clear call itself.
            Messenger.Default.Register<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceUpdatedAfterClear);            
        }

        /// <summary>
        /// The command for the clear button
        /// </summary>
        public RelayCommand ClearButtonCommand { get; set; }

        /// <summary>
        /// The displayed device amount previously paired
        /// </summary>
        public string PairedDeviceAmount
        {
            get { return _pairedDeviceAmount; }
            private set
            {
                _pairedDeviceAmount = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True while no clear of the paired device list is in progress
        /// </summary>
        public bool ClearButtonEnabled
        {
            get { return _clearButtonEnabled; }
            private set
            {
                _clearButtonEnabled = value;
                RaisePropertyChanged();
            }
        }

        public bool DisplayView
        {
		    get { return _displayView; }
            set
            {
                // If there's no change in value then state isn't changing, just return.
                if (_displayView == value)
                    return;

                _displayView = value;
                RaisePropertyChanged();
            }
        }

		Action<bool> IDeviceSettingView.DisableTabAction
		{
			set { _tabInteractionCallback = value; }
		}

        /// <summary>
        /// Clear previously paired device list
        /// </summary>
        private void ClearCommand()
        {
			Log.Debug("ClearCommand called");
            var pairedList = _device.BestInterfaceForProtocol<IPairedDeviceInterface>();
            if (pairedList != null)
            {
				// Stops the user from clearing and ejecting at the same time
				_canSwitchTab = false;
                ClearButtonEnabled = false;
				// The callback is only set through DisableTabAction, so it must be assigned before
				// the clear button can be used.
				_tabInteractionCallback(false);
				_ejectHandler.EjectAllowed = false;

				// Others are told before the clear call starts so they can react while the device
				// drops away.
				Messenger.Default.Send<object>(null, MessengerTokens.ClearPairedList);
                pairedList.ClearPairedDeviceList();
            }

        }

		/// <summary>
		/// Called when the device if found again after clear amd eject. Only notificaition
		/// </summary>
		private void DeviceUpdatedAfterClear(IDevice newDevice)
		{
			// Do not display notification of "clear paired device" as the device is working normally
			if (ClearButtonEnabled)
				return;

			var pairedList = newDevice.BestInterfaceForProtocol<IPairedDeviceInterface>();
			if (pairedList != null)
			{
				_boxService.Display(MainResource.MSG_02_T, string.Format(MainResource.MSG_02_B, _deviceType), MainResource.BTN_03);

				// The count comes from the new device instance, because the old one is replaced
				// after the clear.
				PairedDeviceAmount = string.Format(MainResource.DEV_001_07, pairedList.PairedDeviceListCount());

				_canSwitchTab = true;
				ClearButtonEnabled = true;
				_tabInteractionCallback(true);
				_ejectHandler.EjectAllowed = true;
			}
		}

		bool IDeviceSettingView.CanSwitchTab()
		{
			return _canSwitchTab;
		}

		void IPresentation.UpdateView()
		{
			var pairedList = _device.BestInterfaceForProtocol<IPairedDeviceInterface>();
			if (pairedList != null)
			{
				PairedDeviceAmount = string.Format(MainResource.DEV_001_07, pairedList.PairedDeviceListCount());
			}

			// The page is hidden when the device has no paired-list interface, and the old count
			// is then kept.
			DisplayView = pairedList != null;
		}

		/// <summary>
		/// Without unregistering, the messenger would keep calling back into a disposed view model.
		/// </summary>
		public override void Cleanup()
		{
			Log.Debug("Cleanup called");
			Messenger.Default.Unregister<IDevice>(this, MessengerTokens.DeviceUpdated, DeviceUpdatedAfterClear);
			base.Cleanup();
		}
	}
}
