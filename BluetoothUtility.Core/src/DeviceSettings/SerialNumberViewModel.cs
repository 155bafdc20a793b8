using System;
using System.Diagnostics.CodeAnalysis;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Source;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using GalaSoft.MvvmLight;
using Logger.Core;

namespace BluetoothUtility.Core.DeviceSettings
{
	/// <summary>
	/// The ViewModel for the Serial Number Page
	/// </summary>
	public class SerialNumberViewModel : ViewModelBase, IDeviceSettingView, IPresentation
	{
		private static readonly ILog Log = LogManager.GetLogger<SerialNumberViewModel>();

		private readonly IDevice _device;
		private bool _displayView;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="device"></param>
		public SerialNumberViewModel(IDevice device)
		{
			Log.Debug("Instantiating");
			_device = device;

			((IPresentation) this).UpdateView();
		}

		/// <summary>
		/// The device's serial number
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// Currently only displayed for T7 and RPC devices
		/// </summary>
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

		Action<bool> IDeviceSettingView.DisableTabAction { set { } }

		bool IDeviceSettingView.CanSwitchTab()
		{
			return true;
		}

		void IPresentation.UpdateView()
		{
			var infoInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
			if (infoInterface != null)
				SerialNumber = infoInterface.SerialNumber;

			// Visible only for T7 and RPC product IDs; other devices still get the serial number
			// loaded but hidden.
			DisplayView = DeviceHelpers.IsDeviceT7(_device) || DeviceHelpers.IsDeviceRpc(_device);
		}
	}
}
