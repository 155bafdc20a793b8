namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Interface to define a quick check for flag definitions
    /// </summary>
    public interface IApplicationConfig
    {
        /// <summary>
        /// Null means no threshold is configured; nullable int lets callers tell that apart from
        /// zero.
        /// </summary>
        int? FakeBatteryThreshold { get; }
    }
}
