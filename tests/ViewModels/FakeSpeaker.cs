using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;

namespace BluetoothUtility.Tests.ViewModels
{
    /// <summary>
    /// The discoverer a speaker reports through: the test says when interfaces come and go.
    /// </summary>
    internal sealed class FakeDiscoverer : IDeviceInterfaceDiscoverer
    {
        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

        public void StartInterfaceDiscovery()
        {
        }

        public void StopInterfaceDiscovery()
        {
        }

        public void ForceRescan()
        {
        }

        /// <summary>
        /// Reports one at a time, as a discoverer's own thread does, whichever thread the test
        /// reports from.
        /// </summary>
        public void Found(string path, params IDeviceInterface[] interfaces)
        {
            lock (this)
            {
                DidDiscoverDeviceInterface?.Invoke(this, new InterfaceFoundEventArgs(interfaces, Identifier(path)));
            }
        }

        public void Lost(string path, params IDeviceInterface[] interfaces)
        {
            lock (this)
            {
                DidLoseDeviceInterface?.Invoke(this, new InterfaceLostEventArgs(interfaces, Identifier(path)));
            }
        }

        private static IDeviceIdentifier Identifier(string path)
        {
            return new DeviceIdentifier(new Dictionary<string, string> { { "path", path } });
        }
    }

    /// <summary>
    /// A speaker's normal-firmware HID interface: identity, battery, mode, eject, paired list and the
    /// switch into firmware mode, with what the view models asked of it recorded.
    /// </summary>
    internal class FakeSpeaker : DeviceInterface, IInfoDeviceInterface, IUsbDeviceInterface, IModeInfoDeviceInterface,
        IServiceModeDeviceInterface, IEjectDeviceInterface, IPairedDeviceInterface, IFirmwareModeDeviceInterface
    {
        private string _batteryLevel = "50";

        public FakeSpeaker(string path, short productId, string firmwareVersion)
        {
            Path = path;
            ProductId = productId;
            FirmwareVersion = firmwareVersion;
            MacAddress = "00:11:22:aa:bb:cc";
            SerialNumber = "SN1234";
            DeviceName = "Kitchen";
            CurrentMode = OperatingModes.Service;
            PairedDeviceList = new List<string> { "01:02:03:04:05:06", "0a:0b:0c:0d:0e:0f", "FF:FF:FF:FF:FF:FF" };
        }

        public string Path { get; private set; }
        public override string DeviceIdentifier => Path;
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string DeviceName { get; set; }
        public short VendorId => 6581;
        public short ProductId { get; set; }
        public string LocationId => Path;
        public string ProductString => "speaker";
        public OperatingModes CurrentMode { get; set; }
        public bool CanClearPairedDeviceList => true;
        public IEnumerable<string> PairedDeviceList { get; set; }
        public int ServiceModeRequests { get; private set; }
        public bool Ejected { get; private set; }
        public bool Cleared { get; private set; }

        /// <summary>
        /// What the speaker does when asked into firmware mode (re-enumerate in DFU, say).
        /// </summary>
        public Action OnEnterFirmwareMode { get; set; }

        public string BatteryLevel
        {
            get { return _batteryLevel; }
            set
            {
                _batteryLevel = value;
                RaisePropertyChanged("BatteryLevel");
            }
        }

        public event EventHandler<DeviceEjectEventArgs> DeviceEjected;

        public override void Init()
        {
        }

        public void Cleanup()
        {
        }

        public void EnterServiceMode()
        {
            ServiceModeRequests++;
        }

        public void ExitServiceMode()
        {
        }

        public void Eject(bool returnExpected = true)
        {
            Ejected = true;
        }

        public void ClearPairedDeviceList()
        {
            Cleared = true;
        }

        public void EnterFirmwareMode()
        {
            OnEnterFirmwareMode?.Invoke();
        }

        public void ExitFirmwareMode()
        {
        }

        /// <summary>
        /// Tells the manager this speaker's interfaces are about to go (the device resets into DFU).
        /// </summary>
        public void ExpectLoss()
        {
            RaiseExpectLossOfInterfaces(new DeviceIdentifier(new Dictionary<string, string> { { "path", Path } }));
        }
    }

    /// <summary>
    /// The Px chip interface: fixed versions and bootloader answers.
    /// </summary>
    internal sealed class FakeCypress : DeviceInterface, ICypressDeviceInterface
    {
        public override string DeviceIdentifier => "cypress";
        public string CypressFirmwareVersion { get; set; }
        public string CapsenseFirmwareVersion => "1";
        public bool CypressInBootloader { get; set; }

        public override void Init()
        {
        }

        public void Cleanup()
        {
        }

        public bool IsCypressInBootloader() => CypressInBootloader;
        public bool IsCapsenseInBootloader() => false;

        public void ExitCapsenseBootloader()
        {
        }

        public void ExitCypressBootloader()
        {
        }
    }

    /// <summary>
    /// A speaker in DFU (or FTM): its firmware interface hands out itself as the driver, which records
    /// the file it is given and reports what the test tells it to.
    /// </summary>
    internal sealed class FakeDfu : DeviceInterface, IFirmwareDeviceInterface, IFirmwareDriver, IUsbDeviceInterface,
        IFirmwareModeDeviceInterface
    {
        public FakeDfu(short productId)
        {
            ProductId = productId;
        }

        public override string DeviceIdentifier => "dfu";
        public short VendorId => 6581;
        public short ProductId { get; private set; }
        public string LocationId => "dfu";
        public string ProductString => "dfu";
        public string AppliedFile { get; private set; }

        /// <summary>
        /// What the driver does once given the file (progress, the speaker coming back, the verdict).
        /// </summary>
        public Action OnApply { get; set; }

        public event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        public event EventHandler<FirmwareProgressEventArgs> FirmwareProgressChanged;
        public event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        public override void Init()
        {
        }

        public void Cleanup()
        {
        }

        public IFirmwareDriver GetFirmwareDriver() => this;

        public void ApplyFirmware(string path)
        {
            AppliedFile = path;
            if (OnApply != null)
            {
                System.Threading.Tasks.Task.Run(OnApply);
            }
        }

        public void Progress(int percent)
        {
            FirmwareProgressChanged?.Invoke(this, new FirmwareProgressEventArgs(percent));
        }

        public void Succeed()
        {
            FirmwareUpdateSucceeded?.Invoke(this, new FirmwareUpdateSucceededEventArgs());
        }

        public void EnterFirmwareMode()
        {
        }

        public void ExitFirmwareMode()
        {
        }
    }
}
