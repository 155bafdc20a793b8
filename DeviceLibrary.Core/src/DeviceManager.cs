/*
 * Turns per-interface events from any number of discoverers into device-level found, updated and
 * lost events. Each event's identifier is matched against stored keys with IsEqual's loose match;
 * a miss creates a Device keyed by the incoming identifier, a hit merges interfaces into the
 * stored Device. When a device loses its last interface it is dropped and reported lost, unless it
 * is marked resetting through ExpectLossOfInterfaces or retained through the static
 * RetainDeviceNotification; then it is kept and reported updated. The started flag is remembered
 * so discoverers added while running start at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using Logger.Core;

namespace DeviceLibrary.Core
{
    internal class DeviceManager : IDeviceManager
    {
        private static readonly ILog Log = LogManager.GetLogger<DeviceManager>();

        /// <summary>
        /// True after StartDiscovery until StopDiscovery; it decides whether added or removed
        /// discoverers are started or stopped and whether ForceRescan reaches anyone.
        /// </summary>
        private bool _discoveryStarted;
        private readonly List<IDeviceInterfaceDiscoverer> _discoverers;
        /// <summary>
        /// A device keeps the identifier from its first discovery as key; later events with a
        /// loosely matching identifier reuse that stored key.
        /// </summary>
        private readonly IDictionary<IDeviceIdentifier, IDevice> _devices;
        /// <summary>
        /// Devices expected to drop interfaces; an entry keeps a fully emptied device alive and is
        /// cleared when the device is rediscovered.
        /// </summary>
        private readonly IList<IDeviceIdentifier> _resettingDevices;
        /// <summary>
        /// Each retain request adds an entry and each release removes one, so two retains need two
        /// releases before an emptied device can be lost.
        /// </summary>
        private readonly IList<IDeviceIdentifier> _retainingDevices;
        
        #region Events

        public event EventHandler<DeviceFoundEventArgs> DidDiscoverDevice;
        public event EventHandler<DeviceLostEventArgs> DidLoseDevice;
        public event EventHandler<DeviceUpdatedEventArgs> DidUpdateDevice;

        #endregion

        internal DeviceManager(IDictionary<IDeviceIdentifier, IDevice> devices = null)
        {
            _discoveryStarted = false;
            _discoverers = new List<IDeviceInterfaceDiscoverer>();
            _devices = devices ?? new Dictionary<IDeviceIdentifier, IDevice>();
            _resettingDevices = new List<IDeviceIdentifier>();
            _retainingDevices = new List<IDeviceIdentifier>();
            // Static subscription, so retain requests from any DeviceInterface reach this manager.
            DeviceInterfaces.DeviceInterface.RetainDeviceNotification += OnRetainDeviceNotification;
        }

        List<IDevice> IDeviceManager.Devices
        {
            // Returns a fresh list, so callers can iterate it while events change the table.
            get { return _devices.Values.ToList(); }
        }

        void IDeviceManager.StartDiscovery()
        {
            Log.Debug("StartDiscovery called");
            // Discoverers start in list order and the flag is set only afterwards, so an exception
            // from one leaves the flag false and later ones unstarted.
            foreach (var discoverer in _discoverers)
            {
                discoverer.StartInterfaceDiscovery();
            }
            _discoveryStarted = true;
        }

        void IDeviceManager.StopDiscovery()
        {
            Log.Debug("StopDiscovery called");
            foreach (var discoverer in _discoverers)
            {
                discoverer.StopInterfaceDiscovery();
            }
            _discoveryStarted = false;
        }

        void IDeviceManager.AddDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer newDiscoverer)
        {
            // Null and already-added discoverers are ignored, so handlers are never attached twice
            // to one discoverer.
            if (newDiscoverer == null || _discoverers.Contains(newDiscoverer))
            {
                return;
            }

            newDiscoverer.DidDiscoverDeviceInterface += OnDidDiscoverDeviceInterface;
            newDiscoverer.DidLoseDeviceInterface += OnDidLoseDeviceInterface;
            // Added while running, a discoverer starts at once; added while stopped, it waits for
            // StartDiscovery.
            if (_discoveryStarted)
            {
                Log.DebugFormat("DiscoveryStarted [true], starting {0}", newDiscoverer.GetType().Name);
                newDiscoverer.StartInterfaceDiscovery();
            }
            _discoverers.Add(newDiscoverer);
        }

        void IDeviceManager.RemoveDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer remDiscoverer)
        {
            if (remDiscoverer == null || !_discoverers.Contains(remDiscoverer))
            {
                return;
            }

            // Handlers are detached before stopping, so events the discoverer raises while
            // stopping are not processed.
            remDiscoverer.DidDiscoverDeviceInterface -= OnDidDiscoverDeviceInterface;
            remDiscoverer.DidLoseDeviceInterface -= OnDidLoseDeviceInterface;
            if (_discoveryStarted)
            {
                Log.DebugFormat("DiscoveryStarted [true], stopping {0}", remDiscoverer.GetType().Name);
                remDiscoverer.StopInterfaceDiscovery();
            }
            _discoverers.Remove(remDiscoverer);
        }

        void IDeviceManager.ForceRescan()
        {
            Log.Debug("ForceRescan called");
            // The predicate tests only the flag, so the list holds every discoverer while running
            // and none while stopped.
            var discoverers = _discoverers.Where(discoverer => _discoveryStarted).ToList();
            foreach (var deviceInterfaceDiscoverer in discoverers)
            {
                deviceInterfaceDiscoverer.ForceRescan();
            }
        }

        private void OnDidDiscoverDeviceInterface(object sender, InterfaceFoundEventArgs e)
        {
            // Events without interfaces or identifier are dropped. The loop takes the first stored
            // key that loosely matches, so enumeration order decides when several stored devices
            // match.
            if (e.NewInterfaces == null || !e.NewInterfaces.Any() || e.DeviceIdentifier == null)
            {
                return;
            }

            IDevice localDevice;

            IDeviceIdentifier key = null;
            var isNewDevice = true;
            foreach (var item in _devices)
            {
                if (item.Key.IsEqual(e.DeviceIdentifier))
                {
                    isNewDevice = false;
                    key = item.Key;
                    break;
                }
            }

            if (isNewDevice)
            {
                Log.Info("New device found");
                // A new device is keyed by the event's identifier object itself.
                localDevice = new Device(e.DeviceIdentifier);
                _devices[e.DeviceIdentifier] = localDevice;
            }
            else
            {
                Log.Info("Known device found");
                localDevice = _devices[key];
            }

            foreach (var deviceInterface in e.NewInterfaces)
            {
                // Only DeviceInterface-derived objects can announce an expected loss; the
                // subscription is removed when the same object is later reported lost.
                var deviceWithLossExpectation = deviceInterface as DeviceInterface;
                if (deviceWithLossExpectation != null)
                {
                    deviceWithLossExpectation.ExpectLossOfInterfaces += OnExpectLossOfInterfaces;
                }
                Log.DebugFormat("Adding interface [{0}]", deviceInterface.GetType().Name);
                localDevice.AddInterface(deviceInterface);
            }

            // A new device is reported found only after all its interfaces are filed, so handlers
            // see it complete; a known device is reported updated instead.
            if (isNewDevice)
            {
                CallDidDiscoverDevice(localDevice);
                return;
            }

            // Rediscovery ends any pending reset for this device.
            _resettingDevices.Remove(key);
            Log.InfoFormat("Found device was updated - [{0}]", e.DeviceIdentifier.ToString());
            CallDidUpdateDevice(localDevice);
        }

        private void OnDidLoseDeviceInterface(object sender, InterfaceLostEventArgs e)
        {
            // Matching works as on discovery; empty events, an empty table and unknown devices are
            // ignored.
            if (e.LostInterfaces == null || !e.LostInterfaces.Any() || !_devices.Any() || e.DeviceIdentifier == null)
            {
                return;
            }
            var knownDevice = false;
            IDeviceIdentifier oldKey = null;
            foreach (var item in _devices)
            {
                if (!item.Key.IsEqual(e.DeviceIdentifier))
                {
                    continue;
                }

                knownDevice = true;
                oldKey = item.Key;
                break;
            }

            Log.DebugFormat("Lost device is known? [{0}]", knownDevice);
            if (!knownDevice)
            {
                return;
            }

            var device = _devices[oldKey];
            var interfacesToRemove = new List<IDeviceInterface>();
            foreach (var deviceInterface in e.LostInterfaces)
            {
                var deviceWithLossExpectation = deviceInterface as DeviceInterface;
                if (deviceWithLossExpectation != null)
                {
                    deviceWithLossExpectation.ExpectLossOfInterfaces -= OnExpectLossOfInterfaces;
                }
                interfacesToRemove.Add(deviceInterface);
            }

            interfacesToRemove.ForEach(c => device.RemoveInterface(c));

            // The device survives when interfaces remain or a reset or retain entry exists; e.g. a
            // resetting device losing its last interface stays in the table empty, is reported
            // updated, and keeps its reset entry until rediscovery.
            if (device.HasInterfaces() || _resettingDevices.Contains(oldKey) || _retainingDevices.Contains(oldKey))
            {
                Log.InfoFormat("Lost device was updated - [{0}]", e.DeviceIdentifier.ToString());
                CallDidUpdateDevice(device);
                return;
            }
            
            // The lost interfaces are put back and the device is removed from the table before
            // DidLoseDevice, so handlers can still query its contracts, and they are stripped
            // again afterwards.
            interfacesToRemove.ForEach(c => device.AddInterface(c));
            _devices.Remove(oldKey);
            CallDidLoseDevice(device);
            interfacesToRemove.ForEach(c => device.RemoveInterface(c));
        }

        private void OnExpectLossOfInterfaces(object sender, ExpectLossEventArgs e)
        {
            IDeviceIdentifier key = null;
            // Marks the first loosely matching stored device as resetting; an unknown identifier
            // is ignored.
            foreach (var item in _devices.Where(item => item.Key.IsEqual(e.DeviceIdentifier)))
            {
                Log.DebugFormat("Expecting to lose device - [{0}]", e.DeviceIdentifier);
                key = item.Key;
                break;
            }
            if (key != null && !_resettingDevices.Contains(key))
            {
                // Repeated notices keep one entry, so one rediscovery clears it.
                _resettingDevices.Add(key);
            }
        }

        private void OnRetainDeviceNotification(object sender, RetainDeviceEventArgs e)
        {
            // Retain true adds the first matching stored key; retain false removes the first
            // matching retained entry. A miss in either case only logs a warning.
            if (e.Retain)
            {
                IDeviceIdentifier key = null;
                foreach (var item in _devices.Where(item => item.Key.IsEqual(e.DeviceIdentifier)))
                {
                    Log.DebugFormat("Setting to retain device - [{0}]", e.DeviceIdentifier);
                    key = item.Key;
                    break;
                }
                if (key != null)
                {
                    _retainingDevices.Add(key);
                    return;
                }
                Log.WarnFormat("Could not find device to retain - [{0}]", e.DeviceIdentifier);   
            }
            else
            {
                IDeviceIdentifier key = null;
                foreach (var item in _retainingDevices.Where(item => item.IsEqual(e.DeviceIdentifier)))
                {
                    Log.DebugFormat("Setting to clear retain device - [{0}]", e.DeviceIdentifier);
                    key = item;
                    break;
                }
                if (key != null)
                {
                    _retainingDevices.Remove(key);
                    return;
                }
                Log.WarnFormat("Could not find retained device to remove - [{0}]", e.DeviceIdentifier);
            }
            
        }

        #region Base notification skeletons

        /// <summary>
        /// Handlers run synchronously on the thread that raised the discoverer's event.
        /// </summary>
        private void CallDidDiscoverDevice(IDevice newDevice)
        {
            if (DidDiscoverDevice != null)
            {
                DidDiscoverDevice(this, new DeviceFoundEventArgs(newDevice));
            }
        }

        private void CallDidUpdateDevice(IDevice updateDevice)
        {
            if (DidUpdateDevice != null)
            {
                DidUpdateDevice(this, new DeviceUpdatedEventArgs(updateDevice));
            }
        }

        private void CallDidLoseDevice(IDevice lostDevice)
        {
            if (DidLoseDevice != null)
            {
                DidLoseDevice(this, new DeviceLostEventArgs(lostDevice));
            }
        }

        #endregion
    }
}
