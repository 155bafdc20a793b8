using System;
using System.Threading;
using System.Threading.Tasks;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Models;
using BluetoothUtility.Core.Source;
using BluetoothUtility.ResourceLibrary;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Logger.Core;
using SpeakerInformationManager.Core.Interfaces;
using Prop = BluetoothUtility.ResourceLibrary.Resources.MainResource;

namespace BluetoothUtility.Core
{
	/// <summary>
	///     Presenter View Model; used to handle events from the Device Library and update the views accordingly.
	/// </summary>
	public class PresenterViewModel : ViewModelBase, IWindowView, IPresentation
	{
		private static readonly ILog Log = LogManager.GetLogger<PresenterViewModel>();

		/// <summary>
		/// The number of milliseconds to delay before checking the cypress/capsense chips for DFU
		/// </summary>
		private const int CypressVersionCheckDelay = 1000;

		private readonly ILocator _locator;
		private readonly IDeviceLibraryService _deviceLibrary;
		private readonly IMessageBoxService _boxService;
		private readonly ISpeakerInfoService _simService;
		private IPageView _currentViewModel;
		private bool _ejecting;
		private bool _kickedDeviceFromDfu;
		private bool _dontRefreshViews;
		private CancellationTokenSource _tokenSource;

		public PresenterViewModel(ILocator locator, IDeviceLibraryService deviceLibrary, IUrlButtonService urlButtonService, IMessageBoxService boxService, ISpeakerInfoService simService)
		{
			Log.Debug("Instantiating");

			_locator = locator;
			_deviceLibrary = deviceLibrary;
			_boxService = boxService;
			_simService = simService;

			_deviceLibrary.DeviceManager.DidDiscoverDevice += DeviceManagerOnDidDiscoverDevice;
			_deviceLibrary.DeviceManager.DidLoseDevice += DeviceManagerOnDidLoseDevice;
			_deviceLibrary.DeviceManager.DidUpdateDevice += DeviceManagerOnDidUpdateDevice;
			_deviceLibrary.DeviceManager.StartDiscovery();
			_deviceLibrary.DeviceManager.ForceRescan();

			// Registers Button Model
			SupportButtonModel = urlButtonService.SupportButtonModel;
			SupportButtonModel.Visible = true;

            RegisterButtonModel = urlButtonService.RegisterButtonModel;

			SetUrl();

			Messenger.Default.Register<object>(this, MessengerTokens.ManualModeSwitchRequest, state =>
			{
				RequestManualDeviceModeChange(state, null);
			});

			Messenger.Default.Register<object>(this, MessengerTokens.EjectDevice, state =>
			{
				_ejecting = true;
			});

			Messenger.Default.Register<object>(this, MessengerTokens.ForceLostDevice, state =>
			{
				// Simulates losing the current device so the dashboard is torn down. The next
				// discovery or update then re-evaluates the device's modes.
				DeviceManagerOnDidLoseDevice(null, new DeviceLostEventArgs(_deviceLibrary.CurrentDevice));
			});

			Messenger.Default.Register<object>(this, MessengerTokens.UpdateDeviceStateDontRefresh, state =>
			{
				_dontRefreshViews = true;
			});
		}

		public UrlButtonModel SupportButtonModel { get; private set; }
		public UrlButtonModel RegisterButtonModel { get; private set; }

		/// <summary>
		///     Current ViewModel at any given time, updates the main and side panels
		/// </summary>
		public IPageView CurrentViewModel
		{
			get { return _currentViewModel; }
			set
			{
				if (_currentViewModel != value)
				{
					_currentViewModel = value;
					RaisePropertyChanged("CurrentViewModel");
				}
			}
		}

