using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DeviceLibrary.Core.DeviceInterfaces;

namespace BluetoothUtility.Core.Source
{
	/// <summary>
	/// Extensions to ease dealing with DeviceLibrary
	/// </summary>
	public static class DeviceLibraryExtensions
	{
		/// <summary>
		/// Returns the count of previously paired devices. If 0, then the device is cleared.
		/// </summary>
		/// <param name="pairedList"> The IPairedDeviceInterface</param>
		/// <returns>The amount of devices previously paired</returns>
        public static int PairedDeviceListCount(this IPairedDeviceInterface pairedList)
        {
            // Entries equal to all-F bytes, with or without colons and in either case, are empty
            // slots and are not counted, so a cleared list gives 0.
            return pairedList.PairedDeviceList.Count(item => !item.Replace(":", "").ToUpperInvariant().Equals("FFFFFFFFFFFF"));
        }
    }
}
