namespace BluetoothUtility.ResourceLibrary
{
    /// <summary>
    /// Registry locations.
    /// </summary>
    public static class RegistryLocations
    {
        /// <summary>
        /// The default registry location.
        /// </summary>
        public const string DefaultRegistryLocation = "SOFTWARE\\Ixtemex & Norbetix\\Bluetooth Utility";

        /// <summary>
        /// The default registry location32.
        /// </summary>
        public const string DefaultRegistryLocation32 = "SOFTWARE\\Wow6432Node\\Ixtemex & Norbetix\\Bluetooth Utility";

        /// <summary>
        /// The auto run registry location.
        /// </summary>
        public const string AutoRunRegistryLocation = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        /// <summary>
        /// The checked auto run key.
        /// </summary>
        public const string CheckedAutoRunKey = "CheckedAutoRun";

        /// <summary>
        /// The launch application key.
        /// </summary>
        public const string LaunchApplicationKey = "LaunchApplication";
    }
}
