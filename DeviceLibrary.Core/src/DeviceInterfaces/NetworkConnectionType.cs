namespace DeviceLibrary.Core.DeviceInterfaces
{
    /// <summary>
    /// The zero value is Unknown, so a default value means the connection type is not known; the
    /// Models ConnectionType enum is a separate type.
    /// </summary>
    public enum NetworkConnectionType
    {
        /// <summary>
        /// Unknown Connection Type
        /// </summary>
        Unknown,

        /// <summary>
        /// Access Point Mode Type
        /// </summary>
        Ap,

        /// <summary>
        /// Wireless Local Area Network Type
        /// </summary>
        Wlan,

        /// <summary>
        /// Wired Ethernet Type
        /// </summary>
        Ethernet    
    }
}
