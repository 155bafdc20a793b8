using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using GalaSoft.MvvmLight.Messaging;
using Logger.Core;

namespace BluetoothUtility.Core.Source
{
	/// <summary>
	/// A class that knows whether the main device can be ejected or not.
	/// </summary>
	public class EjectHandler : IEjectHandler
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(EjectHandler));
		private IDevice _device;
		private bool _ejectAllowed;

		public EjectHandler(IDeviceManager deviceManager)
		{
			_ejectAllowed = true;

			// Keeps a single tracked device, which is the first one discovered and is dropped when
			// it is lost.
			deviceManager.DidLoseDevice += (sender, args) =>
			{
				if ((_device != null) && _device.Equals(args.LostDevice))
				{
					_device = null;
				}
			};

			deviceManager.DidDiscoverDevice += (sender, args) =>
			{
				if (_device == null)
				{
					_device = args.NewDevice;
				}
			};

			// Updates replace the tracked instance only when they are of the tracked device, so an
			// update alone never starts tracking and another device's update never replaces it.
			deviceManager.DidUpdateDevice += (sender, args) =>
			{
				if ((_device != null) && _device.Equals(args.UpdatedDevice))
				{
					_device = args.UpdatedDevice;
				}
			};
		}

		/// <summary>
		/// Reports only whether the device can be ejected now and ignores EjectAllowed, which Eject
		/// checks separately.
		/// </summary>
		bool IEjectHandler.CanEject => (_device != null) && (_device.BestInterfaceForProtocol<IEjectDeviceInterface>() != null);

		bool IEjectHandler.Eject()
		{
			if (!_ejectAllowed)
			{
				Log.Warn("Eject was called, but was not allowed");
				return false;
			}

			if (_device == null)
			{
				Log.Warn("Eject was called, with a null device");
				return false;
			}

			var ejectInterface = _device.BestInterfaceForProtocol<IEjectDeviceInterface>();

			if (ejectInterface == null)
			{
				Log.Warn("Eject was called, but no eject interface found");
				return false;
			}

			Log.Info("Eject is possible, now calling");
			// The notice is sent before the eject call, so listeners hear it while the device is
			// still present.
			Messenger.Default.Send<object>("", MessengerTokens.EjectDevice);
			ejectInterface.Eject(true);
			return true;
		}

		bool IEjectHandler.EjectAllowed
		{
			set { _ejectAllowed = value; }
		}
	}
}
