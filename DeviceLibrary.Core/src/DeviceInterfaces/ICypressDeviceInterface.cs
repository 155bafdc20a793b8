/*
 * Adds bootloader checks, bootloader exits and firmware version strings for two components,
 * Cypress and Capsense, to a device interface.
 */
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface ICypressDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        bool IsCypressInBootloader();
        bool IsCapsenseInBootloader();

        void ExitCapsenseBootloader();
        void ExitCypressBootloader();

        string CypressFirmwareVersion { get; }
        string CapsenseFirmwareVersion { get; }
    }
}
