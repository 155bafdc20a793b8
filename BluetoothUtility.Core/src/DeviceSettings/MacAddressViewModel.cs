/*
 * Shows the device's MAC address in upper case, taken from its info interface. The constructor
 * calls UpdateView itself, so the address is filled before the first binding, and each later
 * UpdateView refreshes it.
 */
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
	public class MacAddressViewModel : ViewModelBase, IDeviceSettingView, IPresentation
	{
		private static readonly ILog Log = LogManager.GetLogger<MacAddressViewModel>();

		private readonly IDevice _device;

		public MacAddressViewModel(IDevice device)
		{
			Log.Debug("Instantiating");
			_device = device;
			((IPresentation) this).UpdateView();
		}

		public string MacAddress { get; private set; }

		bool IDeviceSettingView.CanSwitchTab()
		{
			return true;
		}

		Action<bool> IDeviceSettingView.DisableTabAction { set { } }

		/// <summary>
		/// If the device has no info interface, MacAddress keeps its last value, which is null on
		/// first load.
		/// </summary>
		void IPresentation.UpdateView()
		{
			var devInterface = _device.BestInterfaceForProtocol<IInfoDeviceInterface>();
			// Invariant upper-casing makes the shown letters culture-independent, e.g. "ab"
			// becomes "AB".
			if (devInterface != null)
				MacAddress = devInterface.MacAddress.ToUpperInvariant();
		}
	}
}