		/// <summary>
		/// async void: an exception after the first await cannot be caught by the event raiser.
		/// A second discovery while the polling loop runs leaves it to that loop.
		/// </summary>
		private async void DeviceManagerOnDidDiscoverDevice(object sender, DeviceFoundEventArgs e)
		{
			if (_deviceLibrary.CurrentDevice != null)
			{
				Log.Info("Found device, but already have a known one");
				var currInfo = _deviceLibrary.CurrentDevice.BestInterfaceForProtocol<IInfoDeviceInterface>();
				if (currInfo != null)
				{
					var newInfo = e.NewDevice.BestInterfaceForProtocol<IInfoDeviceInterface>();
					// Only a device with the same MAC as the current one is handled; any other new
					// device is ignored while one is current.
					if (newInfo != null && string.Compare(currInfo.MacAddress, newInfo.MacAddress, StringComparison.OrdinalIgnoreCase) == 0)
					{
						var service = e.NewDevice.BestInterfaceForProtocol<IServiceModeDeviceInterface>();
						if (service != null)
						{
							service.EnterServiceMode();
						}
						Log.Info("Found device, current device is the same as the new one");
						// Re-announces the same device as an update so the views refresh against
						// the new IDevice instance.
						DeviceManagerOnDidUpdateDevice(this, new DeviceUpdatedEventArgs(e.NewDevice));
					}
				}
			}
			else
			{
				// Stays true when there is no mode interface or the device is in Service
				// or Dfu mode. Only then does the package check run.
				var checkPackage = true;

				var modeInterface = e.NewDevice.BestInterfaceForProtocol<IModeInfoDeviceInterface>();

				if (modeInterface != null && (modeInterface.CurrentMode != OperatingModes.Service && modeInterface.CurrentMode != OperatingModes.Dfu))
				{
					// A device in normal firmware mode skips the package, Cypress and DFU checks.
					// It is only put into service mode, so it never becomes current through this
					// path.
					checkPackage = false;
					var version = e.NewDevice.BestInterfaceForProtocol<IInfoDeviceInterface>()?.FirmwareVersion;
					// Devices on firmware 6.1.x are refused. Sending
					// ManualModeSwitchRequest reaches RequestManualDeviceModeChange,
					// which shows the manual DFU prompt when no device is current.
					if (version != null && version.StartsWith("6.1."))
					{
						Messenger.Default.Send<object>(null, MessengerTokens.ManualModeSwitchRequest);
						return;
					}

					var service = e.NewDevice.BestInterfaceForProtocol<IServiceModeDeviceInterface>();
					if (service != null)
					{
						service.EnterServiceMode();
					}
				}

				// Do package check
				if (checkPackage && GetPackageForFoundDevice(e.NewDevice) != null)
				{
					Log.Info("Found device and matching package");

					// Poll the cypress version until it is valid, the chip is found in bootloader mode
					// or the user cancels the wait
					var cypressDevice = e.NewDevice.BestInterfaceForProtocol<ICypressDeviceInterface>();
					if (cypressDevice != null)
					{
						bool updatePlease = false;
						bool displayedPowerButtonMessage = false;

						// A running poll keeps its token; a second loop would replace it and run beside it.
						if (_tokenSource != null && !_tokenSource.IsCancellationRequested)
						{
							return;
						}
						_tokenSource = new CancellationTokenSource();
						do
						{
							var cypressFirmware = cypressDevice.CypressFirmwareVersion;
							// A version counts as valid only when it is non-empty and contains no
							// "255". Cancelling and continuing ends the loop without another wait,
							// because the while condition sees the cancellation.
							if (cypressFirmware != "" && !cypressFirmware.Contains("255"))
							{
								_tokenSource.Cancel();
								continue;
							}

							if (cypressDevice.IsCypressInBootloader())
							{
								Log.Info("Cypress or capsense chip stuck in bootloader mode");
								// Marks that the loop was cancelled because of the bootloader, not
								// by the user. The catch below uses this flag to go on to the
								// EEPROM and DFU checks instead of returning.
								updatePlease = true;
								_tokenSource.Cancel();
								continue;
							}

							// Shows the power-on prompt only on the first poll that finds the
							// version invalid. DisplayAsync is not awaited, so polling goes on
							// while the box is open.
							if (!displayedPowerButtonMessage)
							{
								_boxService.DisplayAsync(Prop.MSG_20_T, Prop.MSG_20_B, new Uri("pack://application:,,,/Assets/icon-power-on-px.png"), Prop.BTN_03, delegate
								{
									_tokenSource.Cancel();
								});
								displayedPowerButtonMessage = true;
							}

							try
							{
								// Waits one CypressVersionCheckDelay (1000 ms) between polls.
								// Cancelling the token ends the wait early, whether it comes from
								// the message box button, a lost device or a valid version or
								// bootloader result.
								await Task.Delay(CypressVersionCheckDelay, _tokenSource.Token);
							}
							catch (TaskCanceledException)
							{
								// If this is called, we've performed the wait, do an update to ensure everything
								// has been updated correctly. Otherwise, our update loop will get stuck in an endless
								// loop
								if (updatePlease)
								{
									continue;
								}

								// Reached when the user pressed the message box button or the
								// device was lost. Discovery stops here and the device is never
								// made current.
								return;
							}
						} while (!_tokenSource.IsCancellationRequested);

						_boxService.CloseMessageBoxes();

						var eeprom = e.NewDevice.BestInterfaceForProtocol<IEepromDeviceInterface>();
						if (eeprom != null && !eeprom.IsValidEepromVersion())
						{
							// With an invalid EEPROM version, the device is sent to FTM and not
							// made current.
							eeprom.EnterFTM();
							return;
						}
					}

					if (!IsDfuDevice(e.NewDevice))
					{
						Log.Info("Pushing new device through to dashboard");
						_kickedDeviceFromDfu = false;

						_boxService.CloseMessageBoxes();

						_deviceLibrary.CurrentDevice = e.NewDevice;
						var info = e.NewDevice.BestInterfaceForProtocol<IInfoDeviceInterface>();
						_simService.SpeakerInfoManager.ProfileSpeaker(info?.MacAddress, info?.FirmwareVersion);
						CurrentViewModel = _locator.GetViewModel<DashboardViewModel>();
						Messenger.Default.Send(e.NewDevice, MessengerTokens.DeviceFound);
					}
				}
			}
		}

