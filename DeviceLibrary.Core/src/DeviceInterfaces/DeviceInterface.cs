/*
 * Base class for interface objects that discoverers report, holding per-contract priorities and
 * the events those objects raise. A subclass calls RegisterPriorityForInterface to rank itself for
 * the contracts it implements, and Device reads PriorityForInterface when ordering its lists.
 * ExpectLossOfInterfaces belongs to each instance and DeviceManager subscribes to it on discovery.
 * RetainDeviceNotification is static, so a request from any instance reaches every DeviceManager
 * that subscribed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public abstract class DeviceInterface : INotifyPropertyChanged
    {
        /// <summary>
        /// Higher numbers sort first in Device's lists; NoPriority is also what an unregistered
        /// contract receives.
        /// </summary>
        public const int HighPriority = 300;
        public const int MediumPriority = 200;
        public const int LowPriority = 100;
        public const int NoPriority = 0;

        /// <summary>
        /// Keyed by contract simple name; the first priority registered for a name is the one kept.
        /// </summary>
        private readonly Dictionary<string, int> _interfaceToPriorityDictionary = new Dictionary<string, int>(); 

        public abstract string DeviceIdentifier { get; }
        public abstract void Init();

        /// <summary>
        /// Looks up the priority registered for a contract name; NoPriority when none was.
        /// </summary>
        public int PriorityForInterface(string interfaceName)
        {
            if (!_interfaceToPriorityDictionary.ContainsKey(interfaceName))
            {
                return NoPriority;
            }
            return _interfaceToPriorityDictionary[interfaceName];
        }

        /// <summary>
        /// Records one priority for each contract the given object's type implements and skips
        /// names already present, so registering 100 after 300 keeps 300.
        /// </summary>
        protected void RegisterPriorityForInterface(IDeviceInterface deviceInterface, int priority)
        {
            foreach (var interfaceImplemented in deviceInterface.GetType().GetTypeInfo().ImplementedInterfaces)
            {
                // Device also skips IHidInterface when filing, so a priority stored under that
                // name is not consulted by Device.
                if (interfaceImplemented.Name == "INotifyPropertyChanged" ||
                    interfaceImplemented.Name == "IDeviceInterface" ||
                    _interfaceToPriorityDictionary.ContainsKey(interfaceImplemented.Name))
                {
                    continue;
                }

                _interfaceToPriorityDictionary.Add(interfaceImplemented.Name, priority);
            }
        }

        #region Events and Raises 
        
        public event EventHandler<ExpectLossEventArgs> ExpectLossOfInterfaces;
        /// <summary>
        /// Static, so one invocation list is shared by all instances and a subscriber hears retain
        /// requests from any interface object.
        /// </summary>
        public static event EventHandler<RetainDeviceEventArgs> RetainDeviceNotification;
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaiseExpectLossOfInterfaces(IDeviceIdentifier deviceId)
        {
            // Copying to a local before the null check keeps an unsubscribe on another thread from
            // nulling the delegate between test and call.
            var handler = ExpectLossOfInterfaces;
            if (handler != null)
            {
                handler(this, new ExpectLossEventArgs(deviceId));
            }
        }

        protected virtual void RaiseRetainDevice(IDeviceIdentifier deviceId, bool retain)
        {
            var handler = RetainDeviceNotification;
            handler?.Invoke(this, new RetainDeviceEventArgs(deviceId, retain));
        }

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
