namespace DeviceLibrary.Core.DeviceInterfaces
{
    /// <summary>
    /// Unknown is -1, so the default value of zero means None rather than unknown.
    /// </summary>
    public enum WlanEncryptionType
    {
        /// <summary>
        /// type is not known
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Pre-Shared key
        /// </summary>
        Psk = 1,

        /// <summary>
        /// Temporal Key Integrity Protocol
        /// </summary>
        Tkip = 2,

        /// <summary>
        /// Advanced Encryption Standard
        /// </summary>
        Aes = 3
    }
}
