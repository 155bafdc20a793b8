using System;
using System.Net.NetworkInformation;
using BluetoothUtility.Core.Interfaces;

namespace BluetoothUtility.Win.Services
{
    /// <summary>
    /// Reports whether any network connection is up, and passes each change to the callback.
    /// </summary>
    internal class NetworkAvailableService : INetworkAvailableService
    {
        private Action<bool> _networkChangeAction;

        public NetworkAvailableService()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, args) => _networkChangeAction?.Invoke(args.IsAvailable);
        }

        public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();

        /// <summary>
        /// Only one callback is kept; a later call replaces it.
        /// </summary>
        public void SetNetworkChangeCallback(Action<bool> networkChangeAction)
        {
            _networkChangeAction = networkChangeAction;
        }
    }
}
