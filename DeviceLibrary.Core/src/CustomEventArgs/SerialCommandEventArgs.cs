/*
 * Pairs a HospitalityCommand with a boolean result, shaped like HospitalityCommandEventArgs.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
	public class SerialCommandEventArgs : EventArgs
	{
		public bool Result;
		public HospitalityCommand Command;
	}
}
