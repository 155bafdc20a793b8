using System;
using System.Diagnostics.CodeAnalysis;
using BluetoothUtility.Core.Interfaces;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using Logger.Core;
using SpeakerInformationManager.Core.Interfaces;

namespace BluetoothUtility.Core.Source
{
	/// <summary>
	/// A static class containing extension on the @{IDevice} type.
	/// </summary>
	public static class DevicePackageExtensions
	{
		private static readonly ILog Log = LogManager.GetLogger<ISpeakerInfoPackage>();

		/// <summary>
		/// An extension that gets the device package from the manager service.
		/// </summary>
		/// <param name="device">The IDevice to extend.</param>
		/// <param name="simService"></param>
		/// <returns>An ISpeakerInfoPackage loaded with the appropriate package data.</returns>
		public static ISpeakerInfoPackage GetPackage(this IDevice device, ISpeakerInfoService simService)
		{
			ISpeakerInfoPackage package = null;
			// USB identity is preferred; the info interface is used only when there is no USB
			// interface, and the device itself must not be null.
			var usbInterface = device.BestInterfaceForProtocol<IUsbDeviceInterface>();

			if (usbInterface != null)
			{
				var usbVid = usbInterface.VendorId;
				var usbPid = usbInterface.ProductId;

				// A zero vendor or product ID is treated as unreadable and gives a null package
				// rather than a lookup.
				if ((usbVid == 0) || (usbPid == 0))
				{
					Log.Error("Unable to retrieve valid Vendor ID/Product ID");
				}
				else
				{
					package = simService.GetPackage(usbVid, usbPid);
					Log.InfoFormat("Using package from [VID:{0} PID:{1}]", usbInterface.VendorId, usbInterface.ProductId);
				}
			}
			else
			{
				Log.Info("USB Interface is invalid, using Info Interface");
				var infoInterface = device.BestInterfaceForProtocol<IInfoDeviceInterface>();

				if (infoInterface != null)
				{
					package = simService.GetPackage(infoInterface.MacAddress, infoInterface.FirmwareVersion);
					Log.InfoFormat("Using package from [MAC:{0} Firmware:{1}]", infoInterface.MacAddress, infoInterface.FirmwareVersion);
				}
			}

			// Returns null when no interface gives usable identity, and callers check for that.
			return package;
		}
	}
}
