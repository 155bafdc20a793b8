using System.Diagnostics.CodeAnalysis;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;

namespace BluetoothUtility.Core.Source
{
	/// <summary>
	/// A class containing methods to help with device interrogation.
	/// </summary>
	internal static class DeviceHelpers
	{
		/// <summary>
		/// Product IDs compared against the USB product ID to classify the device.
		/// </summary>
		private const byte T7Pid = 0x0B;
		private const byte T7DfuPid = 0x0C;
		private const byte MobileProPid = 0x24;
		private const byte CommuterPid = 0x27;
		private const byte BusinessClassPid = 0x25;
		private const byte VersatilityPid = 0x26;

		/// <summary>
		/// Determines if the device is a T7.
		/// </summary>
		/// <param name="device">The device to test.</param>
		/// <returns>True if the device is T7.</returns>
		public static bool IsDeviceT7(this IDevice device)
		{
			// A null device or a missing USB interface both count as not a T7.
			var usbInterface = (device != null) ? device.BestInterfaceForProtocol<IUsbDeviceInterface>() : null;
			// Both the normal and the DFU product ID count as T7, so a device in DFU mode still
			// matches.
			return (usbInterface != null) &&
			       ((usbInterface.ProductId == T7Pid) || (usbInterface.ProductId == T7DfuPid));
		}

		/// <summary>
		/// Determines if the device is a MobileView Pro, Commuter, Business Class or Versatility.
		/// </summary>
		/// <param name="device">The device to test.</param>
		/// <returns>True if the device is RPC.</returns>
		public static bool IsDeviceRpc(this IDevice device)
		{
			var usbInterface = (device != null) ? device.BestInterfaceForProtocol<IUsbDeviceInterface>() : null;

			if (usbInterface == null)
				return false;

			var usbPid = usbInterface.ProductId;
			// Any of the four listed product IDs makes the device RPC; Commuter is included in
			// this group.
			return (usbPid == MobileProPid) || (usbPid == CommuterPid) || (usbPid == BusinessClassPid) || (usbPid == VersatilityPid);
		}

		/// <summary>
		/// Determines if the device is a Commuter.
		/// </summary>
		/// <param name="device">The device to test.</param>
		/// <returns>True if the device is a Commuter.</returns>
		public static bool IsDeviceCommuter(IDevice device)
		{
			// Same null handling as the other checks: no device or no USB interface returns false.
			var usbInterface = (device != null) ? device.BestInterfaceForProtocol<IUsbDeviceInterface>() : null;
			return (usbInterface != null) && (usbInterface.ProductId == CommuterPid);
		}
	}
}
