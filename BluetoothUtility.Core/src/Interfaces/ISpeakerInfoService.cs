using SpeakerInformationManager.Core.Interfaces;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines a service that exposes a speaker information manager and device type retrieval
    /// mechanism.
    /// </summary>
    public interface ISpeakerInfoService
    {
        ISpeakerInfoManager SpeakerInfoManager { get; }
        /// <summary>
        /// Finds the type from the address and firmware pair; Unknown is the value for unsupported
        /// devices.
        /// </summary>
        DeviceType GetDeviceType(string macAddress, string firmwareVersion);
        DeviceType GetDeviceType(ISpeakerInfoPackage package);
        ISpeakerInfoPackage GetPackage(string macAddress, string firmwareVersion);
        /// <summary>
        /// Looks up a package by USB-style vendor and product ids instead of address and firmware.
        /// </summary>
        ISpeakerInfoPackage GetPackage(short vendorId, short productId);
    }
}
