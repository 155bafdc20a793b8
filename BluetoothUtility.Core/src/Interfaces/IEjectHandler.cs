namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines a common interface for classes which may need to prevent tab/device
    /// switching from taking place (such as when updates are being loaded)
    /// </summary>
    public interface IEjectHandler
    {
        /// <summary>
        /// Reports whether ejecting is possible right now, which can block tab or device switching.
        /// </summary>
        bool CanEject { get; }
        bool Eject();
        /// <summary>
        /// Write-only switch that lets the owner permit or forbid ejection.
        /// </summary>
        bool EjectAllowed { set; }
    }
}
