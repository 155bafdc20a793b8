/*
 * Lets a device be ejected and raises DeviceEjected; returnExpected defaults to true when callers
 * omit it.
 */
using DeviceLibrary.Core.CustomEventArgs;
using System;
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
	public interface IEjectDeviceInterface : IDeviceInterface, INotifyPropertyChanged
	{
		event EventHandler<DeviceEjectEventArgs> DeviceEjected;
		void Eject(bool returnExpected = true);
	}
}
