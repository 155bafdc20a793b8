/*
 * Exposes a serial-port device as a hospitality-mode device. Volume, Bluetooth and mode calls are
 * passed straight to the injected ISerialInteraction. The interactor's SerialCommandExecuted
 * events are re-raised as HospitalityCommandExecuted. The constructor subscribes to the
 * interactor, and Cleanup undoes that subscription and closes it. Identity comes from the
 * interactor's COM port and USB ids, and the reported mode is fixed at Hospitality.
 */
using System;

using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Serial;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class SerialDeviceInterface : DeviceInterface, IHospitalityDeviceInterface, IEjectDeviceInterface, IUsbDeviceInterface, IHospitalityModeDeviceInterface, IModeInfoDeviceInterface
    {
        /// <summary>
        /// Held for the instance's lifetime: subscribed to in the constructor and closed in
        /// Cleanup.
        /// </summary>
        private readonly ISerialInteraction _serialInteractor;

        public SerialDeviceInterface(ISerialInteraction serialInteractor)
        {
            _serialInteractor = serialInteractor;
            _serialInteractor.SerialCommandExecuted += SerialExecuted;
        }

        public override string DeviceIdentifier
        {
            // The COM port name doubles as the identifier, so it is also what Eject reports and
            // what LocationId returns.
            get { return _serialInteractor.ComPort; }
        }

        /// <summary>
        /// Nothing to prepare; the event subscription is already made in the constructor.
        /// </summary>
        public override void Init()
        {
        }

        public void Cleanup()
        {
            // Unsubscribed first, so events raised while the interactor closes are no longer
            // forwarded.
            _serialInteractor.SerialCommandExecuted -= SerialExecuted;
            _serialInteractor.Close();
        }

        /// <summary>
        /// Copies the result and command of each finished serial command into
        /// HospitalityCommandEventArgs and raises them with this interface as sender; with no
        /// listeners the event is dropped.
        /// </summary>
        public void SerialExecuted(object sender, SerialCommandEventArgs e)
        {
            if (HospitalityCommandExecuted != null)
            {
                HospitalityCommandExecuted(this, new HospitalityCommandEventArgs {Result = e.Result, Command = e.Command});
            }
        }

        #region IHospitalityModeDeviceInterface

        void IHospitalityModeDeviceInterface.EnterHospitalityMode()
        {
            _serialInteractor.EnterHospitalityMode();
        }

        void IHospitalityModeDeviceInterface.ExitHospitalityMode()
        {
            _serialInteractor.ExitHospitalityMode();
        }

        #endregion

        #region IHospitalityDeviceInterface

        public event EventHandler<HospitalityCommandEventArgs> HospitalityCommandExecuted;

        //not normally requiring a restart in windows
        public bool ChangeRequiresRestart
        {
            get { return false; }
        }

        int IHospitalityDeviceInterface.VolumeStates
        {
            // Reported as a fixed 0xff, independent of the interactor.
            get { return 0xff; }
        }

        void IHospitalityDeviceInterface.SetMaxVolume()
        {
            _serialInteractor.SetMaxVolume();
        }

        int IHospitalityDeviceInterface.GetMaxVolume()
        {
            return _serialInteractor.GetMaxVolume();
        }

        void IHospitalityDeviceInterface.SetMaxVolume(int percent)
        {
            _serialInteractor.SetMaxVolume(percent);
        }

        void IHospitalityDeviceInterface.ResetMaxVolume()
        {
            _serialInteractor.ResetMaxVolume();
        }

        void IHospitalityDeviceInterface.EnableBluetooth()
        {
            _serialInteractor.EnableBluetooth();
        }

        void IHospitalityDeviceInterface.DisableBluetooth()
        {
            _serialInteractor.DisableBluetooth();
        }

        /// <summary>
        /// Volume, Bluetooth and CustomVolume are supported; any other feature returns false.
        /// </summary>
        bool IHospitalityDeviceInterface.DoesSupport(HospitalityFeature feature)
        {
            switch (feature)
            {
                case HospitalityFeature.Volume:
                    return true;
                case HospitalityFeature.Bluetooth:
                    return true;
                case HospitalityFeature.CustomVolume:
                    return true;
                default:
                    return false;
            }
        }

        #endregion

        #region IEjectDeviceInterface

        public event EventHandler<DeviceEjectEventArgs> DeviceEjected;

        /// <summary>
        /// Only raises DeviceEjected with the COM port and returnExpected; the port itself is not
        /// closed here.
        /// </summary>
        void IEjectDeviceInterface.Eject(bool returnExpected)
        {
            if (DeviceEjected != null) DeviceEjected(this, new DeviceEjectEventArgs(DeviceIdentifier, returnExpected));
        }

        #endregion

        #region IUsbDeviceInterface

        short IUsbDeviceInterface.VendorId
        {
            get { return _serialInteractor.VendorId; }
        }

        short IUsbDeviceInterface.ProductId
        {
            get { return _serialInteractor.ProductId;}
        }

        string IUsbDeviceInterface.LocationId
        {
            get { return _serialInteractor.ComPort; }
        }

        string IUsbDeviceInterface.ProductString
        {
            // No product string is available over serial; callers must catch NotSupportedException
            // or avoid this property.
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region IModeInfoDeviceInterface

        /// <summary>
        /// Always Hospitality, whatever state the device is in.
        /// </summary>
        public OperatingModes CurrentMode
        {
            get { return OperatingModes.Hospitality; }
        }

        #endregion
    }
}
