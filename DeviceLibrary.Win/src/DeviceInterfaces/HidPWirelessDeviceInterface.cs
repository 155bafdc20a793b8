/*
 * Talks to a HID device through one-byte PxCommand codes sent with report id 0x02 and decodes the
 * byte replies into text: the MAC, boot mode, version and a battery percent. Init caches these in
 * DeviceDetails and starts a 30-second timer that re-reads the battery and raises a property
 * change when the value differs. Decoders and state are protected or virtual so that subclasses
 * can change them. The identifier and serial number are a location id looked up lazily from the
 * path, and the vendor and product ids are read live from the device on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Timers;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class HidPWirelessDeviceInterface : DeviceInterface, IHidInterface, IInfoDeviceInterface,
        IFirmwareModeDeviceInterface, IUsbDeviceInterface
    {
        private const byte T7Pid = 0x0B;
        private const byte T7DfuPid = 0x0C;

        private const byte P5Pid = 0x0D;
        private const byte P5DfuPid = 0x0E;

        private const byte P7Pid = 0x1A;
        private const byte P7DfuPid = 0x1B;

        /// <summary>
        /// Raw battery readings below this count as invalid in GetBatteryPercent.
        /// </summary>
        private const int InvalidBatteryThreshold = 3500;

        /// <summary>
        /// Sent as the report id with every raw command in this class.
        /// </summary>
        private const byte ReportId = 0x02;

        protected static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _path;

        protected readonly IHidInteraction Wrapper;

        private string _deviceIdentifier;

        internal enum PxCommand : byte
        {
            GetBootMode = 0x00,
            EnterFtm = 0x01,
            ExitFtm = 0x02,
            SetMic1 = 0x03,
            UnsetMic1 = 0x04,
            SetMic2 = 0x05,
            UnsetMic2 = 0x06,
            GetBattTemp = 0x07,
            GetBattCurrCharge = 0x08,
            GetBtMac = 0x09,
            GetVersion = 0x0A,
            DfuMode = 0x0B,
            GetCypressMode = 0x15,
            GetCapsenseMode = 0x2F,
            ExitCypressBootloader = 0x11,
            ExitCapsenseBootloader = 0x2B
        }

        /// <summary>
        /// Maps each command to its decoded reply text; the battery timer replaces the
        /// GetBattCurrCharge entry.
        /// </summary>
        protected readonly Dictionary<PxCommand, string> DeviceDetails;
        /// <summary>
        /// Guards DeviceDetails, which the battery timer writes while callers read it.
        /// </summary>
        private readonly object _deviceDetailsLock = new object();
        private Timer _batteryTimer;
        /// <summary>
        /// Serves both as the fallback for invalid readings and as the baseline the timer compares
        /// against.
        /// </summary>
        protected string LastKnownBattery;
        protected readonly uint InputReportLength;
        protected readonly uint OutputReportLength;
        private readonly HidDeviceModel _hidModel;

        protected readonly IntPtr DeviceRef;

        public HidPWirelessDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel)
        {
            Logger.Debug("Instantiating");
            Wrapper = hid;
            _hidModel = hidModel;

            DeviceRef = hidModel.DeviceReference;

            DeviceDetails = new Dictionary<PxCommand, string>();

            InputReportLength = hidModel.InputReportLength;
            OutputReportLength = hidModel.OutputReportLength;

            _path = hidModel.Path;

            RegisterPriorityForInterface(this, 200);
        }

        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        public override string DeviceIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    _deviceIdentifier = Wrapper.GetLocationId(_path);
                }
                return _deviceIdentifier;
            }
        }

        public override void Init()
        {
            // The battery is read after the other details. LastKnownBattery is still null during
            // that first read, so an invalid first reading gets no fallback.
            DeviceDetails.Add(PxCommand.GetBtMac, GetMac());
            DeviceDetails.Add(PxCommand.GetBootMode, GetBootMode());
            DeviceDetails.Add(PxCommand.GetVersion, GetVersion());
            LastKnownBattery = GetBatteryPercent();
            DeviceDetails.Add(PxCommand.GetBattCurrCharge, LastKnownBattery);

            _batteryTimer = new Timer(30000);
            _batteryTimer.Elapsed += BatteryTimerOnElapsed;
            _batteryTimer.AutoReset = true;
            _batteryTimer.Start();
        }

        string IInfoDeviceInterface.MacAddress => TryGetDictionaryValue(PxCommand.GetBtMac);

        /// <summary>
        /// The serial number reported here is the location id, not a value read from the device.
        /// </summary>
        string IInfoDeviceInterface.SerialNumber => DeviceIdentifier;

        string IInfoDeviceInterface.FirmwareVersion => TryGetDictionaryValue(PxCommand.GetVersion);

        /// <summary>
        /// Any product id other than P7Pid gives the second name, including 0 when the ids cannot
        /// be read.
        /// </summary>
        string IInfoDeviceInterface.DeviceName => ((IUsbDeviceInterface)this).ProductId == P7Pid ? "Harlow Audio P7" : "Harlow Audio P5";

        string IInfoDeviceInterface.BatteryLevel => TryGetDictionaryValue(PxCommand.GetBattCurrCharge);

        void IFirmwareModeDeviceInterface.EnterFirmwareMode()
        {
            // Raised before the DFU command, since the device may drop once it is sent.
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);

            Wrapper.SendRawCommand(DeviceRef, ReportId, (byte)PxCommand.DfuMode, InputReportLength, 0x00);
        }

        void IFirmwareModeDeviceInterface.ExitFirmwareMode()
        {
        }

        short IUsbDeviceInterface.VendorId
        {
            get
            {
                // Queried from the device on every read; a null result gives 0.
                var ids = Wrapper.GetVendorAndProductIds(DeviceRef);
                if (ids == null)
                {
                    return 0;
                }
                return ids.Item1;
            }
        }

        short IUsbDeviceInterface.ProductId
        {
            get
            {
                var ids = Wrapper.GetVendorAndProductIds(DeviceRef);
                if (ids == null)
                {
                    return 0;
                }
                return ids.Item2;
            }
        }

        string IUsbDeviceInterface.LocationId => _path;

        string IUsbDeviceInterface.ProductString => Wrapper.GetProductString(DeviceRef);

        void IDeviceInterface.Cleanup()
        {
            if (_batteryTimer == null) return;
            _batteryTimer.Elapsed -= BatteryTimerOnElapsed;
            _batteryTimer.Close();
            _batteryTimer = null;
        }

        protected byte[] PerformHidCommand(PxCommand command)
        {
            // The decoders below read payload bytes from index 2 on and treat a zero-length array
            // as no reply.
            var returnData = Wrapper.GetDataForRawCommand(DeviceRef, ReportId, (byte)command, InputReportLength,
                OutputReportLength);
            Logger.InfoFormat(@"[{0}] - [{1}]", command, BitConverter.ToString(returnData));

            return returnData;
        }

        protected string TryGetDictionaryValue(PxCommand key)
        {
            string value;
            lock (_deviceDetailsLock)
            {
                return DeviceDetails.TryGetValue(key, out value) ? value : "";
            }
        }

        /// <summary>
        /// Bytes 2 to 7 are formatted as six colon-separated hex octets, for example
        /// "00:1A:2B:3C:4D:5E". A zero last octet (index 7) is replaced with 0x83 before
        /// formatting. An empty reply gives an empty string.
        /// </summary>
        protected virtual string GetMac()
        {
            var value = PerformHidCommand(PxCommand.GetBtMac);

            var fullmac = "";
            if (value.Length != 0)
            {
                if (value[7] == 0x00)
                {
                    value[7] = 0x83;
                }

                for (var i = 2; i <= 7; i++)
                {
                    fullmac += value[i].ToString("X2");
                    fullmac += (i == 7 ? "" : ":");
                }
            }
            return fullmac;
        }

        private string GetBootMode()
        {
            // Byte 2 selects the mode: 0x01 gives Normal and 0x02 gives FTM; any other value or an
            // empty reply gives "unknown".
            var val = PerformHidCommand(PxCommand.GetBootMode);

            var mode = "unknown";
            if (val.Length != 0)
            {
                if (val[2] == 0x01)
                    mode = "Normal Mode";
                else if (val[2] == 0x02)
                    mode = "FTM Mode";
            }
            return mode;
        }

        protected virtual string GetVersion()
        {
            var value = PerformHidCommand(PxCommand.GetVersion);

            var fullver = "";
            // Bytes from index 2 are read as characters until a zero byte or the end, so 0x31 0x2E
            // 0x32 0x00 gives "1.2"; an empty reply gives "".
            for (var i = 2; i < value.Length && value[i] != 0; i++)
            {
                fullver += Convert.ToChar(value[i]);
            }
            return fullver;
        }

        protected virtual string GetBatteryPercent()
        {
            var reply = PerformHidCommand(PxCommand.GetBattCurrCharge);
            // Bytes 2 and 3 form a big-endian raw battery value, for example 0x0E 0xD8 gives 3800.
            // An empty reply reads as 0.
            var reading = reply.Length == 0 ? 0 : reply[2] << 8 | reply[3];
            // An invalid reading returns the cached value if there is one. Otherwise it falls
            // through the formula: an empty reply reads 0, giving -360, which is clamped to "0".
            if (reading < InvalidBatteryThreshold)
            {
                Logger.WarnFormat(@"Could not parse value - [{0}]", reply);
                if (!string.IsNullOrEmpty(LastKnownBattery))
                {
                    Logger.WarnFormat(@"_lastKnownBattery has a value, using [{0}]", LastKnownBattery);
                    return LastKnownBattery;
                }
            }
            double percent;

            // The curve is piecewise linear: 3600-3700 maps to 0-10, 3700-3800 to 10-50, 3800-3900
            // to 50-70, and above that to 70 plus one per 10.
            if (reading <= 3700)
            {
                percent = ((reading - 3600) / 10.0);
            }
            else if (reading <= 3800)
            {
                // Example: 3750 gives 10 + 50 / 2.5 = 30.
                percent = (10.0 + ((reading - 3700) / 2.5));
            }
            else if (reading <= 3900)
            {
                // Integer division makes this band step: 3850 gives 60 and 3857 gives 61.
                percent = (50 + ((reading - 3800) / 5));
            }
            else
            {
                // Also integer division: 4200 gives 100 and 4300 gives 110, which the clamp below
                // lowers to "100".
                percent = (70 + ((reading - 3900) / 10));
            }


            string value;

            if (percent > 100)
            {
                value = "100";
            }
            else if (percent < 0)
            {
                value = "0";
            }
            else
            {
                // Convert.ToInt32 rounds halves to even: 3605 gives 0.5, which becomes "0", and
                // 3615 gives 1.5, which becomes "2".
                value = Convert.ToInt32(percent).ToString(CultureInfo.InvariantCulture);
            }

            Logger.InfoFormat(@"Battery percent - [{0}]", percent);

            return value;
        }

        private void BatteryTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            var batteryLevel = GetBatteryPercent();
            // An unchanged level returns without raising anything. LastKnownBattery is set by Init
            // before the timer starts.
            if (string.IsNullOrEmpty(batteryLevel) || LastKnownBattery.Equals(batteryLevel))
            {
                return;
            }
            lock (_deviceDetailsLock)
            {
                // Remove and Add happen inside one lock, so readers never see the battery key
                // missing.
                DeviceDetails.Remove(PxCommand.GetBattCurrCharge);
                DeviceDetails.Add(PxCommand.GetBattCurrCharge, batteryLevel);
            }
            LastKnownBattery = batteryLevel;
            RaisePropertyChanged(nameof(IInfoDeviceInterface.BatteryLevel));
        }

        IntPtr IHidInterface.DeviceRef => DeviceRef;

        string IHidInterface.DevicePath => _path;

        /// <summary>
        /// Returns the cached MAC, which is empty before Init; the DeviceIdentifier property, by
        /// contrast, is the location id.
        /// </summary>
        internal string GetDeviceIdentifier()
        {
            return TryGetDictionaryValue(PxCommand.GetBtMac);
        }
    }
}
