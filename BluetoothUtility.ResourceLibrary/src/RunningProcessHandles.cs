namespace BluetoothUtility.ResourceLibrary
{
    /// <summary>
    /// Running process handles.
    /// </summary>
    public static class RunningProcessHandles
    {
        /// <summary>
        /// The system tray.
        /// </summary>
        public const string SystemTray = "renmebexsystemtray#startup";

        /// <summary>
        /// The bluetooth utility.
        /// </summary>
        public const string BluetoothUtility = "renmebex#startup";

        /// <summary>
        /// The bluetooth utility installer.
        /// </summary>
        public const string BluetoothUtilityInstaller = "renmebexinstaller#startup";
    }
}
