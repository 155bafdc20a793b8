/*
 * Pairs a HospitalityCommand with its boolean outcome in public, writable fields.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
	public class HospitalityCommandEventArgs : EventArgs
	{
		public bool Result;
		public HospitalityCommand Command;
	}
}
