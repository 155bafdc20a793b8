namespace DeviceLibrary.Core.DeviceInterfaces
{
    /// <summary>
    /// Unknown is -1, so the default value of zero means Open rather than unknown.
    /// </summary>
    public enum WlanAuthorizationType
    {
        /// <summary>
        /// Type is not known
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// The open.
        /// </summary>
        Open = 0,

        /// <summary>
        /// The wired equivalent privacy.
        /// </summary>
        Wep = 1,

        /// <summary>
        /// The Wifi protected access.
        /// </summary>
        Wpa = 2,

        /// <summary>
        /// The second generation wifi protected access.
        /// </summary>
        Wpa2 = 3
    }
}
