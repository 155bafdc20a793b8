namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Enum for the different device types that are supported
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        /// <summary>
        /// The numeric values are explicit, so keep them stable if they are stored or compared as
        /// numbers.
        /// </summary>
        T7 = 1,
        P5 = 2
    }
}
