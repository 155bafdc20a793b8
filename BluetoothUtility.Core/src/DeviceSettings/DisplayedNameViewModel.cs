/*
 * Backs a device-settings tab that shows the device's name and a help message naming its speaker
 * type. The name comes from the device's info interface, both when the object is built and each
 * time UpdateView runs. The speaker type is looked up once, from the package that GetPackage
 * returns. The tab never blocks a tab switch and ignores the disable-tab callback.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Source;
using BluetoothUtility.ResourceLibrary.Resources;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Logger.Core;

namespace BluetoothUtility.Core.DeviceSettings
{
	public class DisplayedNameViewModel : ViewModelBase, IDeviceSettingView, IPresentation
	{
		private static readonly ILog Log = LogManager.GetLogger<DisplayedNameViewModel>();

		private readonly IMessageBoxService _boxService;
		private readonly IDevice _device;
		private readonly string _deviceType;

		public DisplayedNameViewModel(IDevice device, IMessageBoxService boxService, ISpeakerInfoService simService)
		{
			Log.Debug("Instantiating");
			_boxService = boxService;
			_device = device;

			// Either lookup may return null; then DeviceName or _deviceType stays null and the
			// help text still formats, since string.Format writes a null argument as empty text.
			var infoDevice = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
			var package = _device.GetPackage(simService);

			if (infoDevice != null)
				DeviceName = infoDevice.DeviceName;
			if (package != null)
				_deviceType = package.SpeakerType;

			DisplayHelpCommand = new RelayCommand(DisplayHelpWindow);
		}

		public RelayCommand DisplayHelpCommand { get; private set; }


		public string DeviceName { get; set; }

		/// <summary>
		/// The callback is discarded because this tab has no long-running action that would need to
		/// lock the tab bar.
		/// </summary>
		Action<bool> IDeviceSettingView.DisableTabAction { set { } }

		private void DisplayHelpWindow()
		{
			Log.Debug("Displaying the help window");
			// _deviceType is fixed at construction, so the help text keeps the type of the device
			// this view was built for.
			_boxService.Display(MainResource.DEV_001_05, string.Format(MainResource.MSG_01_B, _deviceType), MainResource.BTN_03);
		}

		bool IDeviceSettingView.CanSwitchTab()
		{
			return true;
		}

		void IPresentation.UpdateView()
		{
			// When no info interface is present, the previously shown name is kept rather than
			// cleared.
			var devInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
			if (devInterface != null)
				DeviceName = devInterface.DeviceName;
		}
	}
}
