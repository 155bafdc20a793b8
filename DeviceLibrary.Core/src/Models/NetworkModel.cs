/*
 * Mutable record of one network configuration: wireless name and security settings, IP addressing,
 * DNS servers and connection type.
 */
using System.Diagnostics.CodeAnalysis;
using DeviceLibrary.Core.DeviceInterfaces;

namespace DeviceLibrary.Core.Models
{
    [ExcludeFromCodeCoverage]
    public class NetworkModel
    {
        public string Identifier;
        public string Ssid;
        public string Privacy;
        public string Password;
        public string WpsCapability;
        public WlanAuthorizationType WlanAuthorization;
        public WlanEncryptionType WlanEncryption;

        public bool DhcpEnabled;
        public string IpAddress;
        public string SubnetMask;
        public string Gateway;
        public string DnsPrimary;
        public string DnsSecondary;

        public ConnectionType ConnectionType;

        /// <summary>
        /// The enum fields start as Unknown and DHCP as enabled, so an unfilled model means
        /// automatic addressing while the static address strings stay null.
        /// </summary>
        public NetworkModel()
        {
            WlanAuthorization = WlanAuthorizationType.Unknown;
            WlanEncryption = WlanEncryptionType.Unknown;
            ConnectionType = ConnectionType.Unknown;
            DhcpEnabled = true;
        }
    }
}
