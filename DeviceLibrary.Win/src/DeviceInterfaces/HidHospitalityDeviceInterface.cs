/*
 * Drives a hospitality-mode HID device by sending text commands through an IHidInteraction
 * wrapper, keyed by the device handle, path and report lengths copied from the HidDeviceModel at
 * construction. Init reads the Bluetooth MAC, which then serves as DeviceIdentifier. Hospitality
 * commands go through CallHospitalityCommand, which raises HospitalityCommandExecuted with the
 * send result. Max volume is exchanged with callers as a percentage and with the device as one of
 * 32 volume states. Calls that may drop the connection raise the expect-loss notice before
 * sending.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    class HidHospitalityDeviceInterface : DeviceInterface, IHidInterface, IHospitalityDeviceInterface, IHospitalityModeDeviceInterface, IUsbDeviceInterface, IResetDeviceInterface, IEjectDeviceInterface,IServiceModeDeviceInterface, IModeInfoDeviceInterface, IPairedDeviceInterface, ILimboModeDeviceInterface
    {
        #region private members

        /// <summary>
        /// Command text sent as-is to the device; unlike the Commands table, these are sent
        /// directly and raise no HospitalityCommandExecuted event.
        /// </summary>
        private const string MacAddress = "bt1_get_bt_mac";
        private const string LimboMode = "bt1_limbo_mode";
        private const string ServMode = "bt1_serv_mode";
        private const string FactoryReset = "bt1_factory_reset_storage";
        private const string FirmwareVersion = "bt1_get_version";
        private const string UserReset = "bt1_user_reset";

        /// <summary>
        /// Lookup from HospitalityCommand to command text. CallHospitalityCommand appends any
        /// parameters to the text, so SetCustomMaxVolume with "10101010" sends
        /// "bt1_set_pskey[1d2202]10101010". Only six values are mapped; any other command sends
        /// nothing.
        /// </summary>
        private static readonly Dictionary<HospitalityCommand, string> Commands = new Dictionary<HospitalityCommand, string>
                {
                    {HospitalityCommand.EnterHospitality, "bt1_hosp_mode"},
                    {HospitalityCommand.ExitHospitality, "bt1_exit_hosp_mode"},
                    {HospitalityCommand.GetMaxVolume, "bt1_get_pskey[1d2301]"},
                    {HospitalityCommand.SetMaxVolume, "bt1_set_hosp_vol"},
                    {HospitalityCommand.SetCustomMaxVolume, "bt1_set_pskey[1d2202]"},
                    {HospitalityCommand.ResetMaxVolume, "bt1_reset_hosp_vol"},
                };

        private readonly IHidInteraction _hid;
        private readonly HidDeviceModel _hidModel;
        private readonly uint _inputReportLength;
        private readonly uint _outputReportLength;
        private readonly IntPtr _deviceRef;
        private readonly string _path;
        /// <summary>
        /// Filled by Init and returned by DeviceIdentifier; null until then.
        /// </summary>
        private string _macAddress;

        private static readonly Logger.Core.ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region internal implementation of interfaces specific to Hid

        IntPtr IHidInterface.DeviceRef
        {
            get { return _deviceRef; }
        }

        string IHidInterface.DevicePath
        {
            get { return _path; }
        }

        /// <summary>
        /// Set from outside and passed to RaiseExpectLossOfInterfaces before commands that may drop
        /// the connection.
        /// </summary>
        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        #endregion

        #region ModeInfo properties

        /// <summary>
        /// Always reports Hospitality, whatever state the device is actually in.
        /// </summary>
        public OperatingModes CurrentMode
        {
            get
            {
                return OperatingModes.Hospitality;
            }
        }
        #endregion
        #region Ctor

        /// <summary>
        /// Only copies values from the model; no device I/O happens until Init or a command call.
        /// </summary>
        public HidHospitalityDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel)
        {
            _hid = hid;
            _hidModel = hidModel;
            _deviceRef = hidModel.DeviceReference;
            _inputReportLength = hidModel.InputReportLength;
            _outputReportLength = hidModel.OutputReportLength;
            _path = hidModel.Path;
        }

        #endregion

        #region DeviceInterface overrides

        public override string DeviceIdentifier
        {
            //this might be empty until Init is called later on.
            get { return _macAddress; }
        }

        /// <summary>
        /// Queries the MAC through PerformHidCommand, which also logs the reply; if the query
        /// returns nothing, DeviceIdentifier stays empty.
        /// </summary>
        public override void Init()
        {
            _macAddress = PerformHidCommand(MacAddress);
        }
        #endregion

        public event EventHandler<HospitalityCommandEventArgs> HospitalityCommandExecuted;

        /// <summary>
        /// Result stays false when the command has no entry in Commands or the send fails. The
        /// event is raised in both cases, so subscribers see unsupported commands as failures.
        /// </summary>
        private void CallHospitalityCommand(HospitalityCommand command, string parameters = "")
        {
            var result = false;
            if (Commands.ContainsKey(command))
            {
                result = _hid.SendCommand(_deviceRef, Commands[command] + parameters, _inputReportLength);
            }
            if (HospitalityCommandExecuted != null)
            {
                HospitalityCommandExecuted(this, new HospitalityCommandEventArgs { Result = result, Command = command });
            }
        }
        #region HospitalityMode
        /// <summary>
        /// Always true for this device type.
        /// </summary>
        public bool ChangeRequiresRestart { get { return true; } }
        #region IHospitalityDeviceInterface

        /// <summary>
        /// Same 32 used as the scale in GetMaxVolume and SetMaxVolume.
        /// </summary>
        int IHospitalityDeviceInterface.VolumeStates
        {
            get { return 32; }
        }

        /// <summary>
        /// Makes up to two attempts. Each parses the first two characters of the reply as hex and
        /// scales them from 32 states to a percentage, truncating: "10" is 16, giving 50; "0B" is
        /// 11, giving 34.375, returned as 34. A null, short or non-hex reply moves on to the next
        /// attempt.
        /// </summary>
        int IHospitalityDeviceInterface.GetMaxVolume()
        {
            for (var i = 0; i < 2; i++)
            {
                var reply = _hid.GetDataForCommand(_deviceRef, Commands[HospitalityCommand.GetMaxVolume], _inputReportLength, _outputReportLength);
                int volume;
                if (reply != null && reply.Length >= 2 &&
                    int.TryParse(reply.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out volume))
                {
                    //Hospitality v2 (AB1/BT) devices will support 32 volume states

                    //we need to represent this volume as a percentage though so that it is available cross common
                    return (int)((volume/32d) * 100);
                }
            }
            // Reached only after both attempts fail, so callers must handle the exception.
            Logger.Error("Cannot get hospitality max volume from device");
            throw new Exception("Hospitality max volume cannot be read from device");
        }

        void IHospitalityDeviceInterface.SetMaxVolume()
        {
            CallHospitalityCommand(HospitalityCommand.SetMaxVolume);
        }

        /// <summary>
        /// Converts the percentage to a state out of 32 with Math.Round, which rounds halves to
        /// even: 50% gives 16.0, and 5% gives 1.6, which rounds to 2.
        /// </summary>
        void IHospitalityDeviceInterface.SetMaxVolume(int percent)
        {
            //this mean we might loose connection
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);

            //Hospitality v2 (AB1/BT) devices will support 32 volume states

            //this means we get a value out of 100, so cover to out of 32
            var volumeState = (Math.Round((((double) percent)/100)*32d));

            //cast to byte in order to keep two hex digits
            var byteVal = (byte)volumeState;

            // The same state, as two uppercase hex digits, repeated four times: state 16 gives
            // "10101010", and 100% gives state 32 and "20202020".
            var parameter = byteVal.ToString("X2") + byteVal.ToString("X2") + byteVal.ToString("X2") + byteVal.ToString("X2");

            // The custom volume write is sent only after limbo, service and enter-hospitality
            // commands have been sent in this order. Their send results are not checked.
            _hid.SendCommand(_deviceRef, LimboMode, _inputReportLength);
            _hid.SendCommand(_deviceRef, ServMode, _inputReportLength);
            _hid.SendCommand(_deviceRef, Commands[HospitalityCommand.EnterHospitality], _inputReportLength);
            // Gives the device 150 ms after the mode commands before the volume write, which is
            // the only step that reports through HospitalityCommandExecuted.
            Thread.Sleep(150);
            CallHospitalityCommand(HospitalityCommand.SetCustomMaxVolume, parameter);
        }

        void IHospitalityDeviceInterface.ResetMaxVolume()
        {
            CallHospitalityCommand(HospitalityCommand.ResetMaxVolume);
        }

        /// <summary>
        /// EnableBluetooth has no entry in Commands, so nothing is sent and the event reports
        /// Result false; DisableBluetooth below behaves the same.
        /// </summary>
        void IHospitalityDeviceInterface.EnableBluetooth()
        {
            Logger.Warn("Command [EnableBluetooth] could not be executed as device does not support it");
            CallHospitalityCommand(HospitalityCommand.EnableBluetooth);
        }

        void IHospitalityDeviceInterface.DisableBluetooth()
        {
            Logger.Warn("Command [DisableBluetooth] could not be executed as device does not support it");
            CallHospitalityCommand(HospitalityCommand.DisableBluetooth);
        }

        /// <summary>
        /// Only Volume and CustomVolume are reported as supported.
        /// </summary>
        bool IHospitalityDeviceInterface.DoesSupport(HospitalityFeature feature)
        {
            return feature == HospitalityFeature.Volume || feature == HospitalityFeature.CustomVolume;
        }
        #endregion

        #region IHospitalityModeDeviceInterface

        /// <summary>
        /// Only logs; no command reaches the device.
        /// </summary>
        void IHospitalityModeDeviceInterface.EnterHospitalityMode()
        {
            Logger.Debug("Enter Hospitality mode not supported in HidHospitalityDeviceInterface");
        }

        void IHospitalityModeDeviceInterface.ExitHospitalityMode()
        {
            // IsAsleep queries the device. Limbo mode is sent first only when the device answers;
            // an asleep device gets the exit command directly.
            if (!((ILimboModeDeviceInterface)this).IsAsleep)
            {
                _hid.SendCommand(_deviceRef, LimboMode, _inputReportLength);
            }
            CallHospitalityCommand(HospitalityCommand.ExitHospitality);
        }
#endregion
        #endregion

        #region DeviceEject

        public event EventHandler<DeviceEjectEventArgs> DeviceEjected;

        /// <summary>
        /// Only raises DeviceEjected with this device's path; no command is sent to the device.
        /// </summary>
        void IEjectDeviceInterface.Eject(bool returnExpected)
        {
            RaiseDeviceEjected(_path, returnExpected);
        }

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot leave a null delegate to invoke.
        /// </summary>
        private void RaiseDeviceEjected(string path, bool returnExpected)
        {
            var eject = DeviceEjected;
            if (eject != null)
            {
                eject(this, new DeviceEjectEventArgs(path, returnExpected));
            }
        }

        #endregion
        #region HidInterface

        short IUsbDeviceInterface.VendorId
        {
            get { return _hidModel.VendorId; }
        }

        short IUsbDeviceInterface.ProductId
        {
            get { return _hidModel.ProductId; }
        }

        /// <summary>
        /// Returns the HID path, the same value as IHidInterface.DevicePath.
        /// </summary>
        string IUsbDeviceInterface.LocationId
        {
            get { return _hidModel.Path; }
        }

        string IUsbDeviceInterface.ProductString
        {
            get { return _hidModel.ProductString; }
        }

        /// <summary>
        /// Sent without checking the result and, unlike ClearPairedDeviceList, without an
        /// expect-loss notice.
        /// </summary>
        void IResetDeviceInterface.FactoryReset()
        {
            _hid.SendCommand(_deviceRef, FactoryReset, _inputReportLength);
        }

        void IServiceModeDeviceInterface.EnterServiceMode()
        {
            _hid.SendCommand(_deviceRef, ServMode, _inputReportLength);
        }

        void IServiceModeDeviceInterface.ExitServiceMode()
        {
            //there is no specific thing to do here as flushing will simply turn the device off.
            Logger.Debug("ExitServiceMode is not supported in HidHospitalityDeviceInterface");
        }

        #region IPairedDeviceInterface

        bool IPairedDeviceInterface.CanClearPairedDeviceList { get { return true; } }

        /// <summary>
        /// Always null, so callers must not enumerate it without a null check.
        /// </summary>
        IEnumerable<string> IPairedDeviceInterface.PairedDeviceList { get { return null; } }

        /// <summary>
        /// Notifies listeners first, then sends the user reset command.
        /// </summary>
        void IPairedDeviceInterface.ClearPairedDeviceList()
        {
            //this can lead to a lost of communication with devices
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);

            _hid.SendCommand(_deviceRef, UserReset, _inputReportLength);
        }

        #endregion

        #region ILimboModeDeviceInterface

        bool ILimboModeDeviceInterface.IsAsleep
        {
            // Sends a firmware version query on every read; a null or empty reply counts as
            // asleep.
            get { return string.IsNullOrEmpty(_hid.GetDataForCommand(_deviceRef, FirmwareVersion, _inputReportLength, _outputReportLength)); }
        }

        void ILimboModeDeviceInterface.EnterLimboMode()
        {
            _hid.SendCommand(_deviceRef, LimboMode, _inputReportLength);
        }

        #endregion

        #endregion

        /// <summary>
        /// Queries the MAC again on each call and does not update the value cached by Init.
        /// </summary>
        internal string GetDeviceIdentifier()
        {
            return PerformHidCommand(MacAddress);
        }

        /// <summary>
        /// Sends a query command and logs the command with its reply; the reply is returned
        /// unchanged, including null.
        /// </summary>
        private string PerformHidCommand(string command)
        {
            var result = _hid.GetDataForCommand(_deviceRef, command, _inputReportLength, _outputReportLength);
            Logger.InfoFormat("{0} - {1}", command , result);
            return result;
        }

        /// <summary>
        /// Nothing to release here; the handle is not closed by this class.
        /// </summary>
        void IDeviceInterface.Cleanup()
        {
        }
    }
}
