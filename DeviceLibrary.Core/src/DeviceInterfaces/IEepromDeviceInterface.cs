/*
 * Standalone contract, outside IDeviceInterface, for FTM entry/exit and EEPROM version checks.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IEepromDeviceInterface
	{
		void EnterFTM();
		void ExitFTM();

		void PushInEepromVersion(int value);
		bool IsValidEepromVersion();
	}
}
