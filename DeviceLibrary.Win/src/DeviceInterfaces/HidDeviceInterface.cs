/*
 * Talks to a HID device through text commands sent via IHidInteraction and caches the replies.
 * Init must run before the info getters return anything. It reads the MAC, serial, firmware
 * version and battery into _deviceDetails, collects the paired-device list, then starts a
 * 30-second timer that re-polls the battery and raises a property change when the value differs.
 * The mode methods read the device's current mode, step through the limbo and service commands in
 * order, and reset _lastKnownMode so that CurrentMode queries the device again. Cleanup detaches
 * and closes the timer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class HidDeviceInterface : DeviceInterface, IHidInterface, IInfoDeviceInterface, IPairedDeviceInterface,
        IFirmwareModeDeviceInterface, IUsbDeviceInterface, IEjectDeviceInterface, IHospitalityModeDeviceInterface,
        IServiceModeDeviceInterface, IModeInfoDeviceInterface, ILimboModeDeviceInterface
    {
        /// <summary>
        /// These four command strings also serve as the _deviceDetails keys under which Init stores
        /// each reply.
        /// </summary>
        private const string MacAddress = "bt1_get_bt_mac";
        private const string SerialNumber = "bt1_get_serial_nos";
        private const string FirmwareVersion = "bt1_get_version";
        private const string BatteryLevel = "bt1_get_batt_cap";

        /// <summary>
        /// Unlike the four above, these commands are only sent and their replies are never cached.
        /// </summary>
        private const string UserReset = "bt1_user_reset";
        private const string PairedDevices = "bt1_get_paired_device_list";
        private const string DfuMode = "bt1_dfu_mode";
        private const string ExitServiceMode = "bt1_exit_serv_mode";
        private const string ServiceMode = "bt1_serv_mode";
        private const string FactoryReset = "bt1_factory_reset_storage";
        private const string GetMode = "bt1_get_mode";
        private const string HospMode = "bt1_hosp_mode";
        private const string ServMode = "bt1_serv_mode";
        private const string LimboMode = "bt1_limbo_mode";

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IHidInteraction _hid;
        private readonly HidDeviceModel _hidModel;
        /// <summary>
        /// Maps a command string to the reply text last read for it; the battery timer replaces the
        /// battery entry.
        /// </summary>
        private readonly Dictionary<string, string> _deviceDetails;
        /// <summary>
        /// Guards _deviceDetails, which the battery timer writes while callers read it.
        /// </summary>
        private readonly object _deviceDetailsLock = new object();
        private readonly uint _inputReportLength;
        private readonly uint _outputReportLength;
        private readonly IntPtr _deviceRef;
        private readonly string _path;
        private readonly List<string> _pairedDeviceList;
        private readonly Guid _objectId = Guid.NewGuid();
        /// <summary>
        /// Null before Init and after Cleanup; Cleanup returns early when it is null.
        /// </summary>
        private Timer _batteryTimer;
        /// <summary>
        /// Set in Init and used by the timer as the baseline for detecting a change.
        /// </summary>
        private string _lastKnownBattery;
        /// <summary>
        /// A value of Unknown or Limbo makes CurrentMode query the device; Normal or Service is
        /// returned from this cache until a mode method resets it to Unknown.
        /// </summary>
        private OperatingModes _lastKnownMode = OperatingModes.Unknown;

        public HidDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel)
        {
            Logger.DebugFormat(@"Creating {0}", _objectId);
            _hid = hid;
            _hidModel = hidModel;
            _deviceRef = hidModel.DeviceReference;
            _deviceDetails = new Dictionary<string, string>();

            _inputReportLength = hidModel.InputReportLength;
            _outputReportLength = hidModel.OutputReportLength;

            _path = hidModel.Path;

            _pairedDeviceList = new List<string>();

            // Registers priority 200; the firmware-mode interface registers 300.
            RegisterPriorityForInterface(this, 200);
        }

        IntPtr IHidInterface.DeviceRef => _deviceRef;

        string IHidInterface.DevicePath => _path;

        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        /// <summary>
        /// Reads the cached MAC, so it is an empty string until Init has run.
        /// </summary>
        public override string DeviceIdentifier => TryGetDictionaryValue(MacAddress);

        public override void Init()
        {
            // Dictionary.Add throws ArgumentException on an existing key, so Init may run only
            // once per instance.
            _deviceDetails.Add(MacAddress, PerformHidCommand(MacAddress));
            _deviceDetails.Add(SerialNumber, PerformHidCommand(SerialNumber));
            _deviceDetails.Add(FirmwareVersion, PerformHidCommand(FirmwareVersion));
            // The first battery reading is kept in _lastKnownBattery so the timer has something to
            // compare against.
            _lastKnownBattery = PerformHidCommand(BatteryLevel);
            GetPairedDeviceList();
            _deviceDetails.Add(BatteryLevel, _lastKnownBattery);

            // 30000 ms with AutoReset gives a poll every 30 seconds; Elapsed runs on a thread-pool
            // thread, which is why dictionary access is locked.
            _batteryTimer = new Timer(30000);
            _batteryTimer.Elapsed += BatteryTimerOnElapsed;
            _batteryTimer.AutoReset = true;
            _batteryTimer.Start();
        }

        string IInfoDeviceInterface.MacAddress => TryGetDictionaryValue(MacAddress);

        string IInfoDeviceInterface.SerialNumber => TryGetDictionaryValue(SerialNumber);

        string IInfoDeviceInterface.FirmwareVersion => TryGetDictionaryValue(FirmwareVersion);

        string IInfoDeviceInterface.DeviceName => "Harlow Audio T7";

        string IInfoDeviceInterface.BatteryLevel => TryGetDictionaryValue(BatteryLevel);

        bool IPairedDeviceInterface.CanClearPairedDeviceList => true;

        IEnumerable<string> IPairedDeviceInterface.PairedDeviceList => _pairedDeviceList;

        void IPairedDeviceInterface.ClearPairedDeviceList()
        {
            // The event is raised before the reset command is sent, so listeners hear of the loss
            // before the device drops.
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);
            _hid.SendCommand(_deviceRef, UserReset, _inputReportLength, 0x01);
        }

        void IFirmwareModeDeviceInterface.EnterFirmwareMode()
        {
            // Raised first because the device may disappear once the DFU command is sent.
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);

            PerformHidCommand(DfuMode);
        }

        void IFirmwareModeDeviceInterface.ExitFirmwareMode()
        {
        }

        short IUsbDeviceInterface.VendorId => _hidModel.VendorId;

        short IUsbDeviceInterface.ProductId => _hidModel.ProductId;

        string IUsbDeviceInterface.LocationId => _hidModel.Path;

        string IUsbDeviceInterface.ProductString => _hidModel.ProductString;

        void IDeviceInterface.Cleanup()
        {
            Logger.DebugFormat(@"Cleaning {0}", _objectId);
            // A second call, or a call before Init, returns here without touching the timer.
            if (_batteryTimer == null) return;
            _batteryTimer.Elapsed -= BatteryTimerOnElapsed;
            _batteryTimer.Close();
            _batteryTimer = null;
        }

        public event EventHandler<DeviceEjectEventArgs> DeviceEjected;

        void IEjectDeviceInterface.Eject(bool returnExpected)
        {
            // Listeners are told of the ejection before the exit command is sent.
            RaiseDeviceEjected(_path, returnExpected);
            _hid.SendCommand(_deviceRef, ExitServiceMode, _inputReportLength, 0x01);
        }

        /// <summary>
        /// Queries the device directly instead of reading the cache, so it gives a value even
        /// before Init.
        /// </summary>
        internal string GetDeviceIdentifier()
        {
            return PerformHidCommand(MacAddress);
        }

        private void BatteryTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            Logger.DebugFormat(@"Battery timer expired - {0}", _objectId);
            var newBatteryLevel = PerformHidCommand(BatteryLevel);
            // An empty reply or an unchanged level keeps the cached value and raises no change
            // notification.
            if (_lastKnownBattery.Equals(newBatteryLevel) || string.IsNullOrEmpty(newBatteryLevel))
            {
                return;
            }
            lock (_deviceDetailsLock)
            {
                // Remove and Add happen inside one lock, so TryGetDictionaryValue never sees the
                // battery key missing.
                _deviceDetails.Remove(BatteryLevel);
                _deviceDetails.Add(BatteryLevel, newBatteryLevel);
            }
            _lastKnownBattery = newBatteryLevel;
            RaisePropertyChanged(nameof(IInfoDeviceInterface.BatteryLevel));
        }

        /// <summary>
        /// Sends one request, then reads replies until one is empty or lacks "CONTINUE"
        /// (case-insensitive). Each non-empty reply, including the final one, is added with its
        /// text from the last colon onward removed; for example, "X:Y:CONTINUE" becomes "X:Y".
        /// </summary>
        private void GetPairedDeviceList()
        {
            Logger.InfoFormat(@"Start - {0}", PairedDevices);
            _hid.SendCommand(_deviceRef, PairedDevices, _inputReportLength, 1);
            // Seeded with "CONTINUE" so the loop runs at least once.
            var result = "CONTINUE";
            while (!string.IsNullOrEmpty(result) && result.ToUpperInvariant().Contains("CONTINUE"))
            {
                result = _hid.ReadCommand(_deviceRef, _outputReportLength);
                // An empty reply fails the loop condition, so this continue ends reading.
                if (string.IsNullOrEmpty(result)) continue;
                var reprocessed = result.Contains(":") ? result.Remove(result.LastIndexOf(":", StringComparison.Ordinal)) : result;
                Logger.Info(reprocessed);
                _pairedDeviceList.Add(reprocessed);
            }
            Logger.InfoFormat(@"End - {0}", PairedDevices);
        }

        private void RaiseDeviceEjected(string path, bool returnExpected)
        {
            DeviceEjected?.Invoke(this, new DeviceEjectEventArgs(path, returnExpected));
        }

        private string PerformHidCommand(string command)
        {
            // Every reply is logged together with its command.
            var result = _hid.GetDataForCommand(_deviceRef, command, _inputReportLength, _outputReportLength);
            Logger.InfoFormat(@"{0} - {1}", command, result);
            return result;
        }

        private string TryGetDictionaryValue(string key)
        {
            string value;
            lock (_deviceDetailsLock)
            {
                // A missing key yields "", which is what the getters return before Init.
                return _deviceDetails.TryGetValue(key, out value) ? value : "";
            }
        }

        void IHospitalityModeDeviceInterface.EnterHospitalityMode()
        {
            // From NORMAL this sends limbo, service, then hospitality. From LIMBO it sends
            // service, then hospitality. From any other reply it sends only hospitality.
            _lastKnownMode = OperatingModes.Unknown;
            var currentMode = _hid.GetDataForCommand(_deviceRef, GetMode, _inputReportLength, _outputReportLength);
            var uperCaseCurrentMode = currentMode.ToUpperInvariant();
            Logger.Info(@"Performing mode switch");
            // NORMAL is tested before LIMBO, so a reply containing both takes the NORMAL path.
            if (uperCaseCurrentMode.Contains(@"NORMAL"))
            {
                _hid.SendCommand(_deviceRef, LimboMode, _inputReportLength, 0x01);
                _hid.SendCommand(_deviceRef, ServiceMode, _inputReportLength, 0x01);
            }
            else if (uperCaseCurrentMode.Contains(@"LIMBO"))
            {
                _hid.SendCommand(_deviceRef, ServiceMode, _inputReportLength, 0x01);
            }
            _hid.SendCommand(_deviceRef, HospMode, _inputReportLength, 0x01);
        }

        void IHospitalityModeDeviceInterface.ExitHospitalityMode()
        {
            Logger.Debug(@"Exit Hospitality mode not supported within HidDeviceInterface");
        }

        void IServiceModeDeviceInterface.EnterServiceMode()
        {
            _lastKnownMode = OperatingModes.Unknown;
            var currentMode = _hid.GetDataForCommand(_deviceRef, GetMode, _inputReportLength, _outputReportLength);
            var uperCaseCurrentMode = currentMode.ToUpperInvariant();
            // A reply containing neither LIMBO nor NORMAL sends nothing.
            if (uperCaseCurrentMode.Contains(@"LIMBO"))
            {
                _hid.SendCommand(_deviceRef, ServiceMode, _inputReportLength, 0x01);
            }
            else if (uperCaseCurrentMode.Contains(@"NORMAL"))
            {
                _hid.SendCommand(_deviceRef, LimboMode, _inputReportLength, 0x01);
                _hid.SendCommand(_deviceRef, ServiceMode, _inputReportLength, 0x01);
            }
        }

        void IServiceModeDeviceInterface.ExitServiceMode()
        {
            _lastKnownMode = OperatingModes.Unknown;
            _hid.SendCommand(_deviceRef, ExitServiceMode, _inputReportLength, 0x01);
        }

        bool ILimboModeDeviceInterface.IsAsleep
        {
            get
            {
                // Uses the firmware-version query as a probe: a null or empty reply counts as
                // asleep. The cache is not updated.
                var response = _hid.GetDataForCommand(_deviceRef, FirmwareVersion, _inputReportLength,
                    _outputReportLength);
                return string.IsNullOrEmpty(response);
            }
        }

        void ILimboModeDeviceInterface.EnterLimboMode()
        {
            _hid.SendCommand(_deviceRef, LimboMode, _inputReportLength, 0x01);
        }

        OperatingModes IModeInfoDeviceInterface.CurrentMode
        {
            get
            {
                if (_lastKnownMode == OperatingModes.Unknown || _lastKnownMode == OperatingModes.Limbo)
                {
                    var currentMode = _hid.GetDataForCommand(_deviceRef, GetMode, _inputReportLength,
                        _outputReportLength);
                    var uperCaseCurrentMode = currentMode.ToUpperInvariant();
                    // Checked in order NORMAL, SERVICE, LIMBO; a reply matching none of them
                    // leaves the mode Unknown, so the next read queries the device again.
                    if (uperCaseCurrentMode.Contains(@"NORMAL"))
                    {
                        _lastKnownMode = OperatingModes.Normal;
                    }
                    else if (uperCaseCurrentMode.Contains(@"SERVICE"))
                    {
                        _lastKnownMode = OperatingModes.Service;
                    }
                    else if (uperCaseCurrentMode.Contains(@"LIMBO"))
                    {
                        _lastKnownMode = OperatingModes.Limbo;
                    }
                    else
                    {
                        _lastKnownMode = OperatingModes.Unknown;
                    }
                }

                return _lastKnownMode;
            }
        }
    }
}
