/*
 * Reports whether the machine runs on battery, and can block shutdown and sleep. DisableShutdown
 * registers a shutdown block reason for WindowHandle, cancels session ending through the
 * SessionEnding handler while _cancelShutdown is true, and sets the thread execution state to keep
 * the system awake. EnableShutdown undoes all three. WindowHandle must be set before either call.
 * Power mode changes are forwarded to a single callback as a freshly read battery flag.
 */
using System;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary.Resources;
using BluetoothUtility.Win.Source;
using Logger.Core;
using Microsoft.Win32;

namespace BluetoothUtility.Win.Services
{
    internal class PowerService : IPowerService
    {
        private static readonly ILog Log = LogManager.GetLogger<PowerService>();
        private NativeMethods.SystemPowerStatus _powerStatus;
        private IntPtr _windowHandle;
        private bool _cancelShutdown;
        private Action<bool> _powerNotificationCallback;

        public IntPtr WindowHandle
        {
            get { return _windowHandle; }
            set { _windowHandle = value; }
        }

        bool IPowerService.OnBatteryPower
        {
            get
            {
                NativeMethods.GetSystemPowerStatus(ref _powerStatus);
                Log.InfoFormat("Power status - {0}", _powerStatus.ACLineStatus);
                // ACLineStatus is 0 for offline, 1 for online and 255 for unknown, so an unknown
                // status counts as battery power.
                return _powerStatus.ACLineStatus != 1;
            }
        }

        bool IPowerService.CancelShutdown
        {
            get { return _cancelShutdown; }
        }

        void IPowerService.DisableShutdown()
        {
            Log.Info("Disabling shutdown");
            NativeMethods.ShutdownBlockReasonCreate(_windowHandle, MainResource.MSG_12_B);
            // Each call adds another subscription, and one EnableShutdown removes only one of
            // them.
            SystemEvents.SessionEnding += SystemEventsOnSessionEnding;
            Log.Info("Disabling sleep");
            // ES_CONTINUOUS keeps these requirements in force for the calling thread until a later
            // call changes them.
            NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionState.EsAwaymodeRequired | NativeMethods.ExecutionState.EsContinuous | NativeMethods.ExecutionState.EsSystemRequired);
            _cancelShutdown = true;
        }

        void IPowerService.EnableShutdown()
        {
            Log.Info("Enabling shutdown");
            NativeMethods.ShutdownBlockReasonDestroy(_windowHandle);
            SystemEvents.SessionEnding -= SystemEventsOnSessionEnding;
            Log.Info("Enabling sleep");
            // ES_CONTINUOUS alone clears the system and away-mode requirements set in
            // DisableShutdown. The state is per thread, so this resets only the calling thread's
            // requirements.
            NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionState.EsContinuous);
            _cancelShutdown = false;
        }

        void IPowerService.ListenForPowerNotification(Action<bool> callback)
        {
            Log.Info("Beginning to listen for PowerModeChanged events");
            // Replaces any earlier callback, so only one callback is ever held.
            _powerNotificationCallback = callback;
            SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;
        }

        void IPowerService.StopListeningForPowerNotification()
        {
            Log.Info("Stopped listening for PowerModeChanged events");
            _powerNotificationCallback = null;
            SystemEvents.PowerModeChanged -= SystemEventsOnPowerModeChanged;
        }

        private void SystemEventsOnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // The flag comes from a fresh power status read, not from e.Mode.
            bool onBatteryPower = ((IPowerService)this).OnBatteryPower;
            Log.InfoFormat("Power mode has changed - [{0}]", e.Mode);
            Log.InfoFormat("On battery power - [{0}]", onBatteryPower);
            _powerNotificationCallback?.Invoke(onBatteryPower);
        }

        private void SystemEventsOnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Log.DebugFormat("SystemEvents.SessionEnding invoked - {0}", e.Reason);
            e.Cancel = _cancelShutdown;
            Log.DebugFormat("SystemEvents.SessionEnding cancelled - {0}", _cancelShutdown);
        }
    }
}
