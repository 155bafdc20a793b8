/*
 * Standalone contract that reports a device's current OperatingModes value.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IModeInfoDeviceInterface
    {
        OperatingModes CurrentMode { get; }
    }
}
