/*
 * Settings view that can refuse tab switches and receives a tab-disabling callback.
 */
using System;

namespace BluetoothUtility.Core.Interfaces
{
    public interface IDeviceSettingView : IPresentation
    {
        bool CanSwitchTab();
        Action<bool> DisableTabAction { set; }
    }
}
