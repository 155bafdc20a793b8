/*
 * Presents a UPnP network device through info, WLAN, network, settings, setup, firmware, pairing
 * and mode interfaces, all backed by one IUPnPInteraction. Init fetches the device's details in
 * parallel into private fields. Most getters then return those cached values, so they stay null or
 * default until Init has run and do not change until it runs again. Calls that change the device
 * (rename, network join, paired-list clear, firmware driver) go to the interaction directly,
 * several of them on the thread pool. Before a network join or a firmware driver is handed out,
 * listeners are warned that the device's interfaces may disappear.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.UPnP;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class UPnPDeviceInterface : DeviceInterface, IInfoDeviceInterface, IWlanDeviceInterface, ISettingsDeviceInterface, ISetupDeviceInterface, INetworkDeviceInterface, IFirmwareDeviceInterface, IPairedDeviceInterface, IModeInfoDeviceInterface
    {
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by the creator; its value at the time JoinNetwork or GetFirmwareDriver runs is what
        /// RaiseExpectLossOfInterfaces receives.
        /// </summary>
        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        private readonly IUPnPInteraction _upnpInteraction;
        private readonly IFirmwareDriverFactory _firmwareDriverFactory;
        
        /// <summary>
        /// Filled lazily by DeviceIdentifier; the fields after it are filled by Init.
        /// </summary>
        private string _deviceIdentifier;
        private string _macAddress;
        private string _firmwareVersion;
        private string _deviceName;
        private string _serialNumber;
        private OperatingModes _mode;
        private string _connectedSsid;
        private int _wlanRssi;
        private string _ipAddress;
        private string _subnet;
        private string _gateway;
        private string _primaryDns;
        private string _secondaryDns;
        private bool _dhcp;
        private WlanAuthorizationType _authType;
        private WlanEncryptionType _encryptionType;
        private NetworkConnectionType _connectionType;
        private bool _canClearPairedList;

        /// <summary>
        /// Registers this instance under the given priority, 200 unless the caller passes another.
        /// </summary>
        public UPnPDeviceInterface(IUPnPInteraction upnpInteraction, IFirmwareDriverFactory firmwareDriverFactory, int priority = 200)
        {
            Logger.Debug("Instantiating");
            _upnpInteraction = upnpInteraction;
            _firmwareDriverFactory = firmwareDriverFactory;
            RegisterPriorityForInterface(this, priority);
        }

        public override string DeviceIdentifier
        {
            get
            {
                // Uses the UUID when there is a non-empty one and falls back to the MAC address. The
                // result is cached only when it is non-empty.
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    var uuid = _upnpInteraction.GetUuid();
                    _deviceIdentifier = string.IsNullOrEmpty(uuid) ? _upnpInteraction.GetMacAddress() : uuid;
                }
                return _deviceIdentifier;
            }
        }

        public override void Init()
        {
            // Seventeen fetches, each writing its own field, so they can run concurrently without
            // sharing state. An RSSI that does not parse as an int, such as an empty string, is
            // stored as 0, while "-55" becomes -55.
            var tasks = new List<Action> // list of desired actions, called in a few lines
            {
                () => _deviceName = _upnpInteraction.GetFriendlyName(),
                () => _firmwareVersion = _upnpInteraction.GetFirmwareVersion(),
                () => _macAddress = _upnpInteraction.GetMacAddress(),
                () => _serialNumber = _upnpInteraction.GetSerial(),
                () => _connectedSsid = _upnpInteraction.GetCurrentSsid(),
                () => _wlanRssi = int.TryParse(_upnpInteraction.GetWlanRssi(), out int rssi) ? rssi : 0,
                () => _ipAddress = _upnpInteraction.GetIpAddress(),
                () => _subnet = _upnpInteraction.GetSubnet(),
                () => _gateway = _upnpInteraction.GetGateway(),
                () => _primaryDns = _upnpInteraction.GetPrimaryDns(),
                () => _secondaryDns = _upnpInteraction.GetSecondaryDns(),
                () => _dhcp = _upnpInteraction.GetIsUsingDhcp(),
                () => _authType = _upnpInteraction.GetAuthType(),
                () => _encryptionType = _upnpInteraction.GetEncryptionType(),
                () => _connectionType = _upnpInteraction.GetConnectionType(),
                () => _canClearPairedList = _upnpInteraction.SupportsClearingPairedDeviceList(),
                () =>  _mode = _upnpInteraction.GetDeviceMode()
            };
            // Caps the number of requests in flight against the device at three.
            var degree = 3;

            // Parallel.ForEach blocks until the actions have finished. If any throw, Init throws
            // an AggregateException, and fields whose fetch failed or never ran keep their
            // previous values.
            Parallel.ForEach(tasks, new ParallelOptions { MaxDegreeOfParallelism = degree }, actionItem => actionItem());
        }

        #region IInfoDeviceInterface

        string IInfoDeviceInterface.MacAddress
        {
            get { return _macAddress; }
        }

        string IInfoDeviceInterface.SerialNumber
        {
            get { return _serialNumber; }
        }

        string IInfoDeviceInterface.FirmwareVersion
        {
            get { return _firmwareVersion; }
        }

        string IInfoDeviceInterface.DeviceName
        {
            get { return _deviceName; }
        }

        string IInfoDeviceInterface.BatteryLevel
        {
            // Constant, not read from the device.
            get { return "100%"; }
        }

        #endregion

        #region IWlanDeviceInterface

        string IWlanDeviceInterface.ConnectedSsid
        {
            get { return _connectedSsid; }
        }

        int IWlanDeviceInterface.WlanRssi
        {
            get { return _wlanRssi; }
        }

        WlanAuthorizationType IWlanDeviceInterface.WlanAuthType
        {
            get { return _authType; }
        }

        WlanEncryptionType IWlanDeviceInterface.WlanEncryptionType
        {
            get { return _encryptionType; }
        }

        #endregion

        #region ISettingsDeviceInterface

        void ISettingsDeviceInterface.UpdateName(string name, Action<bool> callback)
        {
            // The cached name changes only when the device accepted the new one, so DeviceName
            // never shows a rejected name.
            var success = _upnpInteraction.SetFriendlyName(name);
            if (success) _deviceName = name;
            
            // The callback runs on the caller's thread before UpdateName returns.
            if(callback != null)
                callback(success);
        }

        #endregion

        #region ISetupDeviceInterface

        void ISetupDeviceInterface.ScanForWirelessNetworks(Action<IList<NetworkModel>> completionHandler)
        {
            // Without a handler no scan is started. With one, the scan and the handler both run on
            // a thread pool thread, so the method returns before any results exist.
            if (completionHandler != null)
                Task.Run(() => completionHandler(_upnpInteraction.GetWirelessNetworks()));
        }

        void ISetupDeviceInterface.JoinNetwork(NetworkModel network, Action<bool> completionHandler)
        {
            // Listeners are warned before joining, because the device may drop off the network.
            // The join runs whether or not a handler is given; only the result needs one.
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);
            // Returns at once; the handler, if any, gets the join result on a thread pool thread.
            Task.Run(() =>
            {
                var joined = _upnpInteraction.ConnectToWirelessNetwork(network);
                completionHandler?.Invoke(joined);
            });
        }

        #endregion

        #region INetworkDeviceInterface

        string INetworkDeviceInterface.IpAddress
        {
            get { return _ipAddress; }
        }

        string INetworkDeviceInterface.Subnet
        {
            get { return _subnet; }
        }

        string INetworkDeviceInterface.Gateway
        {
            get { return _gateway; }
        }

        string INetworkDeviceInterface.PrimaryDns
        {
            get { return _primaryDns; }
        }

        string INetworkDeviceInterface.SecondaryDns
        {
            get { return _secondaryDns; }
        }

        bool INetworkDeviceInterface.Dhcp
        {
            get { return _dhcp; }
        }

        NetworkConnectionType INetworkDeviceInterface.ConnectionType
        {
            get { return _connectionType; }
        }

        #endregion

        #region IFirmwareDeviceInterface

        IFirmwareDriver IFirmwareDeviceInterface.GetFirmwareDriver()
        {
            // Listeners are warned before the driver is created; DeviceIdentifier may query the
            // device here if it has not been cached yet.
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);
            return _firmwareDriverFactory.GetFirmwareDriver<FrontierUPnPFirmwareDriver>(DeviceIdentifier, _upnpInteraction);
        }

        #endregion

        #region IPairedDeviceInterface

        bool IPairedDeviceInterface.CanClearPairedDeviceList
        {
            get { return _canClearPairedList; }
        }

        IEnumerable<string> IPairedDeviceInterface.PairedDeviceList
        {
            // Queried from the device on every read rather than cached by Init.
            get { return _upnpInteraction.GetPairedDeviceList(); }
        }

        void IPairedDeviceInterface.ClearPairedDeviceList()
        {
            // Fire-and-forget: no completion or failure is reported back to the caller.
            Task.Run(() => _upnpInteraction.ClearPairedDeviceList());
        }

        #endregion

        #region IModeInfoDeviceInterface

        OperatingModes IModeInfoDeviceInterface.CurrentMode
        {
            get { return _mode; }
        }

        #endregion

        /// <summary>
        /// Nothing to release; as an explicit implementation it is reachable only through
        /// IDeviceInterface.
        /// </summary>
        void IDeviceInterface.Cleanup()
        {
        }
    }
}
