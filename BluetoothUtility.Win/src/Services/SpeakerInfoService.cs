/*
 * Looks up the speaker info package for a device through the injected manager, either by MAC
 * address and firmware version or by vendor and product ids. It also maps a package's SpeakerType
 * to a DeviceType.
 */
using BluetoothUtility.Core.Interfaces;
using SpeakerInformationManager.Core.Interfaces;

namespace BluetoothUtility.Win.Services
{
    internal class SpeakerInfoService : ISpeakerInfoService
    {
        private readonly ISpeakerInfoManager _manager;

        public SpeakerInfoService(ISpeakerInfoManager manager)
        {
            _manager = manager;
        }

        public ISpeakerInfoManager SpeakerInfoManager => _manager;

        public DeviceType GetDeviceType(string macAddress, string firmwareVersion)
        {
            var package = GetPackage(macAddress, firmwareVersion);

            return GetDeviceType(package);
        }

        public DeviceType GetDeviceType(ISpeakerInfoPackage package)
        {
            var deviceType = DeviceType.Unknown;

            if (package != null)
            {
                // The match is exact and case-sensitive: "P5" and "T7" map to their types, and any
                // other text, null included, stays Unknown.
                switch (package.SpeakerType)
                {
                    case "P5":
                        deviceType = DeviceType.P5;
                        break;

                    case "T7":
                        deviceType = DeviceType.T7;
                        break;
                }
            }

            return deviceType;
        }

        public ISpeakerInfoPackage GetPackage(string macAddress, string firmwareVersion)
        {
            // An empty or null MAC returns null without asking the manager, and GetDeviceType then
            // maps that to Unknown.
            return !string.IsNullOrEmpty(macAddress) ? _manager.PackageForMAC(macAddress, firmwareVersion) : null;
        }

        public ISpeakerInfoPackage GetPackage(short vendorId, short productId)
        {
            // Ids are passed as decimal text, and an id above 32767 arrives negative; for example,
            // -1 becomes "-1".
            return _manager.PackageForVidPid($"{vendorId}", $"{productId}");
        }
    }
}
