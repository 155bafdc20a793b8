using DeviceLibrary.Core;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines the interface for a class that exposes functionality necessary to
    /// interact with the Device Library component
    /// </summary>
    public interface IDeviceLibraryService
    {
        IDeviceManager DeviceManager { get; }
        /// <summary>
        /// Settable so callers can change which device is the current one.
        /// </summary>
        IDevice CurrentDevice { get; set; }
    }
}