		private ISpeakerInfoPackage GetPackageForFoundDevice(IDevice device)
		{
			Log.Info("Checking if found device is supported");
			return device.GetPackage(_simService);
		}

		/// <summary>
		/// Returns true when the device should not go to the dashboard through discovery.
		/// HandleStuckDfuDevice may already have made it current.
		/// </summary>
		private bool IsDfuDevice(IDevice device)
		{
			bool foundDfu = false;
			// First check if this is the firmware mode interface
			var firmwareDevice = device.BestInterfaceForProtocol<IFirmwareDeviceInterface>();
			if (firmwareDevice != null)
			{
				Log.Info("Detected device with a Firmware interface");
				foundDfu = true;
				var firmwareModeDevice = device.BestInterfaceForProtocol<IFirmwareModeDeviceInterface>();
				if (firmwareModeDevice != null)
				{
					// A non-T7 device, or a T7 already kicked out of DFU once, is treated as
					// stuck. A T7 gets one ExitFirmwareMode attempt first, and the flag prevents a
					// loop of exits.
					if (_kickedDeviceFromDfu || !device.IsDeviceT7())
					{
						HandleStuckDfuDevice(device);
					}
					else
					{
						Log.Info("Exiting DFU mode");
						_kickedDeviceFromDfu = true;
						firmwareModeDevice.ExitFirmwareMode();
					}
				}
				else if (device.IsDeviceRpc())
				{
					// An RPC device with a firmware interface but no firmware-mode interface is
					// not counted as DFU.
					foundDfu = false;
				}
			}

			// Then check for the cypress interface, which should have an invalid chip
			var cypressDevice = device.BestInterfaceForProtocol<ICypressDeviceInterface>();
			if (cypressDevice != null)
			{
				Log.Info("Detected device with a Cypress interface");
				bool checkCapsense = false;
				// A "255" version means the Cypress chip is invalid, so the Cypress bootloader is
				// checked. Otherwise the capsense bootloader is checked. The two are never checked
				// together.
				if (cypressDevice.CypressFirmwareVersion.Contains("255"))
				{
					if (cypressDevice.IsCypressInBootloader())
					{
						Log.Info("Cypress chip stuck in bootloader mode");
						foundDfu = true;
						HandleStuckDfuDevice(device);
					}
				}
				else
				{
					checkCapsense = true;
				}
				if (checkCapsense)
				{
					if (cypressDevice.IsCapsenseInBootloader())
					{
						Log.Info("Capsense chip stuck in bootloader mode");
						foundDfu = true;
						HandleStuckDfuDevice(device);
					}
				}
			}

			return foundDfu;
		}

