/*
 * Finds UPnP root devices through an asynchronous find whose callbacks land in DeviceAdded and
 * DeviceRemoved. It keeps only devices with model number "ZD2B" and wraps each in a
 * UPnPDeviceInterface that is reported through the instance and static events. Adds run on a
 * background task and, like removals, change _uPnPDeviceInterfaces under _syncLock. A 30-second
 * timer asks the finder for each known uuid and passes the ones it cannot find to DeviceRemoved.
 * StartInterfaceDiscovery must come first; ForceRescan and StopInterfaceDiscovery do nothing while
 * not scanning.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.UPnP;
using Interop.UPNPlib;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    public class UPnPDeviceInterfaceDiscoverer : IDeviceInterfaceDiscoverer, IUPnPDeviceFinderCallback
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _service;
        private readonly object _syncLock = new object();
        /// <summary>
        /// Guards Start and Stop, so the timer handler is subscribed once and the find handle is
        /// cancelled once.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// Cleared on stop, so callbacks still arriving from the finder or the timer are ignored.
        /// </summary>
        private bool _listenForCallbacks;
        /// <summary>
        /// Handle from CreateAsyncFind; ForceRescan reuses it and StopInterfaceDiscovery cancels
        /// it.
        /// </summary>
        private int _findHandle;
        private readonly IUPnPDeviceFinder _deviceFinder;
        private readonly IUPnPInteractionFactory _interactionFactory;
        private readonly IDeviceInterfaceFactory _interfaceFactory;
        /// <summary>
        /// Known devices keyed by an identifier holding "uuid" and "mac"; DeviceAdded stores a
        /// one-element list under each key.
        /// </summary>
        private readonly Dictionary<IDeviceIdentifier, List<IDeviceInterface>> _uPnPDeviceInterfaces;
        /// <summary>
        /// 30000 ms interval; the timer is stopped while a check runs and started again once all of
        /// its lookups end.
        /// </summary>
        private readonly Timer _missingDeviceTimer;

        public UPnPDeviceInterfaceDiscoverer(IUPnPDeviceFinder deviceFinder, IUPnPInteractionFactory upnpInteractionFactory, IDeviceInterfaceFactory interfaceFactory)
        {
            _deviceFinder = deviceFinder;
            _interactionFactory = upnpInteractionFactory;
            _interfaceFactory = interfaceFactory;
            _service = "upnp:rootdevice";
            _scanning = false;
            _uPnPDeviceInterfaces = new Dictionary<IDeviceIdentifier, List<IDeviceInterface>>();
            _missingDeviceTimer = new Timer(30000);
        }
        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

        /// <summary>
        /// Static, so each instance raises it in addition to its own events.
        /// </summary>
        internal static event EventHandler<InterfaceFoundEventArgs> GlobalDidDiscoverDevice;
        internal static event EventHandler<InterfaceLostEventArgs> GlobalDidLoseDevice;



        #region IDeviceInterfaceDiscoverer Implementation

        void IDeviceInterfaceDiscoverer.StartInterfaceDiscovery()
        {
            if (_scanning)
            {
                return;
            }

            Logger.Info("Starting interface discovery");
            _scanning = true;
            _listenForCallbacks = true;
            // The third argument registers this object as the callback that receives DeviceAdded,
            // DeviceRemoved and SearchComplete; the flags value is 0.
            _findHandle = _deviceFinder.CreateAsyncFind(_service, 0, this);
            _deviceFinder.StartAsyncFind(_findHandle);
            _missingDeviceTimer.Elapsed += MissingDeviceTimerOnElapsed;
            _missingDeviceTimer.Start();
        }

        void IDeviceInterfaceDiscoverer.StopInterfaceDiscovery()
        {
            if (!_scanning)
            {
                return;
            }

            Logger.Info("Stopping interface discovery");
            _scanning = false;
            _listenForCallbacks = false;
            // The handle is not cleared; a later start creates a fresh one.
            _deviceFinder.CancelAsyncFind(_findHandle);
            _missingDeviceTimer.Elapsed -= MissingDeviceTimerOnElapsed;
            _missingDeviceTimer.Stop();
        }

        void IDeviceInterfaceDiscoverer.ForceRescan()
        {
            Logger.Info("Forcing a rescan");
            if (_scanning)
            {
                // Runs only while discovery is running, reusing the last find handle.
                _deviceFinder.StartAsyncFind(_findHandle);
            }
        }
        #endregion

        #region IUPnPDeviceFinderCallback implementation

        /// <summary>
        /// Drops null devices, callbacks after stop and other models, and builds the interaction
        /// and interface on the callback thread. Registration is handed to a thread-pool task, so
        /// the callback returns before Init runs.
        /// </summary>
        void IUPnPDeviceFinderCallback.DeviceAdded(int findData, UPnPDevice device)
        {
            if (device == null || !_listenForCallbacks || !IsFoundUPnPDeviceSupported(device))
            {
                return;
            }
            Logger.InfoFormat("Compatible UPnP device found - [{0}]", device.UniqueDeviceName);

            var upnpInteractor = GetUPnPCommandObject(device);

            var newInfoInterface = (UPnPDeviceInterface)_interfaceFactory.Create<UPnPDeviceInterface>(upnpInteractor);

			// This string is the uuid used to match against existing keys and later in
			// IsKnownDevice; an empty one cannot be tracked, so the interface is cleaned up at
			// once.
			var deviceIdentifier = newInfoInterface.DeviceIdentifier;

            if (string.IsNullOrEmpty(deviceIdentifier))
            {
                ((IDeviceInterface)newInfoInterface).Cleanup();
                return;
            }
			Task.Run(() =>{
				lock (_syncLock)
				{
                    
					// Checked inside the lock, so two callbacks for the same device cannot both
					// register it; the second one finds the key and adds nothing.
					if (!_uPnPDeviceInterfaces.Any(it => it.Key.IsEqual(deviceIdentifier)))
					{
						newInfoInterface.Init();
						var foundInterfaces = new List<IDeviceInterface> { newInfoInterface };
						// MacAddress is read after Init; the same composite identifier becomes the
						// map key, the interface's DeviceIdentifierModel and the event argument.
						var identifier = new DeviceIdentifier(new Dictionary<string, string>{{ "uuid", deviceIdentifier }, {"mac", ((IInfoDeviceInterface)newInfoInterface).MacAddress}});
						newInfoInterface.DeviceIdentifierModel = identifier;
					    _uPnPDeviceInterfaces.Add(identifier, foundInterfaces);
						// Discovery handlers run while _syncLock is still held.
						CallDidDiscoverDeviceInterface(foundInterfaces, identifier);
					}
				}
			});
		}

        /// <summary>
        /// Called by the UPnP finder and by the missing-device timer tasks. The lookup and removal
        /// run under _syncLock, like the adds.
        /// </summary>
        void IUPnPDeviceFinderCallback.DeviceRemoved(int findData, string uuid)
        {
            // Checked before taking the lock, so a removal that arrives after stop is dropped.
            if (!_listenForCallbacks)
            {
                return;
            }

            Logger.InfoFormat("Compatible UPnP device lost - [{0}]", uuid);
            IDeviceIdentifier deviceIdentifier;
            lock (_syncLock)
            {
                if (IsKnownDevice(uuid, out deviceIdentifier))
                {
                    var lostInterfaces = _uPnPDeviceInterfaces[deviceIdentifier];
                    if (lostInterfaces != null)
                    {
                        var tempInterfaces = new List<IDeviceInterface>();
                        foreach (var deviceInterface in lostInterfaces)
                        {
                            deviceInterface.Cleanup();
                            tempInterfaces.Add(deviceInterface);
                            // Removes the map entry, not the list being walked, so the loop
                            // continues over the captured list.
                            _uPnPDeviceInterfaces.Remove(deviceIdentifier);
                        }
                        // Handlers get a new list of the interfaces already cleaned up and run
                        // while _syncLock is held.
                        CallDidLoseDeviceInterface(tempInterfaces, deviceIdentifier);
                    }
                }
                else
                {
                    Logger.Info("Lost device was not known");
                }
            }
        }

        /// <summary>
        /// Only logged; the find handle and all state are left as they are.
        /// </summary>
        void IUPnPDeviceFinderCallback.SearchComplete(int findData)
        {
            Logger.Info("UPnP search complete - should still be searching");
        }

        #endregion

        /// <summary>
        /// Runs on a thread-pool thread. It skips when stopped or when nothing is known; otherwise
        /// it stops the timer so checks cannot overlap, looks up each stored uuid on its own task,
        /// and restarts the timer after all lookups end.
        /// </summary>
        private void MissingDeviceTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            if (!_listenForCallbacks || (_uPnPDeviceInterfaces.Count == 0))
            {
                return;
            }

            Logger.Info("Checking for missing UPnP devices");
            _missingDeviceTimer.Stop();
            var tasks = new List<Task>();
            // The keys are copied under _syncLock, so an add task cannot change them mid-walk.
            List<IDeviceIdentifier> upnpDevices;
            lock (_syncLock)
            {
                upnpDevices = _uPnPDeviceInterfaces.Keys.ToList();
            }

            foreach(var upnpDevice in upnpDevices)
            {
                string uuid;
                if (upnpDevice.DeviceIdentifierData.TryGetValue("uuid",out uuid))
                {
                    tasks.Add(
                        Task.Run(() =>
                        {
                            // FindByUDN takes the UDN form "uuid:" plus the id, so a stored id
                            // "abc" is looked up as "uuid:abc"; a null result counts as gone, and
                            // DeviceRemoved takes the lock itself.
                            if (_deviceFinder.FindByUDN(string.Format("uuid:{0}", uuid)) == null)
                            {
                                Logger.InfoFormat("Could not find [{0}], calling remove", uuid);
                                ((IUPnPDeviceFinderCallback)this).DeviceRemoved(_findHandle, uuid);
                            }
                        }));
                }
            }

            if (tasks.Count > 0)
            {
                // The continuation runs whether or not a lookup threw, so the timer resumes in
                // either case.
                Task.WhenAll(tasks).ContinueWith(val =>
                {
                    _missingDeviceTimer.Start();
                });
            }
        }


        /// <summary>
        /// Only model number "ZD2B" is accepted; GetUPnPCommandObject needs a case for each
        /// accepted model, or it returns null.
        /// </summary>
        private bool IsFoundUPnPDeviceSupported(IUPnPDevice foundDevice)
        {
            return foundDevice.ModelNumber == "ZD2B";
        }

        private IUPnPInteraction GetUPnPCommandObject(IUPnPDevice foundDevice)
        {
            IUPnPInteraction commandObject = null;
            switch (foundDevice.ModelNumber)
            {
                case "ZD2B":
                   commandObject = _interactionFactory.GetUPnPInteractor<FrontierUPnPInteraction>(foundDevice);
                   break;
            }
            return commandObject;
        }

        /// <summary>
        /// Returns the first key whose list holds a DeviceInterface with a DeviceIdentifier equal
        /// to the uuid; on an empty map or no match it returns false and a null key. Callers hold
        /// _syncLock.
        /// </summary>
        private bool IsKnownDevice(string uuid, out IDeviceIdentifier knownDevice)
        {
            if (_uPnPDeviceInterfaces.Count == 0)
            {
                knownDevice = null;
                return false;
            }

            var wasKnown = false;
            knownDevice = null;
            foreach (var uPnPDeviceInterface in _uPnPDeviceInterfaces)
            {
                if (uPnPDeviceInterface.Value != null)
                {
                    if (uPnPDeviceInterface.Value.OfType<DeviceInterface>().Any(castListItem => castListItem.DeviceIdentifier == uuid))
                    {
                        wasKnown = true;
                        knownDevice = uPnPDeviceInterface.Key;
                        break;
                    }
                }
            }
            return wasKnown;
        }

        /// <summary>
        /// Builds one event argument, shared by the instance event, which fires first, and the
        /// static event.
        /// </summary>
        private void CallDidDiscoverDeviceInterface(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifer)
        {
            var eventArgs = new InterfaceFoundEventArgs(newInterfaces, deviceIdentifer);
            if (DidDiscoverDeviceInterface != null)
            {
                DidDiscoverDeviceInterface(this, eventArgs);
            }
            if (GlobalDidDiscoverDevice != null)
            {
                GlobalDidDiscoverDevice(this,eventArgs);
            }
        }

        private void CallDidLoseDeviceInterface(IEnumerable<IDeviceInterface> lostInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            var eventArgs = new InterfaceLostEventArgs(lostInterfaces, deviceIdentifier);
            if (DidLoseDeviceInterface != null)
            {
                DidLoseDeviceInterface(this, eventArgs);
            }
            if (GlobalDidLoseDevice != null)
            {
                GlobalDidLoseDevice(this, eventArgs);
            }
        }
    }
}
