/*
 * Read-only Wi-Fi link state: the connected SSID, an integer RSSI, and authorization and
 * encryption types.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IWlanDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        string ConnectedSsid { get; }
        int WlanRssi { get; }
        WlanAuthorizationType WlanAuthType { get; }
        WlanEncryptionType WlanEncryptionType { get; }
    }
}
