/*
 * Watches for HID device interfaces whose paths carry VID_19B5 and one of the listed product IDs,
 * opens each one, builds a device interface object for it and raises DidDiscoverDeviceInterface or
 * DidLoseDeviceInterface. Starting discovery hooks the window procedure and registers for
 * device-change broadcasts. An arrival message or ForceRescan runs a full scan on the thread pool:
 * SetupDi enumeration and usage-page probing pick candidate paths, a WMI Win32_PnPEntity query
 * gates them, and ConfirmDeviceFound routes each path by product ID to a Create method. A removal
 * message is matched against known interface paths and tears that device down. Found devices live
 * in _hidDeviceInterfaces, while ejected paths, retained devices and stored EEPROM values shape
 * later arrivals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.Tools;
using Logger.Core;
using System.Management;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    /// <summary>
    /// Keeps one list of interfaces per device identifier. Every Create method puts a single
    /// interface in its list, and removal drops the whole entry at once.
    /// </summary>
    public class HidDeviceInterfaceDiscoverer : IDeviceInterfaceDiscoverer
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The same class GUID is used to register for broadcasts and to enumerate present
        /// interfaces, so both see the same interface class.
        /// </summary>
        private const string HidGuid = "4D1E55B2-F16F-11CF-88CB-001111000030";

        /// <summary>
        /// Product IDs are single bytes. Matching formats them as four uppercase hex digits, so
        /// 0x0B is searched for as 000B inside a device path.
        /// </summary>
        private const byte T7Pid = 0x0B;
        private const byte T7DfuPid = 0x0C;
        /// <summary>
        /// _normalPids, _dfuPids and _ftmPids together make up every product ID that discovery
        /// accepts. The first two are also handed to the interaction factory.
        /// </summary>
        private readonly byte[] _normalPids = { T7Pid, P5Pid, P7Pid, PxPid, MobileProPid, CommuterPid, BusinessClassPid, VersatilityPid };
        private readonly byte[] _dfuPids = { T7DfuPid, P5DfuPid, P7DfuPid, PxDfuPid };
        private const byte P5Pid = 0x0D;
        private const byte P5DfuPid = 0x0E;
        private const byte P7Pid = 0x1A;
        private const byte P7DfuPid = 0x1B;
        private const byte PxPid = 0x21;
        private const byte PxDfuPid = 0x22;
        private const byte PxFtmPid = 0x23;
        private const byte MobileProPid = 0x24;
        private const byte CommuterPid = 0x26;
        private const byte BusinessClassPid = 0x25;
        private const byte VersatilityPid = 0x27;

        /// <summary>
        /// _sharePids is only passed to the interaction factory, _ftmPids also goes to the Px
        /// interaction, and _rpcPids picks which paths get the RPC usage-page probe.
        /// </summary>
        private readonly byte[] _sharePids = { PxPid, PxDfuPid, PxFtmPid, MobileProPid, CommuterPid, BusinessClassPid, VersatilityPid };
        private readonly byte[] _ftmPids = {PxFtmPid};
        private readonly byte[] _rpcPids = { MobileProPid, CommuterPid, BusinessClassPid, VersatilityPid };

        /// <summary>
        /// The report ID is used for the raw command sent to an FTM-mode Px device. During probing
        /// the usage pages are compared with the third capability value: Px, P5 and P7 paths need
        /// PxUsagePage, and RPC paths need RpcUsagePage.
        /// </summary>
        private const byte PxReportId = 0x02;
        private const ushort PxUsagePage = 0xFFA0;
        private const ushort RpcUsagePage = 0xFF01;
        private readonly IHwnd _windowSource;

        /// <summary>
        /// Adds and removes of entries take _modifyLock. The Any lookups in the Create methods and
        /// the reads in ConfirmDeviceLost do not.
        /// </summary>
        private readonly Dictionary<IDeviceIdentifier, List<IDeviceInterface>> _hidDeviceInterfaces;
        /// <summary>
        /// Maps a location ID to the integer read from an FTM-mode Px device. The value is held
        /// until the next normal-mode Px arrival at that location consumes it.
        /// </summary>
        private readonly Dictionary<string, int> _locationToEeprom;
        /// <summary>
        /// Filled and emptied by the static RetainDeviceNotification event. Only its count is read,
        /// to skip the FTM and EEPROM steps while any device is retained.
        /// </summary>
        private readonly List<IDeviceIdentifier> _retainedDevices;

        /// <summary>
        /// Registration handle returned when discovery starts and passed back to
        /// UnregisterDeviceNotification when it stops.
        /// </summary>
        private IntPtr _notificationHandle;

        /// <summary>
        /// _lock serializes model building and the Create calls in ConfirmDeviceFound, because
        /// every arrival scan and forced rescan runs as its own thread-pool task. _modifyLock
        /// guards only dictionary changes and the removal snapshot.
        /// </summary>
        private readonly object _lock = new object();
        private readonly object _modifyLock = new object();

        private readonly INativeMethods _nativeMethods;
        private readonly IHidInteractionFactory _hidInteractionFactory;
        private readonly IDeviceInterfaceFactory _interfaceFactory;
        /// <summary>
        /// Holds paths of devices that reported an eject with an expected return. The next
        /// ConfirmDeviceFound for such a path closes its handle, removes the path and adds nothing.
        /// </summary>
        private readonly List<string> _ejectedDevices;

        public HidDeviceInterfaceDiscoverer(IHwnd hwndWrapper, INativeMethods nativeMethods, IHidInteractionFactory hidInteractionFactory, IDeviceInterfaceFactory interfaceFactory)
        {
            _windowSource = hwndWrapper;
            _nativeMethods = nativeMethods;
            _hidInteractionFactory = hidInteractionFactory;
            _interfaceFactory = interfaceFactory;
            _hidDeviceInterfaces = new Dictionary<IDeviceIdentifier, List<IDeviceInterface>>();
            _locationToEeprom= new Dictionary<string, int>();
            _retainedDevices = new List<IDeviceIdentifier>();
            _ejectedDevices = new List<string>();
            // The subscription is to a static event, so notifications from any DeviceInterface
            // reach this instance.
            DeviceInterface.RetainDeviceNotification += OnRetainDeviceNotification;
        }

        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

        /// <summary>
        /// The identifier is added or removed only when the list disagrees with args.Retain, so
        /// repeated notifications with the same value leave at most one entry. List.Contains relies
        /// on the identifier's equality.
        /// </summary>
        private void OnRetainDeviceNotification(object sender, RetainDeviceEventArgs args)
        {
            Logger.Debug($"Retain device has been called with value of {args.Retain}");
            if (_retainedDevices.Contains(args.DeviceIdentifier) && args.Retain == false)
            {
                _retainedDevices.Remove(args.DeviceIdentifier);
            }
            else if (!_retainedDevices.Contains(args.DeviceIdentifier) && args.Retain)
            {
                _retainedDevices.Add(args.DeviceIdentifier);
            }
        }

        /// <summary>
        /// The hook is added before registration so that broadcasts which follow reach
        /// WindowEventReceiver. No scan runs here; devices already present are picked up on the
        /// first arrival message or on ForceRescan.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StartInterfaceDiscovery()
        {
            Logger.Info("Starting interface discovery");
            _windowSource.AddHook(WindowEventReceiver);

            var oDataInterface = new NativeMethods.DevBroadcastDeviceinterface
            {
                DeviceType = NativeMethods.DbtDevtypDeviceinterface,
                Reserved = 0,
                ClassGuid = new Guid(HidGuid),
                Name = 0
            };

            // Size is set after the initializer because Marshal.SizeOf needs the struct value. The
            // unmanaged buffer only has to live through the RegisterDeviceNotification call, so it
            // is freed right after.
            oDataInterface.Size = Marshal.SizeOf(oDataInterface);
            var ptr = Marshal.AllocHGlobal(oDataInterface.Size);
            Marshal.StructureToPtr(oDataInterface, ptr, true);

            _notificationHandle = _nativeMethods.RegisterDeviceNotification(_windowSource.Handle, ptr, NativeMethods.DeviceNotifyWindowHandle);
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// Undoes StartInterfaceDiscovery by unregistering with the stored handle and then removing
        /// the hook. Interfaces already found stay in the dictionary and no lost events are raised.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StopInterfaceDiscovery()
        {
            Logger.Info("Stopping interface discovery");
            _nativeMethods.UnregisterDeviceNotification(_notificationHandle);
            _windowSource.RemoveHook(WindowEventReceiver);
        }

        /// <summary>
        /// Runs the same scan as a device arrival on the thread pool and returns at once. Devices
        /// already known are logged as old, and their fresh handles are closed in the Create
        /// methods.
        /// </summary>
        void IDeviceInterfaceDiscoverer.ForceRescan()
        {
            Task.Run(() =>
            {
                Logger.Info("Forcing a rescan");
                HidDeviceArrived();
            });
        }

        /// <summary>
        /// Every message except device change is ignored. Arrivals start a full scan on a
        /// thread-pool task, which keeps enumeration, WMI and HID I/O off the window thread.
        /// Removals are handled on the calling thread, while lParam's broadcast structure is read
        /// during the message.
        /// </summary>
        private void WindowEventReceiver(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam)
        {
            if (msg != NativeMethods.WmDevicechange)
            {
                return;
            }

            switch (wparam.ToInt32())
            {
                case NativeMethods.DbtDeviceArrival:
                    Task.Run(() =>
                    {
                        HidDeviceArrived();
                    });
                    break;
                case NativeMethods.DbtDeviceRemoveComplete:
                    HidDeviceLeft(lparam);
                    break;
            }
        }

        /// <summary>
        /// A scan covers every present supported path, not only the one that arrived. A device that
        /// is already known is therefore rebuilt and then dropped by its Create method as a
        /// duplicate.
        /// </summary>
        private void HidDeviceArrived()
        {
                // Every supported path comes back from the enumeration. The WMI pass below then
                // only decides whether those paths get confirmed.
                var supportedDevicePaths = GetSupportedDevicePaths();
                // When there are no candidate paths, the WMI query is skipped entirely.
                if (supportedDevicePaths.Count > 0)
                {
                    // Queries every PnP entity on the local machine, but only HardwareID and
                    // ConfigManagerErrorCode are read.
                    ManagementScope Scope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\CIMV2");

                    ObjectQuery Query = new SelectQuery("SELECT HardwareID,ConfigManagerErrorCode FROM Win32_PnPEntity");

                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, Query);

                    List<string> deviceList = new List<string>();
                    using (Searcher)
                    using (ManagementObjectCollection Queryresults = Searcher.Get())
                    foreach (ManagementObject WmiDevice in Queryresults)
                    {
                        
                        var hardwareIds = (string[])WmiDevice["HardwareID"];

                        if (hardwareIds != null && hardwareIds.Length > 0)
                        {
                            // An error code of 0 means the PnP entity reports no problem. Any
                            // other value is logged, and that entry confirms nothing.
                            var ConfigManagerErrorCode = (UInt32)WmiDevice.Properties["ConfigManagerErrorCode"].Value;
                            // An entry matches when any of its hardware IDs contains VID_19B5&PID_
                            // followed by a listed product ID in four hex digits, for example
                            // VID_19B5&PID_0021 for PxPid. Once one matching entry is healthy,
                            // every candidate path is confirmed, not only the paths belonging to
                            // that entry.
                            var matches =
                                hardwareIds.Where(
                                    hardware => _normalPids.Any(pid => hardware.Contains($"VID_19B5&PID_{pid:X4}")) || _dfuPids.Any(pid => hardware.Contains($"VID_19B5&PID_{pid:X4}")) || _ftmPids.Any(pid => hardware.Contains($"VID_19B5&PID_{pid:X4}"))).Any();
                            if (matches)
                            {
                                if (ConfigManagerErrorCode == 0)
                                {
                                    // deviceList keeps the confirmed paths. So however many
                                    // matching healthy PnP entries exist, ConfirmDeviceFound runs
                                    // once per path and arrival.
                                    foreach (var supportedDevicePath in supportedDevicePaths.Where(path => !deviceList.Contains(path)))
                                    {
                                        Logger.Info("HID Device found in correct state");
                                        deviceList.Add(supportedDevicePath);
                                        ConfirmDeviceFound(supportedDevicePath);
                                    }
                                }
                                else
                                {
                                    Logger.WarnFormat("HID Device found in non normal State:{0}", ConfigManagerErrorCode);
                                }
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Does nothing when lParam names no path held by a known interface.
        /// </summary>
        private void HidDeviceLeft(IntPtr lParam)
        {
            IDeviceIdentifier deviceId;
            if (IsLostDeviceKnown(lParam, out deviceId))
            {
                ConfirmDeviceLost(deviceId);
            }
        }

        /// <summary>
        /// Opens the path, reads capabilities and IDs, builds the HidDeviceModel and hands it to
        /// the Create method chosen by product ID. Once handed over, the handle travels with the
        /// model and its interface; the early returns before that point either close it or never
        /// had one.
        /// </summary>
        private void ConfirmDeviceFound(string path)
        {
            // The path test uses the bare hex IDs 0021, 0022 and 0023. Px, Px DFU and Px FTM paths
            // therefore get the Px interaction, which also receives _ftmPids.
            byte[] px = { PxPid, PxDfuPid, PxFtmPid };

            var hidInteractor = px.Any(pid => path.Contains($"{pid:X4}")) ? 
                _hidInteractionFactory.GetPxHidInteraction(_normalPids, _dfuPids, _sharePids, _ftmPids) : 
                _hidInteractionFactory.GetHidInteraction(_normalPids, _dfuPids, _sharePids);

            // The handle is checked before the ejected-path test. The ejected branch closes it
            // before returning.
            var deviceHandle = hidInteractor.CreateDeviceHandle(path);
            if (deviceHandle == IntPtr.Zero)
            {
                Logger.Error("Could not create a device handle");
                return;
            }

            if (_ejectedDevices.Contains(path))
            {
                _ejectedDevices.Remove(path);
                Logger.Info("Ejected device found, not adding");
                _nativeMethods.CloseHandle(deviceHandle);
                return;
            }

            // Item1 and Item2 of the capabilities are copied into the model as the input and
            // output report lengths.
            var caps = hidInteractor.GetCapabilities(deviceHandle);

            var deviceIds = hidInteractor.GetVendorAndProductIds(deviceHandle);
            if (deviceIds == null || caps == null)
            {
                Logger.Error("Could not acquire the report or vendor/product ids");
                _nativeMethods.CloseHandle(deviceHandle);
                return;
            }
            // Everything from here to the Create call runs under _lock. Two concurrent scans
            // therefore cannot both pass a Create method's duplicate check for the same device.
            lock (_lock)
            {
                var hidModel = new HidDeviceModel
                {
                    DeviceReference = deviceHandle,
                    InputReportLength = caps.Item1,
                    OutputReportLength = caps.Item2,
                    VendorId = deviceIds.Item1,
                    ProductId = deviceIds.Item2,
                    BcdVersion = hidInteractor.GetBcdVersion(deviceHandle),
                    Path = path,
                    ProductString = hidInteractor.GetProductString(deviceHandle)
                };

                switch (hidModel.ProductId)
                {
                    case T7Pid:
                        // A T7 is asked for its mode. A reply containing HOSPITALITY in any letter
                        // case, such as hospitality_mode, selects the hospitality interface, and
                        // any other reply selects the info interface.
                        var result = hidInteractor.GetDataForCommand(deviceHandle, "bt1_get_mode", caps.Item1, caps.Item2);
                        if (result.ToUpperInvariant().Contains("HOSPITALITY"))
                        {
                            CreateHospitalityT7(hidInteractor, hidModel);
                        }
                        else
                        {
                            CreateInfoT7(hidInteractor, hidModel);
                        }
                        break;
                    // All four DFU product IDs share one firmware interface type.
                    case T7DfuPid:
                    case P5DfuPid:
                    case P7DfuPid:
                    case PxDfuPid:
                        CreateDfu(hidInteractor, hidModel);
                        break;
                    case P5Pid:
                    case P7Pid:
                        CreateInfoPWireless(hidInteractor, hidModel);
                        break;
                    case PxPid:
                    case PxFtmPid:
                        CreateInfoPx(hidInteractor, hidModel);
                        break;
                    // MobilePro, BusinessClass, Commuter and Versatility cover the whole RPC PID
                    // list.
                    case MobileProPid:
                    case BusinessClassPid:
                    case CommuterPid:
                    case VersatilityPid:
                        CreateInfoRpc(hidInteractor, hidModel);
                        break;
                }
            }
        }

        /// <summary>
        /// Calls Cleanup on every interface in the entry. It closes handles only until one close
        /// succeeds; a failing close is logged and retried with the next interface's handle. The
        /// entry is then removed and DidLoseDeviceInterface fires with all the cleaned interfaces.
        /// A null list leaves the entry in place and fires nothing.
        /// </summary>
        private void ConfirmDeviceLost(IDeviceIdentifier deviceId)
        {
            if (!_hidDeviceInterfaces.ContainsKey(deviceId))
            {
                return;
            }
            var lostDeviceInterfaces = _hidDeviceInterfaces[deviceId];

            if (lostDeviceInterfaces != null)
            {
                var interfacesToRemove = new List<IDeviceInterface>();

                var handleClosed = false;

                foreach (var deviceInterface in lostDeviceInterfaces)
                {
                    deviceInterface.Cleanup();
                    var handle = ((IHidInterface)deviceInterface).DeviceRef;
                    if (!handleClosed)
                    {
                        Logger.InfoFormat("Closing device handle for - {0}", deviceId);
                        try
                        {
                            _nativeMethods.CloseHandle(handle);
                            handleClosed = true;
                        }
                        catch (Exception e)
                        {
                            Logger.ErrorFormat("Could not close device handle - [{0}]", e);
                        }
                    }
                    interfacesToRemove.Add(deviceInterface);
                    lock (_modifyLock)
                    {
                        _hidDeviceInterfaces.Remove(deviceId);
                    }
                }

                CallDidLoseDeviceInterface(interfacesToRemove, deviceId);
            }
        }

        /// <summary>
        /// The handler unsubscribes on the first eject event, so each subscription yields one
        /// notice. Only ejects that expect the device back mark its path to be skipped on the next
        /// arrival.
        /// </summary>
        private void OnDeviceEjected(object sender, DeviceEjectEventArgs e)
        {
            var deviceInterface = (IEjectDeviceInterface) sender;
            deviceInterface.DeviceEjected -= OnDeviceEjected;
            if (e.ExpectedReturn)
            {
                _ejectedDevices.Add(e.Path);
            }
        }

        /// <summary>
        /// DFU devices are keyed only by a path entry that holds the interface's DeviceIdentifier,
        /// and no Init call or eject subscription is made. A duplicate cleans up the new interface
        /// and closes its handle, and the existing entry is kept.
        /// </summary>
        private void CreateDfu(IHidInteraction hidInteractor, HidDeviceModel hidModel)
        {
            Logger.Info("DFU Device found");
            var deviceInterface = (HidFirmwareDeviceInterface)_interfaceFactory.Create<HidFirmwareDeviceInterface>(hidInteractor, hidModel);
            var deviceId = deviceInterface.DeviceIdentifier;

            if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(deviceId)))
            {
                var deviceInterfaces = new List<IDeviceInterface>{ deviceInterface};
                var identifer = new DeviceIdentifier(new Dictionary<string, string>{ { "path", deviceId} });
                deviceInterface.DeviceIdentifierModel = identifer;
                lock (_modifyLock)
                {
                    _hidDeviceInterfaces.Add(identifer, deviceInterfaces);
                }
                CallDidDiscoverDeviceInterface(deviceInterfaces, identifer);
            }
            else
            {
                IDeviceInterface temp = deviceInterface;
                temp.Cleanup();
                _nativeMethods.CloseHandle(hidModel.DeviceReference);
                Logger.Warn("Old firmware device interface found");
            }
        }
        /// <summary>
        /// The identifier is read before Init and checked against existing keys. A new device gets
        /// a mac and path identifier, Init runs after the identifier model is set, and its eject
        /// event is watched so that an expected return can be skipped once.
        /// </summary>
        private void CreateHospitalityT7(IHidInteraction hidInteractor, HidDeviceModel hidModel)
        {
            Logger.Info("Hospitality T7 found");
            var deviceInterface = (HidHospitalityDeviceInterface)_interfaceFactory.Create<HidHospitalityDeviceInterface>(hidInteractor, hidModel);
            var deviceId = deviceInterface.GetDeviceIdentifier();

            if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(deviceId)))
            {
                // The path entry holds the location ID from GetLocationId. Removal, by contrast,
                // matches the broadcast name against the interface's DevicePath.
                var identifer = new DeviceIdentifier(new Dictionary<string, string> { { "mac", deviceId }, { "path", hidInteractor.GetLocationId(hidModel.Path) } });

                deviceInterface.DeviceIdentifierModel = identifer;
                deviceInterface.Init();

                ((IEjectDeviceInterface)deviceInterface).DeviceEjected += OnDeviceEjected;

                var deviceInterfaces = new List<IDeviceInterface> { deviceInterface};
                lock (_modifyLock)
                {
                    _hidDeviceInterfaces.Add(identifer, deviceInterfaces);
                }

                CallDidDiscoverDeviceInterface(deviceInterfaces, identifer);
            }
            else
            {
                IDeviceInterface temp = deviceInterface;
                temp.Cleanup();
                _nativeMethods.CloseHandle(hidModel.DeviceReference);
                Logger.Warn("Old info device interface found");
            }
        }
        /// <summary>
        /// Follows the same steps as CreateHospitalityT7 but builds the plain HidDeviceInterface.
        /// </summary>
        private void CreateInfoT7(IHidInteraction hidInteractor, HidDeviceModel hidModel)
        {
            Logger.Info("Info T7 found");
            var deviceInterface = (HidDeviceInterface)_interfaceFactory.Create<HidDeviceInterface>(hidInteractor, hidModel);
            var deviceId = deviceInterface.GetDeviceIdentifier();
            if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(deviceId)))
            {
                var identifer = new DeviceIdentifier(new Dictionary<string, string>
                {
                    {"mac", deviceId},
                   {"path", hidInteractor.GetLocationId(hidModel.Path)}
                });
                deviceInterface.DeviceIdentifierModel = identifer;
                deviceInterface.Init();

                ((IEjectDeviceInterface)deviceInterface).DeviceEjected += OnDeviceEjected;

                var deviceInterfaces = new List<IDeviceInterface> { deviceInterface };
                lock (_modifyLock)
                {
                    _hidDeviceInterfaces.Add(identifer, deviceInterfaces);
                }

                CallDidDiscoverDeviceInterface(deviceInterfaces, identifer);
            }
            else
            {
                IDeviceInterface temp = deviceInterface;
                temp.Cleanup();
                _nativeMethods.CloseHandle(hidModel.DeviceReference);
                Logger.Warn("Old info device interface found");
            }
        }

        /// <summary>
        /// Unlike the T7 creators, Init runs before GetDeviceIdentifier and no eject handler is
        /// attached. The identifier pairs the returned mac with the location ID of the path.
        /// </summary>
        private void CreateInfoPWireless(IHidInteraction hidInteractor, HidDeviceModel hidModel)
        {
            Logger.Info("Info P Wireless found");
            var deviceInterface = (HidPWirelessDeviceInterface)_interfaceFactory.Create<HidPWirelessDeviceInterface>(hidInteractor, hidModel);
            deviceInterface.Init();
           
            var deviceId = deviceInterface.GetDeviceIdentifier();
            if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(deviceId)))
            {
                var identifer = new DeviceIdentifier(new Dictionary<string, string>
                {
                    {"mac", deviceId},
                   {"path", hidInteractor.GetLocationId(hidModel.Path)}
                });
                deviceInterface.DeviceIdentifierModel = identifer;

                var deviceInterfaces = new List<IDeviceInterface> { deviceInterface };
                lock (_modifyLock)
                {
                    _hidDeviceInterfaces.Add(identifer, deviceInterfaces);
                }

                CallDidDiscoverDeviceInterface(deviceInterfaces, identifer);
            }
            else
            {
                IDeviceInterface temp = deviceInterface;
                temp.Cleanup();
                _nativeMethods.CloseHandle(hidModel.DeviceReference);
                Logger.Warn("Old info device interface found");
            }
        }

        /// <summary>
        /// Init runs first, and the identifier is then filtered by prefix and by duplicates.
        /// Suppose no device is retained and arrivals at one location come in the order normal,
        /// FTM, normal. The first normal arrival finds no stored value, calls EnterFTM and returns.
        /// The FTM arrival stores the value, calls ExitFTM and returns. The second normal arrival
        /// pushes the value, removes it and only then registers.
        /// </summary>
        private void CreateInfoPx(IHidInteraction hidInteractor, HidDeviceModel hidModel)
        {
            Logger.Info("Info PX found");
            var deviceInterface = (HidPxDeviceInterface)_interfaceFactory.Create<HidPxDeviceInterface>(hidInteractor, hidModel);
            deviceInterface.Init();

            var deviceId = deviceInterface.GetDeviceIdentifier();
            // Only identifiers with this prefix are registered. Any other identifier is neither
            // registered nor announced; its interface is cleaned up and its handle closed.
            if (deviceId.StartsWith("EC:66:D1"))
            {
                if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(deviceId)))
                {
                    // While any device is retained, the FTM and EEPROM steps are skipped and the
                    // Px device registers straight away, whatever its product ID.
                    if (_retainedDevices.Count == 0)
                    {
                        if (hidModel.ProductId == PxFtmPid)
                        {
                            // Bytes 4 to 7 of the reply are read as one Int32 and stored under the
                            // path's location ID. Neither branch that returns here adds a
                            // dictionary entry or raises an event.
                            hidInteractor.SendRawCommand(hidModel.DeviceReference, hidModel.InputReportLength, PxReportId, new byte[] {0x0F, 0x03, 0x33});
                            var data = hidInteractor.ReadRawCommand(hidModel.DeviceReference, hidModel.OutputReportLength);
                            var id = hidInteractor.GetLocationId(hidModel.Path);
                            _locationToEeprom.Add(id, BitConverter.ToInt32(data, 4));
                            ((IEepromDeviceInterface)deviceInterface).ExitFTM();
                            return;
                        }
                        else
                        {
                            var id = hidInteractor.GetLocationId(hidModel.Path);
                            // A normal-mode Px with no stored value is not registered on this
                            // arrival.
                            if (!_locationToEeprom.ContainsKey(id))
                            {
                                ((IEepromDeviceInterface)deviceInterface).EnterFTM();
                                return;
                            }
                            ((IEepromDeviceInterface)deviceInterface).PushInEepromVersion(_locationToEeprom[id]);
                            _locationToEeprom.Remove(id);
                        }
                    }

                    // The location ID is read again here and becomes the path entry of the
                    // identifier, next to the mac.
                    var location = hidInteractor.GetLocationId(hidModel.Path);
                    
                    var identifer = new DeviceIdentifier(new Dictionary<string, string>
                    {
                        {"mac", deviceId},
                        {"path", location}
                    });
                    deviceInterface.DeviceIdentifierModel = identifer;

                    var deviceInterfaces = new List<IDeviceInterface> { deviceInterface };
                    lock (_modifyLock)
                    {
                        _hidDeviceInterfaces.Add(identifer, deviceInterfaces);
                    }

                    CallDidDiscoverDeviceInterface(deviceInterfaces, identifer);
                }
                else
                {
                    IDeviceInterface temp = deviceInterface;
                    temp.Cleanup();
                    _nativeMethods.CloseHandle(hidModel.DeviceReference);
                    Logger.Warn("Old info device interface found");
                }
            }
            else
            {
                IDeviceInterface temp = deviceInterface;
                temp.Cleanup();
                _nativeMethods.CloseHandle(hidModel.DeviceReference);
            }
        }

        /// <summary>
        /// Works like CreateInfoPx without the FTM steps. Identifiers starting with either of two
        /// prefixes are accepted; any other is cleaned up and its handle closed with no log entry
        /// or event.
        /// </summary>
        private void CreateInfoRpc(IHidInteraction hidInteractor, HidDeviceModel hidModel)
        {
            Logger.Info("Info RPC found");
            var deviceInterface = (HidRpcDeviceInterface)_interfaceFactory.Create<HidRpcDeviceInterface>(hidInteractor, hidModel);
            deviceInterface.Init();

            var deviceId = deviceInterface.GetDeviceIdentifier();
            if (deviceId.StartsWith("EC:66:D1") || deviceId.StartsWith("B0:67:2F"))
            {
                if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(deviceId)))
                {
                    var location = hidInteractor.GetLocationId(hidModel.Path);

                    var identifer = new DeviceIdentifier(new Dictionary<string, string>
                    {
                        {"mac", deviceId},
                        {"path", location}
                    });
                    deviceInterface.DeviceIdentifierModel = identifer;

                    var deviceInterfaces = new List<IDeviceInterface> { deviceInterface };
                    lock (_modifyLock)
                    {
                        _hidDeviceInterfaces.Add(identifer, deviceInterfaces);
                    }

                    CallDidDiscoverDeviceInterface(deviceInterfaces, identifer);
                }
                else
                {
                    IDeviceInterface temp = deviceInterface;
                    temp.Cleanup();
                    _nativeMethods.CloseHandle(hidModel.DeviceReference);
                    Logger.Warn("Old info device interface found");
                }
            }
            else
            {
                IDeviceInterface temp = deviceInterface;
                temp.Cleanup();
                _nativeMethods.CloseHandle(hidModel.DeviceReference);
            }
        }

        /// <summary>
        /// Enumerates present interfaces of the class GUID by index until
        /// SetupDiEnumDeviceInterfaces returns false, and the finally block destroys the info set
        /// even if a step throws. Paths are uppercased so that the X4 hex strings, such as 001A for
        /// P7Pid, can match.
        /// </summary>
        private List<string> GetSupportedDevicePaths()
        {
            var supportedDevicePaths = new List<string>();

            var classGuid = new Guid(HidGuid);
            var info = _nativeMethods.SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, NativeMethods.DigcfDeviceinterface | NativeMethods.DigcfPresent);

            try
            {
                var devIndex = 0;
                var iFace = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                iFace.Size = Marshal.SizeOf(iFace);

                while (_nativeMethods.SetupDiEnumDeviceInterfaces(info, IntPtr.Zero, ref classGuid, devIndex, ref iFace))
                {
                    var strDevicePath = GetDevicePath(info, ref iFace);
                    if (strDevicePath != null)
                    {
                        strDevicePath = strDevicePath.ToUpperInvariant();
                        if (strDevicePath.Contains("VID_19B5"))
                        {
                            // A product ID matches anywhere in the path as four hex digits, not
                            // only inside the PID_ field.
                            if (_normalPids.Any(pid => strDevicePath.Contains($"{pid:X4}")) ||
                                _dfuPids.Any(pid => strDevicePath.Contains($"{pid:X4}")) ||
                                _ftmPids.Any(pid => strDevicePath.Contains($"{pid:X4}")))
                            {
                                // The branches are tried in order: Px and Px FTM first, then RPC,
                                // then P5 and P7. Each branch opens a probe handle and keeps the
                                // path only when the third capability value equals the expected
                                // usage page. The handle is closed either way, and a path whose
                                // handle cannot be opened is dropped.
                                if (strDevicePath.Contains($"{PxPid:X4}") || strDevicePath.Contains($"{PxFtmPid:X4}"))
                                {
                                    var hidInteractor = _hidInteractionFactory.GetPxHidInteraction(_normalPids, _dfuPids, _sharePids, _ftmPids);
                                    var deviceHandle = hidInteractor.CreateDeviceHandle(strDevicePath);
                                    if (deviceHandle == IntPtr.Zero)
                                    {
                                        Logger.Error("Could not create a device handle");
                                    }
                                    else
                                    {
                                        var caps = hidInteractor.GetCapabilities(deviceHandle);
                                        if (caps.Item3 == PxUsagePage)
                                        {
                                                supportedDevicePaths.Add(strDevicePath);
                                                Logger.InfoFormat("Found a supported hid device - {0}", strDevicePath);
                                        }
                                        else
                                        {
                                            Logger.ErrorFormat("Device has invalid Usage Page - {0}", caps.Item3.ToString("X4"));
                                        }
                                        _nativeMethods.CloseHandle(deviceHandle);
                                    }
                                }
                                else if (_rpcPids.Any(pid => strDevicePath.Contains($"{pid:X4}")))
                                {
                                    var hidInteractor = _hidInteractionFactory.GetHidInteraction(_normalPids, _dfuPids, _sharePids);
                                    var deviceHandle = hidInteractor.CreateDeviceHandle(strDevicePath);
                                    if (deviceHandle == IntPtr.Zero)
                                    {
                                        Logger.Error("Could not create a device handle");
                                    }
                                    else
                                    {
                                        var caps = hidInteractor.GetCapabilities(deviceHandle);
                                        if (caps.Item3 == RpcUsagePage)
                                        {
                                            supportedDevicePaths.Add(strDevicePath);
                                            Logger.InfoFormat("Found a supported hid device - {0}", strDevicePath);
                                        }
                                        else
                                        {
                                            Logger.ErrorFormat("Device has invalid Usage Page - {0}", caps.Item3.ToString("X4"));
                                        }
                                        _nativeMethods.CloseHandle(deviceHandle);
                                    }
                                }

                                else if (strDevicePath.Contains($"{P5Pid:X4}") || strDevicePath.Contains($"{P7Pid:X4}"))
                                {
                                    var hidInteractor = _hidInteractionFactory.GetHidInteraction(_normalPids, _dfuPids, _sharePids);
                                    var deviceHandle = hidInteractor.CreateDeviceHandle(strDevicePath);
                                    if (deviceHandle == IntPtr.Zero)
                                    {
                                        Logger.Error("Could not create a device handle");
                                    }
                                    else
                                    {
                                        var caps = hidInteractor.GetCapabilities(deviceHandle);
                                        if (caps.Item3 == PxUsagePage)
                                        {
                                            supportedDevicePaths.Add(strDevicePath);
                                            Logger.InfoFormat("Found a supported hid device - {0}", strDevicePath);
                                        }
                                        else
                                        {
                                            Logger.ErrorFormat("Device has invalid Usage Page - {0}", caps.Item3.ToString("X4"));
                                        }
                                        _nativeMethods.CloseHandle(deviceHandle);
                                    }
                                }
                                else
                                {
                                    // T7 and the DFU product IDs reach this branch without a
                                    // usage-page probe. That includes Px DFU, because 0022 fails
                                    // the Px test.
                                    supportedDevicePaths.Add(strDevicePath);
                                    Logger.InfoFormat("Found a supported hid device - {0}", strDevicePath);
                                }
                            }
                        }
                    }
                    devIndex++;
                }
            }
            finally
            {
                _nativeMethods.SetupDiDestroyDeviceInfoList(info);
            }
            return supportedDevicePaths;
        }

        /// <summary>
        /// Returns true with the key of the first entry whose interface path contains the broadcast
        /// name. Returns false with a null id when nothing is known, when the broadcast is not a
        /// device-interface one, or when no path matches.
        /// </summary>
        private bool IsLostDeviceKnown(IntPtr lParam, out IDeviceIdentifier deviceId)
        {
            var removeComplete = false;
            deviceId = null;

            if (_hidDeviceInterfaces.Count == 0)
            {
                return false;
            }

            var broadcastInterface = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE();
            var hdr = new NativeMethods.DEV_BROADCAST_HDR();
            Marshal.PtrToStructure(lParam, hdr);

            if (hdr.dbch_devicetype != NativeMethods.DbtDevtypDeviceinterface)
            {
                return false;
            }

            // The name length is dbch_size minus 32. For example, a dbch_size of 132 resizes
            // dbcc_name to 100 characters.
            var stringSize = Convert.ToInt32(hdr.dbch_size - 32);
            Array.Resize(ref broadcastInterface.dbcc_name, stringSize);
            Marshal.PtrToStructure(lParam, broadcastInterface);

            // When the marshalled name is shorter than that length, the name is logged as an error
            // and no match is tried, so the method returns false.
            if (stringSize > broadcastInterface.dbcc_name.Length)
            {
                var str = new string(broadcastInterface.dbcc_name, 0, 255);
                str = str.Replace("\0", "").ToUpperInvariant();
                Logger.ErrorFormat("Invalid dbcc_name, dbcc_size is bigger than allowed [{0}/{1}] on [{2}]", broadcastInterface.dbcc_size, stringSize, str);
            }
            else
            {
                var str = new string(broadcastInterface.dbcc_name, 0, stringSize);
                // NUL characters are stripped and the name is uppercased before it is compared
                // with the stored interface paths.
                str = str.Replace("\0", "").ToUpperInvariant();
                // The loop works on a snapshot of the map, taken under _modifyLock, so that changes
                // from other threads do not break the enumeration.
                List<KeyValuePair<IDeviceIdentifier, List<IDeviceInterface>>> snapshot;
                lock (_modifyLock)
                {
                    snapshot = _hidDeviceInterfaces.ToList();
                }
                foreach (var pair in snapshot)
                {
                    if (removeComplete)
                    {
                        break;
                    }
                    if (pair.Value != null)
                    {
                        foreach (var item in pair.Value)
                        {
                            if (pair.Value != null && ((IHidInterface)item).DevicePath.Contains(str))
                            {
                                deviceId = pair.Key;
                                removeComplete = true;
                                Logger.InfoFormat("Lost a supported hid device - {0}", str);
                                break;
                            }
                        }
                    }
                }
            }

            return removeComplete;
        }

        /// <summary>
        /// Uses a two-call pattern. The first call, with no buffer, is expected to fail and report
        /// requiredLength; the second fills the detail struct, whose Size is set by process
        /// bitness. Null is returned when the first call succeeds or the second one fails.
        /// </summary>
        private string GetDevicePath(IntPtr hInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterface)
        {
            var requiredLength = 0U;
            if (!_nativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0, ref requiredLength, IntPtr.Zero))
            {
                var interfaceDetail = new NativeMethods.DeviceInterfaceDetailData { Size = Environment.Is64BitProcess ? 8 : 5 };
                if (_nativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref interfaceDetail, requiredLength, ref requiredLength, IntPtr.Zero))
                {
                    return interfaceDetail.DevicePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Events are raised on the thread that made the change. For discoveries that is a
        /// thread-pool task; for losses it is the thread that delivered the window message.
        /// </summary>
        private void CallDidDiscoverDeviceInterface(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifer)
        {
            DidDiscoverDeviceInterface?.Invoke(this, new InterfaceFoundEventArgs(newInterfaces, deviceIdentifer));
        }

        private void CallDidLoseDeviceInterface(IEnumerable<IDeviceInterface> lostInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            DidLoseDeviceInterface?.Invoke(this, new InterfaceLostEventArgs(lostInterfaces, deviceIdentifier));
        }
    }
}
