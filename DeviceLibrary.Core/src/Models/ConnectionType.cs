namespace DeviceLibrary.Core.Models
{
    /// <summary>
    /// Unknown is -1, so the default value of zero means Wireless rather than not configured.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Not Configured
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Indicate the device is wireless (WiFi, Bluetooth)
        /// </summary>
        Wireless = 0,

        /// <summary>
        /// Indicate the device is wired
        /// </summary>
        Wired = 1,
    }
}
