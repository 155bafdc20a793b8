/*
 * Wraps an HID device that answers binary RPC requests. PerformHidCommand frames each request,
 * sends it as a raw report and keeps only replies that echo the command and namespace. Init
 * queries the firmware version, serial number, MAC, battery level and local name once, decoding
 * MessagePack values from offset 9 of each reply. It caches them in three dictionaries, one per
 * RPC namespace, which the IInfoDeviceInterface properties read. A 30-second timer then refreshes
 * the battery entry and raises a property change, except while firmware mode is flagged. Cleanup
 * stops the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.Hid;
using MsgPack.Serialization;
using Logger.Core;


namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class HidRpcDeviceInterface : DeviceInterface, IHidInterface, IInfoDeviceInterface, IUsbDeviceInterface, IFirmwareDeviceInterface, ISleepDeviceInterface, IFirmwareModeDeviceInterface
    {
        #region private member

        /// <summary>
        /// Header bytes written into every request frame by PerformHidCommand.
        /// </summary>
        private static readonly byte PDU = 4;
        private static readonly byte REQUESTS_MSG_TYPE_H = 0x12;
        private static readonly byte REQUESTS_MSG_TYPE_L = 0x0B;

        /// <summary>
        /// Protected so derived interfaces log under this class's logger.
        /// </summary>
        protected static readonly Logger.Core.ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _path; // Used to uniquely identify this device, as the wrapper returns a new deviceRef every time HidDeviceModule.GetAllDevices is called

        /// <summary>
        /// All device I/O goes through this wrapper, using DeviceRef and the report lengths copied
        /// from the model.
        /// </summary>
        protected readonly IHidInteraction Wrapper;
        protected readonly uint InputReportLength;
        protected readonly uint OutputReportLength;
        private readonly IFirmwareDriverFactory _driverFactory;
        private string _deviceIdentifier;
        private readonly HidDeviceModel _hidModel;

        protected readonly IntPtr DeviceRef;

        /// <summary>
        /// Created in Init and released in Cleanup; null before Init and after Cleanup.
        /// </summary>
        private Timer _batteryTimer;

        /// <summary>
        /// Set in Init before the timer starts, so it is never null when the timer compares against
        /// it; it holds "" if the first read failed.
        /// </summary>
        protected string LastKnownBattery;

        /// <summary>
        /// Written only by Init, so reads take no lock; until Init runs, every lookup returns "".
        /// </summary>
        protected readonly Dictionary<RpcEnums.EMRPCGeneralCommand, string> DeviceGeneralNameSpace; // Key/Value pairs (<CommandId, CommandResponse>) containing device data for general group
        protected readonly Dictionary<RpcEnums.EMRPCHardwareCommand, string> DeviceHardwareNameSpace; // Key/Value pairs (<CommandId, CommandResponse>) containing device data for hardware group
        private readonly object _hardwareNameSpaceLock = new object(); // Guards DeviceHardwareNameSpace, which the battery timer writes while callers read it
        protected readonly Dictionary<RpcEnums.EMRPCBTCommand, string> DeviceBTNameSpace; // Key/Value pairs (<CommandId, CommandResponse>) containing device data for bluetooth group
        
        #endregion

        #region internal implementation of interfaces specific to Hid

        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        /// <summary>
        /// Only stores values and creates empty caches; no device I/O happens here.
        /// </summary>
        public HidRpcDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel, IFirmwareDriverFactory driverFactory)
        {
            Wrapper = hid;
            _hidModel = hidModel;
            _path = hidModel.Path;
            _driverFactory = driverFactory;
            DeviceRef = hidModel.DeviceReference;
            InputReportLength = hidModel.InputReportLength;
            OutputReportLength = hidModel.OutputReportLength;
            DeviceGeneralNameSpace = new Dictionary<RpcEnums.EMRPCGeneralCommand, string>();
            DeviceHardwareNameSpace = new Dictionary<RpcEnums.EMRPCHardwareCommand, string>();
            DeviceBTNameSpace = new Dictionary<RpcEnums.EMRPCBTCommand, string>();
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Missing keys yield "" instead of throwing, so the info properties return "" before Init.
        /// </summary>
        protected string TryGetGeneralDictionaryValue(RpcEnums.EMRPCGeneralCommand command)
        {
            string result;
            if (!DeviceGeneralNameSpace.TryGetValue(command, out result))
            {
                return "";
            }

            return result;
        }
        /// <summary>
        /// Reads under the same lock the battery timer takes while replacing the battery entry, so
        /// a reader on another thread never sees the dictionary half-updated.
        /// </summary>
        protected string TryGetHardwareDictionaryValue(RpcEnums.EMRPCHardwareCommand command)
        {
            string result;
            lock (_hardwareNameSpaceLock)
            {
                if (!DeviceHardwareNameSpace.TryGetValue(command, out result))
                {
                    return "";
                }
            }

            return result;
        }
        protected string TryGetBTDictionaryValue(RpcEnums.EMRPCBTCommand command)
        {
            string result;
            if (!DeviceBTNameSpace.TryGetValue(command, out result))
            {
                return "";
            }

            return result;
        }
        #endregion

        #region DeviceInterface overrides

        /// <summary>
        /// Looked up lazily from the path and cached once non-empty; an empty result is looked up
        /// again on the next read. This differs from GetDeviceIdentifier, which returns the MAC.
        /// </summary>
        public override string DeviceIdentifier
        {
            get
            {
                if (String.IsNullOrEmpty(_deviceIdentifier))
                {
                    _deviceIdentifier = Wrapper.GetLocationId(_path);
                }

                return _deviceIdentifier;
            }
        }
       /// <summary>
        /// Battery Level (Read Only) (%)
        /// </summary>
        string IInfoDeviceInterface.BatteryLevel
        {
            get
            {
               // Served from the cache, which the battery timer refreshes; it does not query the
               // device.
               return TryGetHardwareDictionaryValue(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetBatteryPercentage);
            }
        }

       /// <summary>
        /// Bluetooth MAC Address (Read Only)
        /// </summary>
        string IInfoDeviceInterface.MacAddress
        {
            get
            {
                return TryGetHardwareDictionaryValue(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetMacAddress);
            }
        }

        /// <summary>
        /// Device Serial Number (Read Only)
        /// </summary>
        string IInfoDeviceInterface.SerialNumber
        {
            get
            {
                return TryGetHardwareDictionaryValue(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetSerialNo);
            }
        }

        /// <summary>
        /// Firmware Version (Read Only)
        /// </summary>
        string IInfoDeviceInterface.FirmwareVersion
        {
            get
            {
                return TryGetGeneralDictionaryValue(RpcEnums.EMRPCGeneralCommand.EMRPCGeneralCommandGetSoftwareVersion);
            }
        }

        /// <summary>
        /// Device Name (Read Only)
        /// </summary>
        string IInfoDeviceInterface.DeviceName
        {
            get
            {
                return TryGetBTDictionaryValue(RpcEnums.EMRPCBTCommand.EMRPCBTCommandGetLocalName);
            }
        }

        #endregion

        #region HidInterface

        IntPtr IHidInterface.DeviceRef
        {
            get { return DeviceRef; }
        }

        string IHidInterface.DevicePath
        {
            get { return _path; }
        }

        short IUsbDeviceInterface.VendorId
        {
            get
            {
                var ids = Wrapper.GetVendorAndProductIds(DeviceRef);

                // We are no longer guaranteed the safety of being able to get the
                // handle of a device once it is gone, therefore Wrapper.GetVendorAndProductIds can
                // return null. This should be safe to return, as it mitigates an 
                // attempt to fetch an attached device which is actually unplugging midway through.

                return ids == null ? (short)0 : ids.Item1;
            }
        }

        short IUsbDeviceInterface.ProductId
        {
            get
            {
                var ids = Wrapper.GetVendorAndProductIds(DeviceRef);

                // We are no longer guaranteed the safety of being able to get the
                // handle of a device once it is gone, therefore Wrapper.GetVendorAndProductIds can
                // return null. This should be safe to return if we return
                // an 'unavailable constant' for the VID/PID.
                return ids == null ? (short)0 : ids.Item2;
            }
        }

        string IUsbDeviceInterface.LocationId
        {
            get { return _path; }
        }

        string IUsbDeviceInterface.ProductString
        {
            // Queried from the device on each read; GetLocalName also uses it as a fallback name.
            get { return Wrapper.GetProductString(DeviceRef); }
        }

        /// <summary>
        /// Meant to run once: Dictionary.Add throws if a key is already present, so a second call
        /// fails before a second timer is created. Each query returns "" on failure, and "" is then
        /// what gets cached.
        /// </summary>
        public override void Init()
        {
            DeviceGeneralNameSpace.Add(RpcEnums.EMRPCGeneralCommand.EMRPCGeneralCommandGetSoftwareVersion, GetFirmwareVersion());

            DeviceHardwareNameSpace.Add(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetSerialNo, GetSerialNumber());
            DeviceHardwareNameSpace.Add(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetMacAddress, GetMacAddress());
            LastKnownBattery = GetBatteryPercent();
            DeviceHardwareNameSpace.Add(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetBatteryPercentage, LastKnownBattery);

            DeviceBTNameSpace.Add(RpcEnums.EMRPCBTCommand.EMRPCBTCommandGetLocalName, GetLocalName());

            // System.Timers.Timer raises Elapsed on a thread-pool thread every 30,000 ms, so
            // BatteryTimerOnElapsed runs alongside callers and other device calls.
            _batteryTimer = new Timer(30000) { AutoReset = true };
            _batteryTimer.Elapsed += BatteryTimerOnElapsed;
            _batteryTimer.Start();
        }

        /// <summary>
        /// Unhooks and closes the timer so no further battery reads happen; a second call finds
        /// null and does nothing.
        /// </summary>
        void IDeviceInterface.Cleanup()
        {
            if (_batteryTimer != null)
            {
                _batteryTimer.Elapsed -= BatteryTimerOnElapsed;
                _batteryTimer.Close();
                _batteryTimer = null;
            }
        }

        #endregion

        /// <summary>
        /// The frame is OutputReportLength - 1 bytes. With no payload, byte 0 holds PDU. With a
        /// payload, byte 2 gets bit 0x80, bytes 5 and 6 hold the payload length low byte first, the
        /// payload starts at byte 7, and byte 0 becomes payload length + 6. A 3-byte payload gives
        /// byte 0 = 9, byte 2 = 0x92, bytes 5-6 = 03 00. The payload must fit in OutputReportLength
        /// - 8 bytes or Array.Copy throws.
        /// </summary>
        protected byte[] PerformHidCommand(RpcEnums.EMRPCNamespace namespaceId, byte commandId, byte[] payload = null)
        {
            var command = new byte[OutputReportLength - 1];
            command[0] = PDU; // PDU
            command[1] = REQUESTS_MSG_TYPE_L; // REQUEST_MESSAGE_TYPE_L
            command[2] = REQUESTS_MSG_TYPE_H;// REQUEST_MESSAGE_TYPE_H
            command[3] = commandId;//command
            command[4] = (byte)namespaceId; // namespaceId

            // Copy payload length and payload into command, increment response length
            if (payload != null)
            {
                command[2] |= 0x80;
                command[5] = (byte)(payload.Length & 0xFF);//PayloadLengthL
                command[6] = (byte)((payload.Length >> 8) & 0xFF);//PayloadLengthH
                Array.Copy(payload, 0, command, 7, payload.Length);
                command[0] = (byte)(payload.Length + 6);//length of command expected by firmware
            }
            //send 7 in order to send a different command
            var result = Wrapper.GetDataForRawCommand(DeviceRef, 7, command, InputReportLength, OutputReportLength);
            //return nothing if result is invalid
            if ((result.Length >= 5) && (result[4] == (byte)namespaceId) && (result[3] == commandId))
            {
                // Reached only when the reply echoes the command at index 3 and the namespace at
                // index 4; anything else returns null, and every caller treats null as "no
                // answer".
                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the cached MAC, which is "" before Init; the DeviceIdentifier property returns
        /// the location id instead.
        /// </summary>
        internal string GetDeviceIdentifier()
        {
            return ((IInfoDeviceInterface)this).MacAddress;
        }

        IFirmwareDriver IFirmwareDeviceInterface.GetFirmwareDriver()
        {
            // Casts the factory result to HidFirmwareDriver, then wires the retain and expect-loss
            // callbacks, the BCD version and the identifier model. The driver reports back through
            // this instance's raise methods.
            var firmwareDriver = _driverFactory.GetFirmwareDriver<HidFirmwareDriver>(new object[]{DeviceIdentifier});
            ((HidFirmwareDriver) firmwareDriver).RetainDeviceAction = RaiseRetainDevice;
            ((HidFirmwareDriver) firmwareDriver).ExpectLossOfDeviceAction = RaiseExpectLossOfInterfaces;
            ((HidFirmwareDriver)firmwareDriver).BcdVersion = _hidModel.BcdVersion;
            ((HidFirmwareDriver)firmwareDriver).DeviceIdentifierModel = DeviceIdentifierModel;
            return firmwareDriver;
        }

        /// <summary>
        /// Counts the device as asleep when it gives no valid reply, or when the unpacked version
        /// string contains "dsp-00.00.00". The reply is decoded from offset 9 like the other
        /// queries.
        /// </summary>
        bool ISleepDeviceInterface.IsAsleep()
        {
            var response = PerformHidCommand(RpcEnums.EMRPCNamespace.EMRPCNamespaceGeneral, 0x02, null);
            var isSleeping = true;

            if (response != null)
            {
                using (var memoryStream = new MemoryStream(response, 9, response.Length - 9))
                {
                    var unpacker = MessagePackSerializer.Get<string>();
                    var version = unpacker.Unpack(memoryStream);
                    isSleeping = version.Contains(@"dsp-00.00.00");
                }
            }

            return isSleeping;
        }

        private string GetMacAddress()
        {
            // Returns "" when the device gives no valid reply.
            var response = PerformHidCommand(RpcEnums.EMRPCNamespace.EMRPCNamespaceHardware,
                (byte) RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetMacAddress, null);
            var result = "";
            if (response != null)
            {
                using (var memoryStream = new MemoryStream(response, 9, response.Length - 9))
                {
                    var unpacker = MessagePackSerializer.Get<string>();
                    var mac = unpacker.Unpack(memoryStream);
                    // Takes the character pairs at indexes 0, 2, 5, 8, 10 and 12, skipping indexes
                    // 4 and 7, joins them with colons and uppercases them. For example,
                    // "a1b2-c3-d4e5f6" becomes "A1:B2:C3:D4:E5:F6". Fewer than 14 characters makes
                    // Substring throw.
                    result = (mac.Substring(0, 2) + ":" +
                              mac.Substring(2, 2) + ":" +
                              mac.Substring(5, 2) + ":" +
                              mac.Substring(8, 2) + ":" +
                              mac.Substring(10, 2) + ":" +
                              mac.Substring(12, 2)).ToUpper();
                }
            }

            return result;
        }

        private string GetSerialNumber()
        {
            var response = PerformHidCommand(RpcEnums.EMRPCNamespace.EMRPCNamespaceHardware,
                (byte)RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetSerialNo, null);
            var result = "";
            if (response != null)
            {
                using (var memoryStream = new MemoryStream(response, 9, response.Length - 9))
                {
                    var unpacker = MessagePackSerializer.Get<string>();
                    var serialNum = unpacker.Unpack(memoryStream);
                    // Drops the final character, so a 9-character reply yields 8 characters; an
                    // empty string makes Substring throw.
                    result = serialNum.Substring(0, serialNum.Length - 1);
                }
            }

            return result;
        }

        private string GetFirmwareVersion()
        {
            var response = PerformHidCommand(RpcEnums.EMRPCNamespace.EMRPCNamespaceGeneral, (byte)RpcEnums.EMRPCGeneralCommand.EMRPCGeneralCommandGetSoftwareVersion, null);
             var result = "";
            if (response != null)
            {
                using (var memoryStream = new MemoryStream(response, 9, response.Length - 9))
                {
                    var unpacker = MessagePackSerializer.Get<string>();
                    result = unpacker.Unpack(memoryStream);
                }
            }
            return result;
        }

        private string GetBatteryPercent()
        {
            var response = PerformHidCommand(RpcEnums.EMRPCNamespace.EMRPCNamespaceHardware,
                (byte)RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetBatteryPercentage, null);
            var result = "";
            if (response != null)
            {
                using (var memoryStream = new MemoryStream(response, 9, response.Length - 9))
                {
                    var unpacker = MessagePackSerializer.Get<int>();
                    var percent = unpacker.Unpack(memoryStream);
                    // The unpacked integer is formatted in decimal, so 87 becomes "87"; an invalid
                    // reply leaves "".
                    result = String.Format("{0}", percent);
                }
            }
            return result;
        }

        private string GetLocalName()
        {
            var response = PerformHidCommand(RpcEnums.EMRPCNamespace.EMRPCNamespaceBT, (byte)RpcEnums.EMRPCBTCommand.EMRPCBTCommandGetLocalName, null);
            var result = "";
            if (response != null)
            {
                using (var memoryStream = new MemoryStream(response, 9, response.Length - 9))
                {
                    var unpacker = MessagePackSerializer.Get<string>();
                    result = unpacker.Unpack(memoryStream);
                }
            }

            //some devices report their local name as blank. in this case we use the usb product string instead
            if (result == "")
            {
                // Used both when there is no valid reply and when the device returns an empty
                // name.
                result = ((IUsbDeviceInterface) this).ProductString;
            }
            return result;
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reads the battery from the device and returns early if
        /// the read fails or the value is unchanged, so listeners hear only real changes. For
        /// example, "80" followed by "80" raises nothing.
        /// </summary>
        private void BatteryTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            //do not walk the HIDs to check battery percent whilst the device is in firmware mode
            if (firmwareMode)
            {
                return;
            }

            var batteryLevel = GetBatteryPercent();
            
            if (String.IsNullOrEmpty(batteryLevel) || LastKnownBattery.Equals(batteryLevel))
            {
                return;
            }

            // The entry is removed and re-added under the lock, so TryGetHardwareDictionaryValue
            // never observes the key missing in between.
            lock (_hardwareNameSpaceLock)
            {
                DeviceHardwareNameSpace.Remove(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetBatteryPercentage);
                DeviceHardwareNameSpace.Add(RpcEnums.EMRPCHardwareCommand.EMRPCHardwareCommandGetBatteryPercentage, batteryLevel);
            }
            LastKnownBattery = batteryLevel;
            // Raised after both the cache and LastKnownBattery hold the new value, so a handler
            // reading BatteryLevel sees it.
            RaisePropertyChanged("BatteryLevel");
        }
        /// <summary>
        /// Set and cleared only through the IFirmwareModeDeviceInterface calls below; the timer
        /// checks it before each battery read.
        /// </summary>
        private bool firmwareMode;
        void IFirmwareModeDeviceInterface.EnterFirmwareMode()
        {
            firmwareMode = true;
        }

        void IFirmwareModeDeviceInterface.ExitFirmwareMode()
        {
            firmwareMode = false;
        }
    }
}
