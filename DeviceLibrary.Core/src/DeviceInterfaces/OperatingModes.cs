/*
 * Device operating modes; Unknown is listed last, so default(OperatingModes) is Normal, not
 * Unknown.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    public enum OperatingModes
    {
        Normal,

        Isu,

        Dfu,

        Lfu,

        Service,

        Limbo,

        Hospitality,

        Unknown
    }
}
