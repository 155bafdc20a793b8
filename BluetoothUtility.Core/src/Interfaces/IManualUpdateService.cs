/*
 * Single entry point for starting an update check on demand.
 */
namespace BluetoothUtility.Core.Interfaces
{
    public interface IManualUpdateService
    {
        void PerformManualUpdateCheck();
    }
}
