/*
 * Controls hospitality settings, namely maximum volume and Bluetooth, and reports executed
 * commands through HospitalityCommandExecuted.
 */
using System;

namespace DeviceLibrary.Core.DeviceInterfaces
{
	using System.ComponentModel;

	using DeviceLibrary.Core.CustomEventArgs;

	public interface IHospitalityDeviceInterface : IDeviceInterface, INotifyPropertyChanged
	{
		event EventHandler<HospitalityCommandEventArgs> HospitalityCommandExecuted;
		bool ChangeRequiresRestart { get; }
		int VolumeStates { get; }
		int GetMaxVolume();
		void SetMaxVolume();
		void SetMaxVolume(int percent);
		void ResetMaxVolume();
		void EnableBluetooth();
		void DisableBluetooth();
		/// <summary>
		/// Callers can check a HospitalityFeature here before calling the methods that depend on
		/// it.
		/// </summary>
		bool DoesSupport(HospitalityFeature feature);
	}
}