		private void DeviceManagerOnDidLoseDevice(object sender, DeviceLostEventArgs e)
		{
			// Stops any Cypress polling in progress so a lost device does not stay in the wait
			// loop.
			_tokenSource?.Cancel();

			_boxService.CloseMessageBoxes();
			if (_deviceLibrary.CurrentDevice == null)
			{
				Log.Warn("Lost device, but we don't know of any device currently");
				return;
			}

			if (!_deviceLibrary.CurrentDevice.Equals(e.LostDevice))
			{
				Log.Debug("Lost device, but it wasn't the one we currently know about");
				return;
			}

			Log.Info("Lost device");

			// Shows the unexpected-disconnect warning only for ejectable devices that were not
			// ejected through EjectCommand.
			if (_ejecting || e.LostDevice?.BestInterfaceForProtocol<IEjectDeviceInterface>() == null)
			{
				Log.Info("Device is in eject state or has no IEjectDeviceInterface");
			}
			else
			{
				Log.Info("Device is not in eject state");
				_boxService.DisplayAsync(Prop.MSG_04_T, Prop.MSG_04_B, Prop.BTN_04);
			}

			// The eject flag applies to one disconnect only.
			_ejecting = false;

			((ViewModelBase) CurrentViewModel).Cleanup();
			CurrentViewModel = null;
			Messenger.Default.Send("", AnimationCues.KillDashboard);
			Messenger.Default.Send(e.LostDevice, MessengerTokens.DeviceLost);
			_deviceLibrary.CurrentDevice = null;
			SetUrl();
		}

		private void DeviceManagerOnDidUpdateDevice(object sender, DeviceUpdatedEventArgs e)
		{
			if (_deviceLibrary.CurrentDevice == null)
			{
				Log.Info("Update Device - No current device is defined");
				if (e.UpdatedDevice.BestInterfaceForProtocol<IInfoDeviceInterface>() != null)
				{
					// A device with an info interface that arrives while none is current goes
					// through full discovery.
					DeviceManagerOnDidDiscoverDevice(this, new DeviceFoundEventArgs(e.UpdatedDevice));
				}
				else if (_kickedDeviceFromDfu || !e.UpdatedDevice.IsDeviceT7())
				{
					if (e.UpdatedDevice.BestInterfaceForProtocol<IFirmwareDeviceInterface>() != null)
					{
						HandleStuckDfuDevice(e.UpdatedDevice);
					}
				}

				return;
			}

			Log.Info("Updated current device");
			Messenger.Default.Send(e.UpdatedDevice, MessengerTokens.DeviceUpdated);

			// Only one refresh is suppressed per UpdateDeviceStateDontRefresh message.
			if (_dontRefreshViews)
			{
				Log.Info("_dontRefreshViews is enabled, not updating all views");

				// Turn this back off so the next refresh updates the views again
				_dontRefreshViews = false;
				return;
			}

			((IPresentation) this).UpdateView();
		}

