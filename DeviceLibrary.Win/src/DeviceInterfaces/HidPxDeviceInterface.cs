using System;
using System.Globalization;
using System.Linq;

using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using DeviceLibrary.Win.Hid;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    // ReSharper disable once InconsistentNaming
    internal class HidPxDeviceInterface : HidPWirelessDeviceInterface, ICypressDeviceInterface, IInfoDeviceInterface, IEepromDeviceInterface
    {
        /// <summary>
        /// Every raw command on this interface is sent and read under this one report id.
        /// </summary>
        private const byte ReportId = 0x02;

        private const byte PxPid = 0x21;
        private const byte PxDfuPid = 0x22;
        private const byte PxFtmPid = 0x23;

        private const int PxFwVersionStart = 0x03;
        private const int PxFwVersionLength = 0x05;

        private int _eepromVersion;

        public HidPxDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel) : base(hid, hidModel){}

        /// <summary>
        /// Makes up to five attempts to get a report whose second byte equals expectedResult, and
        /// returns an empty array when none arrives. Callers test Length before indexing.
        /// </summary>
        protected byte[] PerformHidCommand(PxCommand command, ExpectedPxCommandResult expectedResult)
        {
            var result = Wrapper.GetDataForRawCommand(DeviceRef, ReportId, (byte) command, InputReportLength,OutputReportLength);
            const int iterations = 5;

            for (var i = 0; i < iterations; ++i)
            {
                // An empty read is read again, so a later iteration can still see the reply.
                if (result.Length == 0)
                {
                    result = Wrapper.ReadRawCommand(DeviceRef, OutputReportLength);
                    continue;
                }

                // Byte 1 echoes the command, so a report left over from an earlier command is
                // discarded and the next one is read.
                if (result[1] == (byte) expectedResult)
                {
                    Logger.InfoFormat("[{0}] - [{1}]", command, BitConverter.ToString(result));
                    return result;
                }

                Logger.Info("Invalid response received, trying again");
                result = Wrapper.ReadRawCommand(DeviceRef, OutputReportLength);
            }

            // Failed to receive a valid response after trying...
            return new byte[0];
        }

        /// <summary>
        /// Returns six bytes formatted as "AA:BB:CC:DD:EE:FF", or an empty string when the command
        /// fails.
        /// </summary>
        protected override string GetMac()
        {
            var response = PerformHidCommand(PxCommand.GetBtMac, ExpectedPxCommandResult.GetBtMac);

            var mac = string.Empty;
            if (response.Length != 0)
            {
                // The response array is modified in place before formatting, so a MAC ending in 00
                // is reported as ending in 83.
                if (response[7] == 0x00)
                { 
                    // This is hack, but this should never never return a mac address ending in 0x00, turns out both bt and wifi in the HCGA case
                    // are provisioned with the same macaddr, so to provide the uniqueness that is neeeded, we set last byte to 0x83
                    response[7] = 0x83;
                }

                // Bytes 2 to 7 are the six MAC octets, and no separator is added after the last
                // one.
                for (var i = 2; i <= 7; ++i)
                {
                    mac += response[i].ToString("X2");
                    mac += (i == 7) ? string.Empty : ":";
                }
            }

            return mac;
        }

        /// <summary>
        /// Reads an ASCII string that starts at byte 2 and ends at the first zero byte or at the
        /// end of the report.
        /// </summary>
        protected override string GetVersion()
        {
            var response = PerformHidCommand(PxCommand.GetVersion, ExpectedPxCommandResult.GetVersion);

            var version = string.Empty;
            if (response.Length != 0)
            {
                for (var i = 2; i < response.Length; ++i)
                {
                    if (response[i] == 0x00) break;
                    version += Convert.ToChar(response[i]);
                }
            }

            return version;
        }

        #region ICypressDeviceInterface

        bool ICypressDeviceInterface.IsCypressInBootloader()
        {
            var response = PerformHidCommand(PxCommand.GetCypressMode, ExpectedPxCommandResult.GetCypressMode);
            // Byte 1 is already known to be 0x0E from PerformHidCommand; byte 2 being 0x02 marks
            // bootloader mode.
            return response.Length != 0 && (response[1] == (byte) ExpectedPxCommandResult.GetCypressMode && response[2] == 0x02);
        }

        bool ICypressDeviceInterface.IsCapsenseInBootloader()
        {
            var response = PerformHidCommand(PxCommand.GetCapsenseMode, ExpectedPxCommandResult.GetCapsenseMode);
            return response.Length != 0 && (response[1] == (byte) ExpectedPxCommandResult.GetCapsenseMode && response[2] == 0x02);
        }

        // Note: This could somehow be combined with ExitCapsenseBootloader and provide an api called ExitBootLoader, but it goes against what would traditinally be considered encapsulation and clean code
        void ICypressDeviceInterface.ExitCypressBootloader()
        {
            PerformHidCommand(PxCommand.ExitCypressBootloader);
        }

        /// <summary>
        /// Expects a version string of four space-separated fields and returns fields 1 and 2
        /// joined by a space, or an empty string for any other field count.
        /// </summary>
        string ICypressDeviceInterface.CypressFirmwareVersion
        {
            get
            {
                var version = GetVersion();
                // Caches the raw version string in DeviceDetails before it is split.
                DeviceDetails[PxCommand.GetVersion] = version;
                var versions = version.Split(' ');
                return (versions.Length == 4) ? (versions[1] + " " + versions[2]) : string.Empty;
            }
        }

        string ICypressDeviceInterface.CapsenseFirmwareVersion
        {
            get
            {
                var version = GetVersion();
                DeviceDetails[PxCommand.GetVersion] = version;
                var versions = version.Split(' ');
                return (versions.Length == 4) ? versions[3] : string.Empty;
            }
        }

        void ICypressDeviceInterface.ExitCapsenseBootloader()
        {
            PerformHidCommand(PxCommand.ExitCapsenseBootloader);
        }

        #endregion //ICypressDeviceInterface

        #region IInfoDeviceInterface

        /// <summary>
        /// Like the Cypress getters this returns an empty string unless the version string has
        /// four fields.
        /// </summary>
        string IInfoDeviceInterface.FirmwareVersion
        {
            get
            {
                var version = GetVersion();

                var versions = version.Split(' ');
                if (versions.Length != 4) return string.Empty;
                // Field 0 is stripped of its first three characters, and fields 1 to 3 of their
                // first character; all have dots removed. Capsense and EEPROM are padded to 3
                // digits, so an EEPROM version of 7 adds "007".
                var nrf = versions[0].Substring(PxFwVersionStart).Replace(".", string.Empty);
                var hid = versions[1].Substring(1).Replace(".", string.Empty);
                var cypress = versions[2].Substring(1).Replace(".", string.Empty);
                var capsense = versions[3].Substring(1).PadLeft(3, '0');
                // Until PushInEepromVersion is called the EEPROM part is "000".
                var eeprom = _eepromVersion.ToString().PadLeft(3, '0');

                var fwver = nrf + hid + cypress + capsense + eeprom;
                // Stores the composed version, which replaces the raw string cached by the Cypress
                // getters.
                DeviceDetails[PxCommand.GetVersion] = fwver;
                return fwver;
            }
        }

        string IInfoDeviceInterface.DeviceName
        {
            get { return "Northwind PX"; }
        }

        #endregion //IInfoDeviceInterface

        #region IEepromDeviceInterface

        void IEepromDeviceInterface.EnterFTM()
        {
            Wrapper.SendRawCommand(DeviceRef, ReportId, (byte)PxCommand.EnterFtm, InputReportLength, 0x01);
        }
        void IEepromDeviceInterface.ExitFTM()
        {
            Wrapper.SendRawCommand(DeviceRef, ReportId, (byte)PxCommand.ExitFtm, InputReportLength, 0x01);
        }

        bool IEepromDeviceInterface.IsValidEepromVersion()
        {
            // Zero means no EEPROM version has been pushed.
            return _eepromVersion != 0;
        }

        void IEepromDeviceInterface.PushInEepromVersion(int eepromVersion)
        {
            _eepromVersion = eepromVersion;
        }

        #endregion

        /// <summary>
        /// Maps a 16-bit big-endian reading from bytes 2 and 3 across the range 3680 to 4200,
        /// giving a whole-number percent string between 0 and 100.
        /// </summary>
        protected override string GetBatteryPercent()
        {
            var reply = PerformHidCommand(PxCommand.GetBattCurrCharge, ExpectedPxCommandResult.GetBattCurCharge);
            int response; // sometimes this value returns 0x0000, so just ignore it and move on (or use last known percentage)
            if (reply.Length == 0)
            {
                response = 0;
            }
            else
            {
                // Example: bytes 0x0F 0xF0 give 4080, and (4080 - 3680) / 520 * 100 is about 76.9,
                // which becomes "77".
                response = (reply[0x02] << 0x08) | reply[0x03];
            }

            // A zero reading returns the last known battery value when there is one. Otherwise it
            // falls through and is clamped to "0".
            if (response == 0)
            {
                Logger.WarnFormat("Could not parse value - [{0}]", reply);

                // if already have some battery percent value, return this instead
                if (!string.IsNullOrEmpty(LastKnownBattery))
                {
                    Logger.WarnFormat("_lastKnownBattery has a value, using [{0}]", LastKnownBattery);
                    return LastKnownBattery;
                }
            }

            // Our battery value now ranges from 3.68 - 4.20 (this is a mapping from the original 3.00 - 3.60 that it previously was)
            // Update 30-Mar-2016: Since firmware v6c, this value is now a 100% more accurate read
            var percentage = (((response - 3680) / (4200.0 - 3680.0)) * 100);

            string bat;
            // In the case where we will get 'fake' values from Wrapper - just return 0
            if (percentage > 100)
            {
                bat = "100";
            }
            else if (percentage < 0)
            {
                bat = "0";
            }
            else
            {
                // Convert.ToInt32 rounds to the nearest even number on a tie, not truncating.
                bat = (Convert.ToInt32(percentage).ToString(CultureInfo.InvariantCulture));
            }

            Logger.InfoFormat("Battery percent - [{0}]", percentage);
            return bat;
        }

        // ReSharper disable once InconsistentNaming
        internal enum ExpectedPxCommandResult : byte
        {
            GetBattCurCharge        = 0x03,
            GetBtMac                = 0x04,
            GetVersion              = 0x05,
            GetCypressMode          = 0x0E,
            GetCapsenseMode         = 0x27,
        }
   }
}
