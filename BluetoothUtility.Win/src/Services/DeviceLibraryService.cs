using BluetoothUtility.Core.Interfaces;
using DeviceLibrary.Core;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;

namespace BluetoothUtility.Win.Services
{
    /// <summary>
    /// Holds the program's one device manager, taken from the factory once, and the speaker the
    /// program is working with.
    /// </summary>
    internal class DeviceLibraryService : IDeviceLibraryService
    {
        private readonly IDeviceManager _deviceManager;

        public DeviceLibraryService(IDeviceManagerFactory deviceManagerFactory)
        {
            _deviceManager = deviceManagerFactory.GetDeviceManager();
        }

        public IDeviceManager DeviceManager => _deviceManager;

        /// <summary>
        /// Null while no speaker is current.
        /// </summary>
        public IDevice CurrentDevice { get; set; }

        /// <summary>
        /// The HID discoverer the application added to the manager once its window existed.
        /// </summary>
        public HidDeviceInterfaceDiscoverer HidDiscoverer { get; set; }
    }
}
