/*
 * Standalone contract to enter limbo mode; IsAsleep is a property here, unlike
 * ISleepDeviceInterface.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface ILimboModeDeviceInterface
    {
        void EnterLimboMode();
        bool IsAsleep { get; }
    }
}
