/*
 * Applies firmware from a path and reports through three events: progress, success with an EEPROM
 * version, or failure with an error code.
 */
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Core
{
	public interface IFirmwareDriver
	{
        event System.EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        event System.EventHandler<FirmwareProgressEventArgs> FirmwareProgressChanged;
        event System.EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        void ApplyFirmware(string path);
    }
}
