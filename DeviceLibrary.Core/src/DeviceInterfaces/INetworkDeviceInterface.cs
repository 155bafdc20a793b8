/*
 * Read-only IP configuration of a device: addresses as strings, a DHCP flag and the
 * NetworkConnectionType in use.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface INetworkDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        string IpAddress { get; }
        string Subnet { get; }
        string Gateway { get; }
        string PrimaryDns { get; }
        string SecondaryDns { get; }

        bool Dhcp { get; }

        NetworkConnectionType ConnectionType { get; }
    }
}
