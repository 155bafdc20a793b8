using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using System.Collections.Generic;

namespace DeviceLibrary.Win.UPnP
{
    /// <summary>
    /// Reads and writes device and network settings over UPnP.
    /// </summary>
    public interface IUPnPInteraction
    {
        /// <summary>
        /// Gets the registered device friendly name
        /// </summary>
        /// <returns>Returns the Bluetooth friendly name</returns>
        string GetFriendlyName();

        /// <summary>
        /// Gets the device firmware version
        /// </summary>
        /// <returns>Returns the local firmware version</returns>
        string GetFirmwareVersion();

        /// <summary>
        /// Gets the device UUID
        /// </summary>
        /// <returns>Returns the UUID as a string</returns>
        string GetUuid();

        /// <summary>
        /// Gets the device MAC address
        /// </summary>
        /// <returns>Returns the MAC as a string</returns>
        string GetMacAddress();

        /// <summary>
        /// Gets the device serial.
        /// </summary>
        string GetSerial();

        /// <summary>
        /// Reports which operating mode the device is in.
        /// </summary>
        OperatingModes GetDeviceMode();

        string GetCurrentSsid();

        /// <summary>
        /// Signal strength comes back as text, not a number.
        /// </summary>
        string GetWlanRssi();

        string GetIpAddress();

        string GetSubnet();

        string GetGateway();

        string GetPrimaryDns();

        string GetSecondaryDns();

        /// <summary>
        /// True when addressing comes from DHCP, so IP, subnet, gateway and DNS are assigned rather
        /// than set by hand.
        /// </summary>
        bool GetIsUsingDhcp();

        WlanAuthorizationType GetAuthType();

        WlanEncryptionType GetEncryptionType();

        NetworkConnectionType GetConnectionType();

        IList<NetworkModel> GetWirelessNetworks();

        IList<string> GetPairedDeviceList();

        /// <summary>
        /// Call this before ClearPairedDeviceList, since not every device can clear its list.
        /// </summary>
        bool SupportsClearingPairedDeviceList();

        /// <summary>
        /// Returns whether the paired list was cleared.
        /// </summary>
        bool ClearPairedDeviceList();
        
        #region Setters

        /// <summary>
        /// Returns whether the new name was taken.
        /// </summary>
        bool SetFriendlyName(string newName);

        /// <summary>
        /// Returns whether the device joined the given network.
        /// </summary>
        bool ConnectToWirelessNetwork(NetworkModel network);

        #endregion
    }
}
