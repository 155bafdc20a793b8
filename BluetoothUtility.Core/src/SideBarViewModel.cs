/*
 * Shows the side-bar state for one device: speaker type, background image, eject text, battery
 * icon and charge, and whether eject is offered. The constructor reads the device's package once
 * and subscribes to the info interface's PropertyChanged, so battery level changes flow into
 * BatteryCharge and on to the bound view. UpdateView fetches the info interface again, moves the
 * subscription to it and rechecks eject support. Cleanup detaches the handler.
 */
using System.ComponentModel;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Source;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Logger.Core;
using SpeakerInformationManager.Core.Interfaces;

namespace BluetoothUtility.Core
{
	/// <summary>
	///     Main view of the side-bar view model, responsible for the speaker type, speaker battery, and
	///     update generation for the side-bar view.
	/// </summary>
	public class SideBarViewModel : ViewModelBase, IPageView, IPresentation
	{
		private static readonly ILog Log = LogManager.GetLogger<SideBarViewModel> ();
		private readonly IEjectHandler _ejectHandler;

		/// <summary>
		/// Not readonly because UpdateView replaces it; it is the interface the battery handler is
		/// currently attached to.
		/// </summary>
		private IInfoDeviceInterface _infoInterface;
		private readonly IDevice _device;
		private string _batteryIcon;
		private string _batteryCharge;
		private bool _displayBattery;
		private bool _supportsEject;
		private RelayCommand _ejectCommand;

		public SideBarViewModel(IDevice device, ISpeakerInfoService simService, IEjectHandler ejectHandler)
		{
			Log.Debug("Instantiating");

			_ejectHandler = ejectHandler;
			// The charge starts as "0%" with the battery hidden until a nonzero level is set.
			_batteryCharge = "0%";
			_displayBattery = false;
			_infoInterface = device.BestInterfaceForProtocol<IInfoDeviceInterface>();
			_device = device;
			var package = device.GetPackage(simService);
			if (_infoInterface != null)
			{
				_infoInterface.PropertyChanged += InfoInterfaceOnPropertyChanged;
				BatteryCharge = _infoInterface.BatteryLevel;
			}

			// Display if the unit is charging or not based on if there's charging metadata
			if (package != null)
			{
				DeviceType = package.SpeakerType;
				BackgroundImage = package.GetSpeakerImage ("sidebar-");
				EjectString = string.Format (BluetoothUtility.ResourceLibrary.Resources.MainResource.MAC_04, DeviceType);
				// The charge icon is chosen only when the package metadata for "usb_charging" is
				// exactly "1". Without a package, DeviceType, the image, the eject text and the
				// icon all stay null.
				BatteryIcon = package.MetadataForKey("usb_charging") == "1" ? "assets/icon-charge.png" : "assets/icon-battery.png";
			}

			CheckDisplayEject();
		}

		/// <summary>
		///     Gets type of speaker
		/// </summary>
		public string DeviceType { get; set; }

		public string EjectString { get; set; }
		public object BackgroundImage { get; set; }

		public string BatteryIcon
		{
			get { return _batteryIcon; }
			set
			{
				if (_batteryIcon == value)
				{
					return;
				}
				_batteryIcon = value;
				RaisePropertyChanged("BatteryIcon");
			}
		}

		/// <summary>
		///     Gets and sets the battery charge of the speaker
		/// </summary>
		public string BatteryCharge
		{
			get { return _batteryCharge; }
			set
			{
				// The stored value carries the percent sign, so the incoming value is formatted
				// before comparing. For example, "45" becomes "45%", matches a stored "45%", and
				// no change event is raised.
				if (_batteryCharge == $"{value}%")
				{
					return;
				}
				_batteryCharge = $"{value}%";
				// The battery is hidden only when the raw value is exactly "0"; any other value
				// shows it.
				DisplayBattery = value != "0";
				RaisePropertyChanged ("BatteryCharge");
			}
		}

		/// <summary>
		///     General Gets and sets for the battery visibility
		/// </summary>
		public bool DisplayBattery
		{
			get { return _displayBattery; }
			set
			{
				if (_displayBattery == value)
				{
					return;
				}
				_displayBattery = value;
				RaisePropertyChanged ("DisplayBattery");
			}
		}

		public bool SupportsEject
		{
			get { return _supportsEject; }
			set
			{
				if (_supportsEject == value)
				{
					return;
				}
				_supportsEject = value;
				RaisePropertyChanged("SupportsEject");
			}
		}

		public RelayCommand EjectCommand
		{
			get { return _ejectCommand; }
			private set
			{
				if (_ejectCommand == value)
				{
					return;
				}
				_ejectCommand = value;
				RaisePropertyChanged("EjectCommand");
			}
		}

		private void CheckDisplayEject()
		{
			if (_device.BestInterfaceForProtocol<IEjectDeviceInterface>() != null)
			{
				SupportsEject = true;
				// Each call where eject is supported creates a new command, so the setter always
				// raises EjectCommand changed. When eject is not supported, the previous command
				// is kept.
				EjectCommand = new RelayCommand(Eject);
			}
			else
			{
				SupportsEject = false;
			}
		}

		private void Eject()
		{
			Log.Info("Eject clicked");
			_ejectHandler.Eject();
		}

		private void InfoInterfaceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only BatteryLevel changes are forwarded; other info properties are ignored.
			if (e.PropertyName == "BatteryLevel")
			{
				BatteryCharge = _infoInterface.BatteryLevel;
			}
		}

		/// <summary>
		///     Updates all of the views
		/// </summary>
		void IPresentation.UpdateView()
		{
			Log.Info("Removing old PropertyChanged event handler");
			// The handler is detached before the field is replaced. Otherwise the old interface
			// would keep calling it, and a repeat on the same instance would subscribe twice.
			if (_infoInterface != null)
			{
				_infoInterface.PropertyChanged -= InfoInterfaceOnPropertyChanged;
			}

			if (_device != null)
			{
				_infoInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
				if (_infoInterface != null)
				{
					Log.Info("Added new PropertyChanged event handler");
					BatteryCharge = _infoInterface.BatteryLevel;
					_infoInterface.PropertyChanged += InfoInterfaceOnPropertyChanged;
				}

				CheckDisplayEject();
			}
		}

		/// <summary>
		///     Cleans up MVVM Messenger objects and sets up Garbage Collection
		/// </summary>
		public override void Cleanup()
		{
			Log.Debug("Cleanup called");
			// Detaching stops the device's info interface from calling into this view model after
			// cleanup.
			if (_infoInterface != null)
			{
				_infoInterface.PropertyChanged -= InfoInterfaceOnPropertyChanged;
			}
			base.Cleanup();
		}
	}
}
