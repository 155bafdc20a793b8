/*
 * Exposes the device setting views, each refreshable through IPresentation.UpdateView.
 */
using System.Collections.Generic;

namespace BluetoothUtility.Core.Interfaces
{
    public interface IDeviceSettingsService
    {
        IEnumerable<IDeviceSettingView> DeviceSettingViews { get; }
    }
}
