/*
 * Watches USB serial ports whose PnP id matches a listed hardware id, opens a serial interaction
 * on each, and reports the resulting device interface through DidDiscoverDeviceInterface and
 * DidLoseDeviceInterface. WMI arrival and removal watchers call OnPortFound and OnPortLost. Each
 * handler rescans ports with GetSpeakerPorts and compares them with the _speakerPorts baseline
 * under _syncLock. An interaction that opens is stored in _speakerInteractions, and its
 * DiscoveredNewDevice callback files the new interface in _serialDeviceInterfaces; LostDevice
 * closes and removes both. StartInterfaceDiscovery must run before StopInterfaceDiscovery, which
 * disposes the watchers it created, and a successful ResetMaxVolume command makes arrivals be
 * ignored for ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.Serial;
using Logger.Core;
using System.Management;
using System.Collections.Concurrent;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    public class SerialDeviceInterfaceDiscoverer : IDeviceInterfaceDiscoverer
    {
        /// <summary>
        /// Each entry is the text after "USB\" at the start of a matching port's PNPDeviceID;
        /// StartSpeakerInteraction also cuts the vendor and product ids out of it at fixed offsets,
        /// so entries must keep the "VID_xxxx&amp;PID_xxxx" layout.
        /// </summary>
        private static readonly List<string> HardwareIds = new List<string> { "VID_19B5&PID_0010"};
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps the COM port name to the matched HardwareIds entry. StartInterfaceDiscovery and
        /// ForceRescan replace the instance, so port bookkeeping locks _syncLock instead.
        /// </summary>
        private Dictionary<string,string> _speakerPorts;
        private readonly object _syncLock = new object();
        /// <summary>
        /// Open interactions keyed by COM port name; an entry exists only after Open succeeded, and
        /// LostDevice closes and removes it.
        /// </summary>
        private readonly Dictionary<string, ISerialInteraction> _speakerInteractions; 
        /// <summary>
        /// Interfaces per device, each key holding a single "com_port" entry; DiscoveredNewDevice
        /// fills it and LostDevice empties it.
        /// </summary>
        private readonly Dictionary<IDeviceIdentifier, List<IDeviceInterface>> _serialDeviceInterfaces;
        private ManagementEventWatcher _arrival;
        private ManagementEventWatcher _removal;

        /// <summary>
        /// Arrivals are ignored until this moment has passed; it starts at construction time, so
        /// the first arrival is accepted, and OnHospitalityCommandExecuted pushes it ten seconds
        /// ahead.
        /// </summary>
        private DateTime _nextValidDeviceDateTime = DateTime.Now;

        private readonly IDeviceInterfaceFactory _interfaceFactory;
        
        public SerialDeviceInterfaceDiscoverer(IDeviceInterfaceFactory interfaceFactory)
        {
            _interfaceFactory = interfaceFactory;
            _serialDeviceInterfaces = new Dictionary<IDeviceIdentifier, List<IDeviceInterface>>();
            _speakerPorts = new Dictionary<string, string>();
            _speakerInteractions = new Dictionary<string, ISerialInteraction>();
        }

        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

        void IDeviceInterfaceDiscoverer.StartInterfaceDiscovery()
        {
            Logger.Info("Starting interface discovery");
            lock (_syncLock)
            {
                // Ports already present only become the baseline, with no interaction opened for
                // them; OnPortFound never treats them as new, so only ForceRescan starts them.
                _speakerPorts = GetSpeakerPorts();
            }
            try
            {
                // In Win32_DeviceChangeEvent, EventType 2 is a device arrival and 3 a removal; the
                // event does not name the port, so both handlers rescan every serial port to see
                // what changed.
                var queryArrival = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
                var queryRemoval = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
                _arrival = new ManagementEventWatcher(queryArrival);
                _removal = new ManagementEventWatcher(queryRemoval);
                _arrival.EventArrived += OnPortFound;
                _removal.EventArrived += OnPortLost;
                _arrival.Start();
                _removal.Start();
            }

            catch (ManagementException ex)
            {
                // A refused WMI query is only logged; the baseline stays set, no arrival or
                // removal events will come, and StopInterfaceDiscovery then finds no watchers.
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Expects both watchers from StartInterfaceDiscovery; each is stopped and unsubscribed
        /// before disposal, then the fields are cleared.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StopInterfaceDiscovery()
        {
            Logger.Info("Stopping interface discovery");
            _arrival.Stop();
            _removal.Stop();

            _arrival.EventArrived -= OnPortFound;
            _removal.EventArrived -= OnPortLost;
            _arrival.Dispose();
            _removal.Dispose();
            _arrival = null;
            _removal = null;

        }

        /// <summary>
        /// Opens an interaction on every speaker port currently present that does not already
        /// have one.
        /// </summary>
        void IDeviceInterfaceDiscoverer.ForceRescan()
        {
            lock (_syncLock)
            {
                var currentPorts = GetSpeakerPorts();
                foreach (var currentPort in currentPorts)
                {
                    if (_speakerInteractions.ContainsKey(currentPort.Key)) continue;
                    StartSpeakerInteraction(currentPort.Key,currentPort.Value);
                }

                // The baseline is replaced only when the ordered key lists differ; ports taken up
                // here no longer count as new to OnPortFound.
                if (!_speakerPorts.Keys.SequenceEqual(currentPorts.Keys))
                {
                    _speakerPorts = currentPorts;
                }
            }
        }


        /// <summary>
        /// Runs on a watcher thread. It picks the first port in the fresh scan that the baseline
        /// lacks, checks driver state, then records the port and starts its interaction. Each early
        /// return leaves the baseline unchanged, so the same port is tried again on the next
        /// arrival event.
        /// </summary>
        private void OnPortFound(object sender, EventArrivedEventArgs e)
        {
            // Cleared if any PnP entity that carries a listed hardware id reports a nonzero
            // ConfigManagerErrorCode, not only the entity behind the new port.
            var foundPort = true;
            lock (_syncLock)
            {
                var currentPorts = GetSpeakerPorts();
                if (!_speakerPorts.Keys.SequenceEqual(currentPorts.Keys))
                {
                    // Example: if a ResetMaxVolume succeeded at time t, arrivals before t+10 s
                    // fall to the else branch and are only logged.
                    if (_nextValidDeviceDateTime < DateTime.Now)
                    {
                        // The keys can differ by order or by a vanished port alone, leaving no
                        // new port to add.
                        var newPort = currentPorts.Keys.Except(_speakerPorts.Keys).FirstOrDefault();
                        if (newPort == null) return;

                        // Queries every PnP entity on this machine, because driver state is read
                        // from Win32_PnPEntity, where a ConfigManagerErrorCode of 0 means the
                        // device is working.
                        var scope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\CIMV2");
                        var query = new SelectQuery("SELECT ConfigManagerErrorCode,HardwareID FROM Win32_PnPEntity"); 
                        using (var searcher = new ManagementObjectSearcher(scope,query))
                        using (var resultCollection = searcher.Get())
                        foreach (var o in resultCollection)
                        using (o)
                        {
                            var hardwareIds = (string[])o["HardwareID"];
                            if (hardwareIds == null || hardwareIds.Length == 0) continue;

                            // A listed id matches when it is a substring of any of the entity's
                            // hardware ids, such as one made of "USB\" followed by the listed
                            // text.
                            var matched = hardwareIds.Where(hardware => HardwareIds.Any(hardware.Contains)).Any();
                            if (!matched) continue;

                            var errorCode = (uint)o.Properties["ConfigManagerErrorCode"].Value;
                            
                            if (errorCode != 0)
                            {
                                foundPort = false;
                                Logger.Warn("Device does not currently have driver");
                            }
                        }

                        if (!foundPort)
                        {
                            Logger.Warn("Speaker was not ready with a driver");
                            return;
                        }
                        
                        // The port joins the baseline before its interaction starts, so a failed
                        // Open does not make it new again; ForceRescan can still retry it because
                        // it has no _speakerInteractions entry.
                        _speakerPorts.Add(newPort,currentPorts[newPort]);
                        StartSpeakerInteraction(newPort,currentPorts[newPort]);
                    }
                    else
                    {
                        Logger.Info("Speaker detected but Reset timeout has not completed");
                    }
                }
                else
                {
                    Logger.Info("Port found event called but sequence remains the same - (Ports:" + string.Join(",", _speakerPorts.Keys) + ")");
                }
            }
        }

        /// <summary>
        /// Takes the first baseline port missing from the fresh scan, drops it from the baseline,
        /// and tears down its interaction and interfaces through LostDevice.
        /// </summary>
        private void OnPortLost(object sender, EventArrivedEventArgs e)
        {
            lock (_syncLock)
            {
                var currentPorts = GetSpeakerPorts();

                if (!_speakerPorts.Keys.SequenceEqual(currentPorts.Keys))
                {
                    // The keys can differ by order or by a new port alone, leaving no lost port.
                    var lostPort = _speakerPorts.Keys.Except(currentPorts.Keys).FirstOrDefault();
                    if (lostPort != null)
                    {
                        _speakerPorts.Remove(lostPort);
                        LostDevice(lostPort);
                    }
                }
                else
                {
                    Logger.Info("Port lost event called but sequence remains the same - (Ports:" + string.Join(",", _speakerPorts.Keys) + ")");
                }
            }
        }

        /// <summary>
        /// Builds and opens the serial interaction for one port; the hardware id must hold four hex
        /// digits at offsets 4 and 13.
        /// </summary>
        private void StartSpeakerInteraction(string comPort,string hardwareId)
        {
            // For "VID_19B5&PID_0010", Substring(4,4) is "19B5" and Substring(13,4) is "0010",
            // which parse as hex into 0x19B5 and 0x0010; a shorter or non-hex id throws here.
            var vendorId = Int16.Parse(hardwareId.Substring(4,4), NumberStyles.HexNumber);
            var productId = Int16.Parse(hardwareId.Substring(13, 4), NumberStyles.HexNumber);
            
            ISerialInteraction interactor = new Zd2bSerial(comPort, vendorId, productId);

            // DiscoveredNewDevice is handed to Open as the callback that creates the device
            // interface; a failed Open is followed by Close, and no entry is stored.
            if (interactor.Open(DiscoveredNewDevice))
            {
                // Dictionary.Add throws if this port already has an interaction; ForceRescan
                // skips such ports.
                _speakerInteractions.Add(comPort, interactor);
            }
            else
            {
                interactor.Close();
            }
        }

        /// <summary>
        /// Receives an opened interaction and creates and initialises its SerialDeviceInterface. It
        /// subscribes to the reset and eject events, files the interface under a "com_port"
        /// identifier and raises DidDiscoverDeviceInterface with a one-element list.
        /// </summary>
        private void DiscoveredNewDevice(ISerialInteraction serialInteractor)
        {
            // The cast needs the factory to return a SerialDeviceInterface for this type argument;
            // the two casts below need it to also implement the hospitality and eject interfaces,
            // or they throw.
            var newInterface = (SerialDeviceInterface)_interfaceFactory.Create<SerialDeviceInterface>(serialInteractor);
            newInterface.Init();
            ((IHospitalityDeviceInterface)newInterface).HospitalityCommandExecuted += OnHospitalityCommandExecuted;
            ((IEjectDeviceInterface)newInterface).DeviceEjected += OnDeviceEjected;
            var foundInterfaces = new List<IDeviceInterface> {newInterface};
            // ComPort must equal the key used in _speakerInteractions, because LostDevice finds
            // this identifier by comparing its "com_port" value with the port name.
            var deviceIdentifier = new DeviceIdentifier(new Dictionary<string, string>{{"com_port",serialInteractor.ComPort}});
            _serialDeviceInterfaces.Add(deviceIdentifier, foundInterfaces);
            if (DidDiscoverDeviceInterface != null)
            {
                DidDiscoverDeviceInterface(this, new InterfaceFoundEventArgs(foundInterfaces, deviceIdentifier));
            }
        }

        private void OnHospitalityCommandExecuted(object sender, HospitalityCommandEventArgs e)
        {
            // Only a successful ResetMaxVolume opens the ten-second window in which OnPortFound
            // ignores arrivals; other commands and failed resets leave it as it is.
            if (e.Command == HospitalityCommand.ResetMaxVolume && e.Result)
            {
                _nextValidDeviceDateTime = DateTime.Now.AddSeconds(10);
            }
            
        }

        /// <summary>
        /// The eject path is used as the COM port name; the port stays in _speakerPorts, so while
        /// it remains connected only ForceRescan reopens it.
        /// </summary>
        private void OnDeviceEjected(object sender, DeviceEjectEventArgs e)
        {
            LostDevice(e.Path);
            Logger.Info(e.Path + " ejected");
        }

        /// <summary>
        /// Closes and drops the port's interaction if there is one, finds the identifier whose
        /// "com_port" matches, and unsubscribes this class. It then cleans up each interface,
        /// removes the entry and raises DidLoseDeviceInterface; when no identifier matches, it only
        /// logs an error.
        /// </summary>
        private void LostDevice(string comPort)
        {
            if (_speakerInteractions.ContainsKey(comPort))
            {
                _speakerInteractions[comPort].Close();
                _speakerInteractions.Remove(comPort);
            }

            IDeviceIdentifier foundIdentifier = null;
            // If several identifiers share the port, the last one enumerated is used.
            foreach (var interfaceKey in _serialDeviceInterfaces.Keys)
            {
                if (interfaceKey.DeviceIdentifierData.ContainsKey("com_port") &&
                    interfaceKey.DeviceIdentifierData["com_port"] == comPort)
                {
                    foundIdentifier = interfaceKey;
                }
            }
            if (foundIdentifier != null)
            {
                var serialInterfaces = _serialDeviceInterfaces[foundIdentifier];
                // Each handler is removed from the first interface that exposes its event; with
                // the single interface DiscoveredNewDevice stores, that one interface serves both.
                bool callbackRemoved = false;
                bool resetRemoved = false;
                foreach (var deviceInterface in serialInterfaces)
                {
                    if (!callbackRemoved)
                    {
                        var ejectInterface = deviceInterface as IEjectDeviceInterface;
                        if (ejectInterface != null)
                        {
                            ejectInterface.DeviceEjected -= OnDeviceEjected;
                            callbackRemoved = true;
                        }
                    }
                    if (!resetRemoved)
                    {
                        var hospitalityInterface = deviceInterface as IHospitalityDeviceInterface;
                        if (hospitalityInterface != null)
                        {
                            hospitalityInterface.HospitalityCommandExecuted -= OnHospitalityCommandExecuted;
                            resetRemoved = true;
                        }
                    }
                    deviceInterface.Cleanup();
                }
                _serialDeviceInterfaces.Remove(foundIdentifier);
                if (DidLoseDeviceInterface != null)
                {
                        // Handlers receive the list just removed from the map, and Cleanup has
                        // already run on each of its interfaces.
                        DidLoseDeviceInterface(this,new InterfaceLostEventArgs(serialInterfaces, foundIdentifier));
                }
            }
            else
            {
                Logger.Error("Lost device not found");
            }
        }

        /// <summary>
        /// Maps COM name to listed hardware id. A Win32_SerialPort entry counts only if its
        /// PNPDeviceID starts with "USB\" plus a listed id and its DeviceID is among the names
        /// SerialPort reports. Example: DeviceID "COM5" with PNPDeviceID starting
        /// "USB\VID_19B5&amp;PID_0010" maps "COM5" to "VID_19B5&amp;PID_0010".
        /// </summary>
        private Dictionary<string, string> GetSpeakerPorts()
        {
            using (var searcher = new ManagementObjectSearcher(
        new ManagementScope(), new SelectQuery("SELECT * FROM Win32_SerialPort")))
            {
                // Read once before the loop; a port must appear both here and in WMI to count.
                var ports = SerialPort.GetPortNames();
                var speakerPorts = new Dictionary<string, string>();

                var collection = searcher.Get();
                foreach (var entity in collection)
                {
                    using (entity)
                    {
                        var pnpDeviceId = entity["PNPDeviceID"].ToString();
                        foreach (var hardwareId in HardwareIds)
                        {
                            if (pnpDeviceId.StartsWith(@"USB\" + hardwareId)
                                && ports.Contains(entity["DeviceID"].ToString()))
                            {
                                // Dictionary.Add throws if the same DeviceID matches twice; with
                                // one listed id, that takes two WMI entries with the same
                                // DeviceID.
                                speakerPorts.Add(entity["DeviceID"].ToString(), hardwareId);
                            }
                        }
                    }
                }
                return speakerPorts;
            }
        }
    }
}
