/*
 * Groups the interface objects found for one physical device under the names of the contracts they
 * implement, so callers can ask for the best implementation of a contract. AddInterface files an
 * object under each non-ignored contract name and re-sorts that list by the object's registered
 * priority, which lets BestInterfaceForProtocol take the head of the list. RemoveInterface undoes
 * the filing and deletes lists that become empty. HasInterfaces reports whether anything remains,
 * and DeviceManager uses it to choose between reporting an update or a loss. Equality compares the
 * keyed lists and, when both devices expose IInfoDeviceInterface, their MAC addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using DeviceLibrary.Core.DeviceInterfaces;
using Logger.Core;

namespace DeviceLibrary.Core
{
    internal class Device : IDevice
    {
        private static readonly ILog Log = LogManager.GetLogger<Device>();

        /// <summary>
        /// Contract names never used as keys in Interfaces, so filing skips them and a lookup for
        /// them finds nothing.
        /// </summary>
        private readonly List<string> _ignoredInterfaces;
        private readonly IDeviceIdentifier _identifier;

        /// <summary>
        /// Maps a contract's simple type name, without namespace, to the objects implementing it,
        /// highest priority first; two contracts sharing a simple name in different namespaces
        /// would share one list.
        /// </summary>
        internal Dictionary<string, List<IDeviceInterface>> Interfaces { get; private set; }

        internal Device(IDeviceIdentifier identifier, Dictionary<string, List<IDeviceInterface>> interfaceDictionary = null)
        {
            //setup default Device properties
            Interfaces = interfaceDictionary ?? new Dictionary<string, List<IDeviceInterface>>();
            _ignoredInterfaces = new List<string>
                                 {
                                     "IDeviceInterface",
                                     "INotifyPropertyChanged",
                                     "IHidInterface"
                                 };

            _identifier = identifier;
        }

        /// <summary>
        /// Returns the head of the list filed under T's simple name, or default (null) when T is
        /// not an interface or nothing implements it; e.g. two IInfoDeviceInterface objects at 300
        /// and 100 yield the one at 300.
        /// </summary>
        T IDevice.BestInterfaceForProtocol<T>()
        {
            if (!typeof (T).GetTypeInfo().IsInterface)
            {
                Log.Warn("T was not an interface");
                return default(T);
            }

            var interfaceName = typeof(T).Name;

            if (Interfaces.ContainsKey(interfaceName))
            {
                //this is already ordered by priority when they are added to the Interfaces
                return (T) Interfaces[interfaceName][0];
            }

            Log.DebugFormat("T is interface [{0}] - NOT Found", interfaceName);
            return default(T);
        }

        void IDevice.AddInterface(IDeviceInterface newInterface)
        {
            Log.Debug("Beginning to AddInterface");
            var interfacesAdded = new StringBuilder();
            // ImplementedInterfaces includes interfaces inherited through base types and other
            // interfaces, so one object is filed under every contract it supports.
            foreach (var interfaceImplemented in newInterface.GetType().GetTypeInfo().ImplementedInterfaces)
            {
                var interfaceName = interfaceImplemented.Name;
                if (_ignoredInterfaces.Contains(interfaceName))
                {
                    continue;
                }

                if (!Interfaces.ContainsKey(interfaceName))
                {
                    Interfaces[interfaceName] = new List<IDeviceInterface>();
                }

                // Adding the same object again skips both the add and the re-sort for that
                // contract, so repeated discovery events never duplicate entries.
                if (Interfaces[interfaceName].Contains(newInterface))
                {
                    continue;
                }

                interfacesAdded.AppendFormat(" [" + interfaceName + "],");
                Interfaces[interfaceName].Add(newInterface);
                // Each list member is ranked by its own priority for the contract being filed.
                // OrderByDescending is stable, so equal priorities keep insertion order.
                Interfaces[interfaceName] = Interfaces[interfaceName].OrderByDescending(o =>
                {
                    // Each object is ranked by the priority it registered for this contract name;
                    // objects not derived from DeviceInterface rank 0. Example: existing A at 200
                    // plus new B at 300 gives [B, A], and a new C at 0 goes last.
                    var deviceInterface = o as DeviceInterface;
                    //shouldn't get in here, but just in case
                    if (deviceInterface == null)
                    {
                        return DeviceInterface.NoPriority;
                    }
                    //return the device's registered priority for the interface
                    return deviceInterface.PriorityForInterface(interfaceName);
                }).ToList();
            }
            Log.DebugFormat("Added device interfaces -{0}", interfacesAdded.ToString().TrimEnd(','));
        }

        /// <summary>
        /// Reverses AddInterface contract by contract, removing the object by equality; contracts
        /// not filed or ignored are skipped.
        /// </summary>
        void IDevice.RemoveInterface(IDeviceInterface remInterface)
        {
            Log.Debug("Beginning to RemoveInterface");
            var interfacesRemoved = new StringBuilder();
            foreach (var interfaceImplemented in remInterface.GetType().GetTypeInfo().ImplementedInterfaces)
            {
                var interfaceName = interfaceImplemented.Name;
                if (_ignoredInterfaces.Contains(interfaceName) || !Interfaces.ContainsKey(interfaceName))
                {
                    continue;
                }

                var message = string.Empty;
                var interfaceList = Interfaces[interfaceName];
                if (interfaceList != null)
                {
                    message = " removing [" + interfaceName + "],";
                    interfaceList.Remove(remInterface);
                }
                // An emptied list is deleted rather than kept, so HasInterfaces, Equals and
                // BestInterfaceForProtocol see only contracts with live objects, and the log says
                // "clearing" instead of "removing".
                if (Interfaces[interfaceName].Count == 0)
                {
                    //remove the interface from list entirely
                    message = " clearing [" + interfaceName + "],";
                    Interfaces.Remove(interfaceName);
                }

                interfacesRemoved.Append(message);
            }

            Log.DebugFormat("Lost device interfaces -{0}", interfacesRemoved.ToString().TrimEnd(','));
        }

        /// <summary>
        /// True when at least one list is non-empty; an empty dictionary gives false, which
        /// DeviceManager treats as the device having nothing left.
        /// </summary>
        bool IDevice.HasInterfaces()
        {
            return Interfaces.Select(item => Interfaces[item.Key]).Any(interfaceList => interfaceList != null && interfaceList.Count > 0);
        }

        public override bool Equals(object obj)
        {
            var device = obj as Device;
            // A null or non-Device obj fails here, because the null-conditional yields a null
            // count that never equals an int.
            if (Interfaces.Count != device?.Interfaces?.Count)
            {
                return false;
            }

            // Except compares key-list pairs with default equality, so two pairs match only with
            // the same key and the same list object.
            if (Interfaces.Except(device.Interfaces).Any())
            {
                return false;
            }

            //if both devices have an Info interface then compare their MAC addresses
            var localInfo = ((IDevice) this).BestInterfaceForProtocol<IInfoDeviceInterface>();
            var otherInfo = ((IDevice)device).BestInterfaceForProtocol<IInfoDeviceInterface>();
            // When both expose an info contract the MAC addresses decide, ignoring case, so
            // "AA:BB" equals "aa:bb".
            if (localInfo != null && otherInfo != null)
            {
                return string.Compare(localInfo.MacAddress, otherInfo.MacAddress, StringComparison.OrdinalIgnoreCase) == 0;
            }

            //no else, all cases are already covered
            return Interfaces.SequenceEqual(device.Interfaces);
        }

        /// <summary>
        /// Uses the identity-based hash of object, so hashing tells instances apart by reference.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Delegates to the identifier, giving text such as " [mac - A1] ".
        /// </summary>
        public override string ToString()
        {
            return _identifier.ToString();
        }
    }
}
