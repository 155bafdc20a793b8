/*
 * Reads and changes a network speaker's settings through HTTP GETs to its node API. All of them go
 * through Request, which builds the URL from the presentation address, adds the fixed pin and
 * hands back the response root only when the status is FS_OK. Get, Set, List and GetNumber build
 * on Request. The public members turn their text into addresses, SSIDs, enums or modes, and a
 * failed request shows up as null, false, an empty list or an Unknown value. Writes such as
 * ConnectToWirelessNetwork send several SETs in a fixed order and stop at the first one that
 * fails. No state is kept between calls beyond the device and its base address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using DeviceLibrary.Win.Tools;
using Interop.UPNPlib;
using Logger.Core;

namespace DeviceLibrary.Win.UPnP
{
    /// <summary>
    /// Talks to a network speaker through the HTTP node API it serves at its presentation address:
    /// GET /fsapi/{GET|SET|LIST_GET_NEXT}/{node}?pin=... answers an fsapiResponse document whose
    /// status is FS_OK on success. Any failure reads as null (or false).
    /// </summary>
    internal class FrontierUPnPInteraction : IUPnPInteraction
    {
        /// <summary>
        /// One logger for the class, named after its declaring type and shared by all instances.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sent as the pin query parameter on every URL that Request builds.
        /// </summary>
        private const string Pin = "1234";

        /// <summary>
        /// Values of the software-update state node.
        /// </summary>
        public enum IsuReturnStates
        {
            /// <summary>
            /// These are the numbers read from netRemote.sys.isu.state. GetIsuState casts the
            /// number straight to this type, so a number outside 0-4 still comes back, as a value
            /// no member names.
            /// </summary>
            Idle = 0,
            CheckInProgess = 1,
            UpdateAvailable = 2,
            UpdateNotAvailable = 3,
            CheckFailed = 4
        }

        private readonly IUPnPDevice _device;
        private readonly IHttpClientFactory _clientFactory;
        private readonly string _baseUrl;

        public FrontierUPnPInteraction(IUPnPDevice device, IHttpClientFactory httpClientFactory)
        {
            _device = device;
            _clientFactory = httpClientFactory;
            // Only scheme, host and port are kept, and path and query are dropped, so every
            // request goes to /fsapi at the root. A relative or null presentation URL makes the
            // Uri constructor throw here.
            _baseUrl = new Uri(device.PresentationURL).GetLeftPart(UriPartial.Authority);
        }

        private XElement Request(string operation, string node, string query = "")
        {
            try
            {
                using (var client = _clientFactory.GetHttpClient())
                {
                    // Blocks on the async calls through Result. The query starts with the pin and
                    // then takes the caller's extra part, which must begin with its own &. The
                    // HTTP status code is not looked at: a body that is not XML fails in Parse and
                    // ends in the catch below.
                    var response = client.GetAsync(string.Format("{0}/fsapi/{1}/{2}?pin={3}{4}", _baseUrl, operation, node, Pin, query)).Result;
                    var document = XDocument.Parse(response.Content.ReadAsStringAsync().Result);
                    // Only the text of the status element decides success. Any other status is
                    // logged as a warning and gives null below.
                    if ((string) document.Root.Element("status") == "FS_OK")
                    {
                        return document.Root;
                    }

                    Logger.WarnFormat("{0} {1} answered {2}", operation, node, (string) document.Root.Element("status"));
                }
            }
            catch (Exception e)
            {
                // Network errors, bodies that are not XML and a document without a root all end
                // here as logged errors, so callers get null instead of an exception.
                Logger.ErrorFormat("{0} {1} failed - {2}", operation, node, e);
            }

            return null;
        }

        private string Get(string node)
        {
            var value = Request("GET", node)?.Element("value");
            // The value element wraps one typed child, whose text is taken whatever its tag. A
            // missing value element, or one with no child, gives null.
            return value == null ? null : (string) value.Elements().FirstOrDefault();
        }

        private bool Set(string node, object value)
        {
            // Values are written with the invariant culture and then percent-escaped, so Set(node,
            // 1) appends &value=1 and a space in a name goes out as %20. True means only that the
            // device answered FS_OK.
            return Request("SET", node, "&value=" + Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture))) != null;
        }

        /// <summary>
        /// Each list item as its fields by name, the item's key under "key".
        /// </summary>
        private IList<Dictionary<string, string>> List(string node)
        {
            // The node path gets /-1 appended, and maxItems=100 caps the items in one answer. A
            // failed request gives an empty list, not null.
            var response = Request("LIST_GET_NEXT", node + "/-1", "&maxItems=100");
            if (response == null)
            {
                return new List<Dictionary<string, string>>();
            }

            return response.Elements("item").Select(item =>
            {
                // Each field's text is its first child element, as in Get. A field without a name
                // attribute, or a name that appears twice, makes ToDictionary throw.
                var fields = item.Elements("field").ToDictionary(f => (string) f.Attribute("name"), f => (string) f.Elements().FirstOrDefault());
                // This is set after the fields, so the item's key attribute replaces any field
                // also named key.
                fields["key"] = (string) item.Attribute("key");
                return fields;
            }).ToList();
        }

        private int? GetNumber(string node)
        {
            int number;
            // Null both when the node cannot be read and when its text is not a whole number.
            return int.TryParse(Get(node), out number) ? number : (int?) null;
        }

        /// <summary>
        /// SSIDs travel as hex of their bytes.
        /// </summary>
        private static string FromHex(string hex)
        {
            if (hex == null)
            {
                return null;
            }

            // Each pair of hex digits becomes one byte, and the bytes are then read as UTF-8:
            // 414243 gives ABC. With an odd count, the integer halving leaves the last digit out.
            var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Addresses travel as one unsigned number, most significant byte first.
        /// </summary>
        private string GetAddress(string node)
        {
            uint number;
            if (!uint.TryParse(Get(node), out number))
            {
                return null;
            }

            // On a little-endian host GetBytes puts the least significant byte first, so reversing
            // gives network order. For example, 16909060 (0x01020304) becomes the bytes 1,2,3,4
            // and the text 1.2.3.4.
            return new IPAddress(BitConverter.GetBytes(number).Reverse().ToArray()).ToString();
        }

        private static uint ToNumber(string address)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(address).GetAddressBytes().Reverse().ToArray(), 0);
        }

        public string GetFriendlyName()
        {
            return Get("netRemote.sys.info.friendlyName");
        }

        public string GetFirmwareVersion()
        {
            return Get("netRemote.sys.info.version");
        }

        /// <summary>
        /// The bare uuid, without the "uuid:" of the unique device name.
        /// </summary>
        public string GetUuid()
        {
            var name = _device.UniqueDeviceName;
            // A name such as uuid:abc becomes abc. A name without the prefix comes back unchanged,
            // and null stays null.
            return name != null && name.StartsWith("uuid:") ? name.Substring(5) : name;
        }

        public string GetMacAddress()
        {
            return Get("netRemote.sys.net.wlan.macAddress");
        }

        public string GetSerial()
        {
            return _device.SerialNumber;
        }

        /// <summary>
        /// Isu while a software update runs, Normal otherwise, Unknown when the device does not answer.
        /// </summary>
        public OperatingModes GetDeviceMode()
        {
            var control = GetNumber("netRemote.sys.isu.control");
            // A control value of 1, the value StartIsuUpdate writes, reads as Isu. Any other
            // number reads as Normal.
            return control == null ? OperatingModes.Unknown : control == 1 ? OperatingModes.Isu : OperatingModes.Normal;
        }

        public string GetCurrentSsid()
        {
            return FromHex(Get("netRemote.sys.net.wlan.connectedSSID"));
        }

        public string GetWlanRssi()
        {
            return Get("netRemote.sys.net.wlan.rssi");
        }

        public string GetIpAddress()
        {
            return GetAddress("netRemote.sys.net.ipConfig.address");
        }

        public string GetSubnet()
        {
            return GetAddress("netRemote.sys.net.ipConfig.subnetMask");
        }

        public string GetGateway()
        {
            return GetAddress("netRemote.sys.net.ipConfig.gateway");
        }

        public string GetPrimaryDns()
        {
            return GetAddress("netRemote.sys.net.ipConfig.dnsPrimary");
        }

        public string GetSecondaryDns()
        {
            return GetAddress("netRemote.sys.net.ipConfig.dnsSecondary");
        }

        public bool GetIsUsingDhcp()
        {
            // A failed read counts as false, the same as a 0.
            return GetNumber("netRemote.sys.net.ipConfig.dhcp") == 1;
        }

        public WlanAuthorizationType GetAuthType()
        {
            // The device's number is cast straight to the enum, so a number no member names passes
            // through. Only a failed read gives Unknown.
            return (WlanAuthorizationType) (GetNumber("netRemote.sys.net.wlan.setAuthType") ?? (int) WlanAuthorizationType.Unknown);
        }

        public WlanEncryptionType GetEncryptionType()
        {
            return (WlanEncryptionType) (GetNumber("netRemote.sys.net.wlan.setEncType") ?? (int) WlanEncryptionType.Unknown);
        }

        public NetworkConnectionType GetConnectionType()
        {
            // Wired is checked first, so a device with both interfaces enabled reports Ethernet.
            // If neither interface is enabled, or neither can be read, the result is Unknown.
            if (GetNumber("netRemote.sys.net.wired.interfaceEnable") == 1)
            {
                return NetworkConnectionType.Ethernet;
            }

            return GetNumber("netRemote.sys.net.wlan.interfaceEnable") == 1 ? NetworkConnectionType.Wlan : NetworkConnectionType.Unknown;
        }

        public IList<NetworkModel> GetWirelessNetworks()
        {
            // Fields the device leaves out become null, and FromHex passes a null SSID through as
            // null.
            return List("netRemote.sys.net.wlan.scanList").Select(item => new NetworkModel
            {
                Identifier = item["key"],
                Ssid = FromHex(item.ContainsKey("ssid") ? item["ssid"] : null),
                Privacy = item.ContainsKey("privacy") ? item["privacy"] : null,
                WpsCapability = item.ContainsKey("wpscapability") ? item["wpscapability"] : null
            }).ToList();
        }

        public IList<string> GetPairedDeviceList()
        {
            // Falls back to the item key when an entry has no devicename field.
            return List("netRemote.bluetooth.connectedDevices").Select(item => item.ContainsKey("devicename") ? item["devicename"] : item["key"]).ToList();
        }

        /// <summary>
        /// Devices whose firmware has the clearing node answer it.
        /// </summary>
        public bool SupportsClearingPairedDeviceList()
        {
            // Only reads the node. A device without it answers with a status other than FS_OK, or
            // the request fails, and both give null here.
            return Get("netRemote.bluetooth.clearPairedDevices") != null;
        }

        public bool ClearPairedDeviceList()
        {
            return Set("netRemote.bluetooth.clearPairedDevices", 1);
        }

        public bool SetFriendlyName(string newName)
        {
            return Set("netRemote.sys.info.friendlyName", newName);
        }

        /// <summary>
        /// Writes the network's settings, then commits them, which makes the device join.
        /// </summary>
        public bool ConnectToWirelessNetwork(NetworkModel network)
        {
            // Encodes the SSID the way FromHex decodes it, as two uppercase hex digits per UTF-8
            // byte. A null SSID is sent as an empty value.
            var ssidHex = string.Concat(Encoding.UTF8.GetBytes(network.Ssid ?? "").Select(b => b.ToString("X2")));
            // The && chain stops at the first SET that fails, so the later settings are not sent
            // and nothing is committed.
            var written = Set("netRemote.sys.net.wlan.setSSID", ssidHex)
                          && Set("netRemote.sys.net.wlan.setAuthType", (int) network.WlanAuthorization)
                          && Set("netRemote.sys.net.wlan.setEncType", (int) network.WlanEncryption)
                          && Set("netRemote.sys.net.wlan.setPassphrase", network.Password ?? "")
                          && Set("netRemote.sys.net.ipConfig.dhcp", network.DhcpEnabled ? 1 : 0);
            // Static addresses are sent only when DHCP is off, after the dhcp flag itself. All
            // five must parse, because ToNumber throws on null or malformed text.
            if (written && !network.DhcpEnabled)
            {
                written = Set("netRemote.sys.net.ipConfig.address", ToNumber(network.IpAddress))
                          && Set("netRemote.sys.net.ipConfig.subnetMask", ToNumber(network.SubnetMask))
                          && Set("netRemote.sys.net.ipConfig.gateway", ToNumber(network.Gateway))
                          && Set("netRemote.sys.net.ipConfig.dnsPrimary", ToNumber(network.DnsPrimary))
                          && Set("netRemote.sys.net.ipConfig.dnsSecondary", ToNumber(network.DnsSecondary));
            }

            // The commit is sent only after every earlier write succeeded. A false result does not
            // say which step failed.
            return written && Set("netRemote.sys.net.commitChanges", 1);
        }

        /// <summary>
        /// The software-update state; an idle device is first asked to check for an update.
        /// </summary>
        public IsuReturnStates GetIsuState()
        {
            // A state that cannot be read counts as CheckFailed.
            var state = (IsuReturnStates) (GetNumber("netRemote.sys.isu.state") ?? (int) IsuReturnStates.CheckFailed);
            // From Idle, writing 2 to the control node asks for a check, and the state is read
            // once more without waiting, so the result can still be CheckInProgess. If the write
            // fails, Idle is returned.
            if (state == IsuReturnStates.Idle && Set("netRemote.sys.isu.control", 2))
            {
                state = (IsuReturnStates) (GetNumber("netRemote.sys.isu.state") ?? (int) IsuReturnStates.CheckFailed);
            }

            return state;
        }

        /// <summary>
        /// Starts installing the available update.
        /// </summary>
        public bool StartIsuUpdate()
        {
            // Writes the same control node that GetIsuState uses, with 1 instead of 2.
            // GetDeviceMode reads a 1 on that node as Isu.
            return Set("netRemote.sys.isu.control", 1);
        }

        /// <summary>
        /// The update's progress (0-100, two passes) as text, or null when it cannot be read.
        /// </summary>
        public string GetIsuProgress()
        {
            return Get("netRemote.sys.isu.softwareUpdateProgress");
        }
    }
}
