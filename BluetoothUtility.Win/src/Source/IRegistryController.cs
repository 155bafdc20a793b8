/*
 * Contract for reading and setting autorun, the autorun-asked flag and the launcher location.
 */
namespace BluetoothUtility.Win.Source
{
    public interface IRegistryController
    {
        bool AutoRunEnabled { get; }

        bool HasCheckedAutoRun();
        void SetCheckedAutoRun(int state = 1);
        void SetAutoRunTo(bool state);
        string GetLauncherLocation();
    }
}
