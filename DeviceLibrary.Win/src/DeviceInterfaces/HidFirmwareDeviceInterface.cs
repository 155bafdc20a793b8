/*
 * Represents a HID device that is in firmware-update mode. CurrentMode always reports Dfu, the USB
 * ids come from the model, and GetFirmwareDriver hands out a HidFirmwareDriver wired to this
 * interface's retain and expect-loss callbacks. The identifier is a location id looked up lazily
 * from the device path. Leaving firmware mode raises an expect-loss event and then sends a feature
 * report.
 */
using System;
using System.Reflection;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class HidFirmwareDeviceInterface : DeviceInterface, IHidInterface, IFirmwareDeviceInterface,
        IFirmwareModeDeviceInterface, IUsbDeviceInterface, IModeInfoDeviceInterface
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IHidInteraction _hid;
        private readonly HidDeviceModel _hidModel;
        private readonly IFirmwareDriverFactory _driverFactory;
        private readonly IntPtr _deviceRef;
        private readonly string _path;

        public HidFirmwareDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel, IFirmwareDriverFactory driverFactory)
        {
            Logger.Debug(@"Instantiating");
            _hid = hid;
            _hidModel = hidModel;
            _driverFactory = driverFactory;
            _deviceRef = hidModel.DeviceReference;
            _path = hidModel.Path;

            // Priority 300, above the 200 that the normal-mode interfaces register.
            RegisterPriorityForInterface(this, 300);
        }

        public DeviceIdentifier DeviceIdentifierModel { get; set; }

        private string _deviceIdentifier;
        public override string DeviceIdentifier
        {
            get
            {
                // The lookup is repeated on every read for as long as it returns null or empty.
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    _deviceIdentifier = _hid.GetLocationId(_path);
                }
                return _deviceIdentifier;
            }
        }

        public override void Init()
        {
        }

        public IFirmwareDriver GetFirmwareDriver()
        {
            // The factory result is cast to HidFirmwareDriver, so a driver of any other type
            // throws InvalidCastException. The callbacks let the driver raise RetainDevice and
            // ExpectLossOfInterfaces through this interface.
            var driver = _driverFactory.GetFirmwareDriver<HidFirmwareDriver>(DeviceIdentifier);
            ((HidFirmwareDriver)driver).RetainDeviceAction = RaiseRetainDevice;
            ((HidFirmwareDriver)driver).ExpectLossOfDeviceAction = RaiseExpectLossOfInterfaces;
            ((HidFirmwareDriver)driver).BcdVersion = _hidModel.BcdVersion;
            ((HidFirmwareDriver)driver).DeviceIdentifierModel = DeviceIdentifierModel;
            return driver;
        }

        void IFirmwareModeDeviceInterface.EnterFirmwareMode()
        {
        }

        void IFirmwareModeDeviceInterface.ExitFirmwareMode()
        {
            // Raised before the report is sent, since the interface may be lost once the report is
            // sent.
            RaiseExpectLossOfInterfaces(DeviceIdentifierModel);
            _hid.SendFeatureReport(_deviceRef, 0x03, 0xFF);
        }

        short IUsbDeviceInterface.VendorId => _hidModel.VendorId;

        short IUsbDeviceInterface.ProductId => _hidModel.ProductId;

        string IUsbDeviceInterface.LocationId => _hidModel.Path;

        string IUsbDeviceInterface.ProductString => _hidModel.ProductString;

        IntPtr IHidInterface.DeviceRef => _deviceRef;

        string IHidInterface.DevicePath => _path;

        void IDeviceInterface.Cleanup()
        {
            // no clean up required at this point
        }

        public OperatingModes CurrentMode => OperatingModes.Dfu;
    }
}