		private void HandleStuckDfuDevice(IDevice device)
		{
			Log.Info("Detected potential corrupt dfu device");
			var usbDevice = device.BestInterfaceForProtocol<IUsbDeviceInterface>();
			if (usbDevice != null)
			{
				if (device.GetPackage(_simService) != null)
				{
					Log.Info("Found device and matching package");

					_kickedDeviceFromDfu = false;

					_boxService.CloseMessageBoxes();
					// Makes the stuck device current so the dashboard can offer recovery, but only
					// when a package is known for it.
					_deviceLibrary.CurrentDevice = device;
					CurrentViewModel = _locator.GetViewModel<DashboardViewModel>();
					Messenger.Default.Send(device, MessengerTokens.DeviceFound);
				}
				else
				{
					Log.WarnFormat("No package detected for Vid [{0}] - Pid [{1}]", usbDevice.VendorId, usbDevice.ProductId);
				}
			}
			else
			{
				Log.Warn("No usb interface detected on the dfu device");
			}
		}

		/// <summary>
		///     Sets the url button to Support and resets the URL in the support button
		/// </summary>
		private void SetUrl()
		{
			SupportButtonModel.ButtonContent = Prop.LNC_001_01;
			// Swaps the non-breaking hyphen U+2011 for an ASCII hyphen so the display text works
			// as a host name.
			SupportButtonModel.ExecuteUrl = "http://" + Prop.LNC_001_01.Replace("‑", "-");

			RegisterButtonModel.Visible = false;
		}

		/// <summary>
		///     User command to manually transits a device into manual DFU mode
		/// </summary>
		public void RequestManualDeviceModeChange(object sender, EventArgs e)
		{
			if (_deviceLibrary.CurrentDevice != null)
			{
				Log.Info("Request manual device mode switch [Denied] as already have a device");
			}
			else
			{
				Log.Info("Request manual device mode switch [Allowed]");
				_boxService.DisplayAsync(Prop.MSG_03_T, Prop.MSG_03_B, Prop.BTN_04);
			}
		}

		/// <summary>
		///     Tells all of the ViewModels to update their view state
		/// </summary>
		void IPresentation.UpdateView()
		{
			Log.Info("Telling all views to update");
			CurrentViewModel?.UpdateView();
		}

		/// <summary>
		///     Cleans up MVVM Messenger objects and sets up Garbage Collection
		/// </summary>
		public override void Cleanup()
		{
			Log.Debug("Cleanup called");
			// Unregister by action compares delegates, and these lambdas are new instances, so the
			// token-only match decides what gets removed.
			Messenger.Default.Unregister<object>(this, MessengerTokens.ManualModeSwitchRequest, state =>
			{
				RequestManualDeviceModeChange(state, null);
			});

			Messenger.Default.Unregister<object>(this, MessengerTokens.EjectDevice, state =>
			{
				_ejecting = true;
			});

			Messenger.Default.Unregister<object>(this, MessengerTokens.ForceLostDevice, state =>
			{
				DeviceManagerOnDidLoseDevice(null, new DeviceLostEventArgs(_deviceLibrary.CurrentDevice));
			});

			Messenger.Default.Unregister<object>(this, MessengerTokens.UpdateDeviceStateDontRefresh, state =>
			{
				_dontRefreshViews = true;
			});

			if (_deviceLibrary != null && _deviceLibrary.DeviceManager != null)
			{
				_deviceLibrary.DeviceManager.DidDiscoverDevice -= DeviceManagerOnDidDiscoverDevice;
				_deviceLibrary.DeviceManager.DidLoseDevice -= DeviceManagerOnDidLoseDevice;
				_deviceLibrary.DeviceManager.DidUpdateDevice -= DeviceManagerOnDidUpdateDevice;
			}

			base.Cleanup();
		}
	}
}
