/*
 * Drives a speaker over serial into the mode named HOSPITALITY, then sends setting commands. Open
 * stores the discovery callback, routes received bytes to BytesReceived and writes the enter
 * command. Replies are sorted by length: over 1000 bytes is system information, 101 to 1000 bytes
 * is factory information, and shorter frames are matched against fixed replies. Before discovery,
 * those frames decide whether the callback fires; afterwards they raise SerialCommandExecuted for
 * the last command written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using global::Logger.Core;

namespace DeviceLibrary.Win.Serial
{
    internal class Zd2bSerial : SerialDevice, ISerialInteraction
    {
        private const string HospitalityMode = "HOSPITALITY";
        private const string HotelMode = "HOTEL";
        private const int SystemInformationMinLength = 1000;

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each entry is the exact frame written. SetCustomMaxVolume holds only a three-byte
        /// header, which SetMaxVolume(int) completes with a level and a checksum.
        /// </summary>
        private static readonly Dictionary<HospitalityCommand, byte[]> _commands = new Dictionary<HospitalityCommand, byte[]>
        {
            {HospitalityCommand.EnterHospitality,   new byte[] {   3,  21, 129, 153}},
            {HospitalityCommand.ExitHospitality,    new byte[] {   3,  21,  10,  34}},
            {HospitalityCommand.SetMaxVolume,       new byte[] {   3,  21,   3,  27}},
            {HospitalityCommand.SetCustomMaxVolume, new byte[] {   4,  21,   4    }},
            {HospitalityCommand.ResetMaxVolume,     new byte[] {   3,  21,   5,  29}},
            {HospitalityCommand.EnableBluetooth,    new byte[] {   3,  21,   2,  26}},
            {HospitalityCommand.DisableBluetooth,   new byte[] {   3,  21,   1,  25}}
        };

        /// <summary>
        /// Replies are matched whole with SequenceEqual, so a frame of any other length or content
        /// matches none of these.
        /// </summary>
        private static readonly byte[] SuccessfulHospitality = new byte[] {4, 21, 0, 0, 25};
        private static readonly byte[] HospitalityRefused = new byte[] {4, 21, 255, 0, 24};
        private static readonly byte[] InvalidFirmware = new byte[] {4, 21, 255, 5, 29};

        /// <summary>
        /// False until a discovery reply arrives; it switches short frames from discovery handling
        /// to command results.
        /// </summary>
        private bool _deviceFound;
        private Action<ISerialInteraction> _discoveredNewDeviceCallback;
        /// <summary>
        /// Only the latest written command is kept, so a reply is attributed to whichever command
        /// was written last.
        /// </summary>
        private HospitalityCommand _previousCommand;

        public event EventHandler<SerialCommandEventArgs> SerialCommandExecuted;

        public short VendorId { get; set; }
        public short ProductId { get; set; }
        public string ComPort { get; set; }

        /// <summary>
        /// A percentage derived from the device's reported level; it stays 100 until such a report
        /// is parsed.
        /// </summary>
        private int _maxVolume = 100;

        public Zd2bSerial(string comPort, short vendorId, short productId) : base(comPort)
        {
            ComPort = comPort;
            VendorId = vendorId;
            ProductId = productId;
        }

        /// <summary>
        /// Handles one DataReceived burst. Marker lines are read as name=value, taking the text
        /// after the first '=' up to any further '='. The mode comparisons are case-sensitive.
        /// </summary>
        private void BytesReceived(byte[] data)
        {
            var speakerMode = "UNKNOWN";
            var firmware = "0.0.0";
            if (data.Length > SystemInformationMinLength)
            {
                var systemInformation = Encoding.UTF8.GetString(data);
                Logger.DebugFormat("Device System Information:\n{0}", systemInformation);
                var systemInformationLines = systemInformation.Split('\n');
                foreach (var line in systemInformationLines)
                {
                    if (line.Contains("specialModeActive"))
                    {
                        speakerMode = line.Split('=')[1].Trim();
                        Logger.DebugFormat("Current speaker mode: {0}", speakerMode);
                    }
                    else if (line.Contains("ZD2B version "))
                    {
                        // Skips the 13-character "ZD2B version " prefix and assumes the marker
                        // starts the line.
                        firmware = line.Substring(13);
                        Logger.Info("Speaker is on firmware: " + firmware);
                    }
                    else if (line.Contains("i8MaxVolumeLevel"))
                    {
                        var maxVolume = int.Parse(line.Split('=')[1].Trim());
                        // The integer cast truncates: a level of 33 gives 100, and 20 gives 60
                        // (from 60.6).
                        _maxVolume = (int) ((maxVolume/33.0)*100.0);
                        Logger.Debug($"Current speaker max volume:\n{_maxVolume}");
                    }
                }
                // An exact HOSPITALITY, or any mode starting with HOTEL, counts as already set,
                // and the callback fires without anything being written.
                if (speakerMode == HospitalityMode || speakerMode.StartsWith(HotelMode))
                {
                    Logger.Info("Device already in Hospitality mode");
                    _discoveredNewDeviceCallback.Invoke(this);
                    _deviceFound = true;
                    return;
                }

                // Blocks the receiving thread for 3 seconds before writing the enter command; its
                // reply comes back through this method as a short frame.
                Thread.Sleep(3000);
                Logger.Info("Pushing device to Hospitality mode");
                WriteCommand(HospitalityCommand.EnterHospitality);
                return;
            }

            // Data of 101 to 1000 bytes only updates the max volume; mode and discovery are left
            // as they were.
            if (data.Length > 100)
            {
                Logger.Debug("Factory key status received from device");
                var systemInformation = Encoding.UTF8.GetString(data);
                Logger.DebugFormat("Device Factory Information:\n{0}", systemInformation);
                var systemInformationLines = systemInformation.Split('\n');
                foreach (var line in systemInformationLines)
                {
                    if (line.Contains("i8MaxVolumeLevel"))
                    {
                        var maxVolume = int.Parse(line.Split('=')[1].Trim());
                        _maxVolume = (int)((maxVolume / 33.0) * 100.0);
                        Logger.Debug($"Current speaker max volume:\n{_maxVolume}");
                    }
                }
                return;
            }

            // After discovery, every short frame other than the success reply is reported as a
            // failure of _previousCommand.
            if (_deviceFound)
            {
                if (data.SequenceEqual(SuccessfulHospitality))
                {
                    Logger.Info($"Successfully sent Hospitality command {_previousCommand}");
                    SerialCommandExecuted?.Invoke(this,
                        new SerialCommandEventArgs {Command = _previousCommand, Result = true});
                }
                else
                {
                    Logger.Info($"Failed to send Hospitality command {_previousCommand}");
                    SerialCommandExecuted?.Invoke(this,
                        new SerialCommandEventArgs {Command = _previousCommand, Result = false});
                }
                return;
            }
            // Before discovery, success and refusal both count as discovered. The firmware reply
            // only logs, and any other frame is ignored.
            if (data.SequenceEqual(SuccessfulHospitality))
            {
                Logger.Info("Successfully changed to Hospitality mode");
                _discoveredNewDeviceCallback.Invoke(this);
                _deviceFound = true;
            }
            else if (data.SequenceEqual(HospitalityRefused))
            {
                Logger.Info("Device already in Hospitality mode");
                _discoveredNewDeviceCallback.Invoke(this);
                _deviceFound = true;
            }
            else if (data.SequenceEqual(InvalidFirmware))
            {
                Logger.Info("Speaker is on incompatible firmware: " + firmware);
            }
        }

        /// <summary>
        /// The callback fields are set before the write, so the reply, which arrives on another
        /// thread, already has a handler. _previousCommand starts as the enter command.
        /// </summary>
        bool ISerialInteraction.Open(Action<ISerialInteraction> callback)
        {
            _discoveredNewDeviceCallback = callback;
            BytesReceivedCallback = BytesReceived;
            _previousCommand = HospitalityCommand.EnterHospitality;
            return Open(_commands[HospitalityCommand.EnterHospitality]);
        }

        void ISerialInteraction.Close()
        {
            Dispose();
        }

        void ISerialInteraction.EnterHospitalityMode()
        {
            WriteCommand(HospitalityCommand.EnterHospitality);
        }

        void ISerialInteraction.ExitHospitalityMode()
        {
            WriteCommand(HospitalityCommand.ExitHospitality);
        }

        void ISerialInteraction.SetMaxVolume()
        {
            WriteCommand(HospitalityCommand.SetMaxVolume);
        }

        void ISerialInteraction.ResetMaxVolume()
        {
            WriteCommand(HospitalityCommand.ResetMaxVolume);
        }

        void ISerialInteraction.EnableBluetooth()
        {
            WriteCommand(HospitalityCommand.EnableBluetooth);
        }

        void ISerialInteraction.DisableBluetooth()
        {
            WriteCommand(HospitalityCommand.DisableBluetooth);
        }

        /// <summary>
        /// For example, 50 percent gives 127.5, cast to level 127, and 100 gives 255. The trailing
        /// zero is replaced by the byte sum of the other four bytes, which wraps modulo 256 in byte
        /// arithmetic.
        /// </summary>
        void ISerialInteraction.SetMaxVolume(int percent)
        {
            var level = (byte)((percent / 100.0) * 255.0);
            var command = new[]
            {_commands[HospitalityCommand.SetCustomMaxVolume][0], _commands[HospitalityCommand.SetCustomMaxVolume][1],_commands[HospitalityCommand.SetCustomMaxVolume][2],level, (byte) 0};
            byte checkSum = 0;
            foreach (var c in command)
            {
                checkSum += c;
            }
            command[4] = checkSum;
            _previousCommand = HospitalityCommand.SetCustomMaxVolume;
            // As in WriteCommand, only a write failure is reported here.
            var success = Write(command);
            if (!success)
            {
                SerialCommandExecuted?.Invoke(this, new SerialCommandEventArgs {Command = _previousCommand, Result = false});
            }
        }

        /// <summary>
        /// A successful write only means the bytes were sent. The device's verdict arrives later
        /// through BytesReceived, which reports it against _previousCommand.
        /// </summary>
        private void WriteCommand(HospitalityCommand command)
        {
            _previousCommand = command;
            var success = Write(_commands[command]);

            if (!success)
            {
                SerialCommandExecuted?.Invoke(this, new SerialCommandEventArgs {Command = command, Result = false});
            }
        }

        /// <summary>
        /// Returns the cached percentage without querying the device.
        /// </summary>
        int ISerialInteraction.GetMaxVolume()
        {
            return _maxVolume;
        }
    }
}
