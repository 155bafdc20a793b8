/*
 * Commands and features for hospitality control; None = 0 makes an unset HospitalityCommand read
 * as None.
 */
namespace DeviceLibrary.Core
{
	public enum HospitalityCommand
	{
		None = 0,
		EnterHospitality,
		ExitHospitality,
		GetMaxVolume,
		SetMaxVolume,
		SetCustomMaxVolume,
		ResetMaxVolume,
		EnableBluetooth,
		DisableBluetooth,
	}

	public enum HospitalityFeature
	{
		Bluetooth = 0,
		Volume,
		CustomVolume
	}
}
