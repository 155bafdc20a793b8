using System;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines a service that will notify the UI of network availablility through
    /// a callback action
    /// </summary>
    public interface INetworkAvailableService
    {
        bool IsNetworkAvailable { get; }
        /// <summary>
        /// The callback gets true when the network becomes available and false when it is lost.
        /// </summary>
        void SetNetworkChangeCallback(Action<bool> networkChangeAction);
    }
}
