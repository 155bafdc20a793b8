using System;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Interface for services that deal with blocking the shutdown of the system from suspend.
    /// </summary>
    public interface IPowerService
    {
        /// <summary>
        /// A window handle that the implementation can use for power messages.
        /// </summary>
        IntPtr WindowHandle { get; set; }
        bool OnBatteryPower { get; }
        bool CancelShutdown { get; }
        void DisableShutdown();
        void EnableShutdown();
        /// <summary>
        /// The callback gets a bool power state; StopListeningForPowerNotification ends these
        /// calls.
        /// </summary>
        void ListenForPowerNotification(Action<bool> callback);
        void StopListeningForPowerNotification();
    }
}
