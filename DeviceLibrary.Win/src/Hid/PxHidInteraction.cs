/*
 * Specialises HidInteraction so that USB location lookup also recognises FTM product ids,
 * alongside the normal and DFU lists. It queries WMI USB controller links on a worker thread,
 * which the caller joins at once, and returns the base fallback when no USB entry is found.
 */
using System.Threading;
using System.Linq;
using System.Management;

namespace DeviceLibrary.Win.Hid
{
    class PxHidInteraction : HidInteraction
    {
        /// <summary>
        /// Matched the same way as the normal and DFU ids when scanning WMI entries.
        /// </summary>
        private byte[] _ftmPids;

        public PxHidInteraction(INativeMethods nativeMethods, byte[] normalPids, byte[] dfuPids, byte[] sharePids, byte[] ftmPids) : 
            base(nativeMethods, normalPids, dfuPids, sharePids)
        {
            _ftmPids = ftmPids;
        }

        /// <summary>
        /// Finds the USB instance id of the parent device through WMI, falling back to
        /// GetFallbackPath when no USB entry matches. Only the HID entry for this path marks the
        /// match; the location is the USB entry last seen with it, as in the base class.
        /// </summary>
        public override string GetLocationId(string path)
        {
            var locationId = "";
            var shortPath = GetShortPath(path);
            var foundHidPath = false;
            var usbPath = "";

            // The caller joins this thread straight away, so GetLocationId still blocks until the
            // WMI scan ends.
            var thread = new Thread(() =>
            {
                using (var usbDevices = new ManagementObjectSearcher("select * from Win32_USBControllerDevice "))
                using (var usbDeviceCollection = usbDevices.Get())
                foreach (var usbDevice in usbDeviceCollection)
                using (usbDevice)
                {
                    var mofText = usbDevice.GetText(TextFormat.Mof);

                    // Each id is formatted as four uppercase hex digits, such as 0x1A giving
                    // "001A", and matched anywhere in the entry's MOF text.
                    if (_normalPids.Any(pid => mofText.Contains(string.Format("{0:X4}", pid))) ||
                        _dfuPids.Any(pid => mofText.Contains(string.Format("{0:X4}", pid))) ||
                        _ftmPids.Any(pid => mofText.Contains(string.Format("{0:X4}", pid))))
                    {
                        var dependent = usbDevice.Properties["Dependent"].Value.ToString();

                        // Once the HID entry is matched, later HID entries fall through to the USB
                        // check instead.
                        if (!foundHidPath && dependent.Contains("HID"))
                        {
                            if (dependent.Contains(shortPath))
                            {
                                foundHidPath = true;
                            }
                        }
                        else if (dependent.Contains("USB"))
                        {
                            // Keeps the text after the last backslash and removes surrounding
                            // double quotes.
                            var pos = dependent.LastIndexOf("\\", System.StringComparison.Ordinal);

                            usbPath = dependent.Substring(pos + 1).Trim(new[] { '"' });
                        }
                    }

                    // The scan can end on the first USB entry seen after the HID match, or keep
                    // one recorded before it.
                    if (foundHidPath && !string.IsNullOrEmpty(usbPath))
                    {
                        break;
                    }
                }
            });

            thread.Start();
            thread.Join();

            if (foundHidPath)
            {
                locationId = usbPath;
            }

            if (!string.IsNullOrEmpty(locationId))
            {
                return locationId;
            }

            // Reached when no HID entry matched or no USB id was recorded.
            return GetFallbackPath(path);
        }
    }
}
