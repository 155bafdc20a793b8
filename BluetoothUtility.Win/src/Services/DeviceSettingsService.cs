using System.Collections.Generic;
using BluetoothUtility.Core.DeviceSettings;
using BluetoothUtility.Core.Interfaces;

namespace BluetoothUtility.Win.Services
{
    /// <summary>
    /// The settings views of the current speaker, built once per service in the order they are
    /// shown: name, MAC address, paired devices, serial number.
    /// </summary>
    internal class DeviceSettingsService : IDeviceSettingsService
    {
        private readonly List<IDeviceSettingView> _deviceSettingViews;

        public DeviceSettingsService(ILocator locator)
        {
            _deviceSettingViews = new List<IDeviceSettingView>
            {
                locator.GetViewModel<DisplayedNameViewModel>(),
                locator.GetViewModel<MacAddressViewModel>(),
                locator.GetViewModel<PairedDevicesViewModel>(),
                locator.GetViewModel<SerialNumberViewModel>()
            };
        }

        public IEnumerable<IDeviceSettingView> DeviceSettingViews => _deviceSettingViews;
    }
}
