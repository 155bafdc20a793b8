/*
 * Creates HID interaction objects that share one INativeMethods instance. The PX variant takes an
 * extra ftmPids list. HidDeviceModel carries per-device HID fields.
 */
using System;
using System.Management;
using System.Diagnostics.CodeAnalysis;

namespace DeviceLibrary.Win.Hid
{
    class HidInteractionFactory : IHidInteractionFactory
    {
        private readonly INativeMethods _nativeMethods;

        public HidInteractionFactory(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        IHidInteraction IHidInteractionFactory.GetHidInteraction(byte[] normalPids, byte[] dfuPids, byte[] sharePids)
        {
            return new HidInteraction(_nativeMethods, normalPids, dfuPids, sharePids);
        }

        /// <summary>
        /// Returns the PX variant, whose location lookup also matches the extra FTM product ids.
        /// </summary>
        IHidInteraction IHidInteractionFactory.GetPxHidInteraction(byte[] normalPids, byte[] dfuPids, byte[] sharePids, byte[] ftmPids)
        {
            return new PxHidInteraction(_nativeMethods, normalPids, dfuPids, sharePids, ftmPids);
        }
    }

    /// <summary>
    /// Holds one device's path, native handle, report lengths, ids, BCD version and product string,
    /// with no behaviour of its own.
    /// </summary>
    [ExcludeFromCodeCoverage]
    class HidDeviceModel
    {
        internal string Path { get; set; }
        internal IntPtr DeviceReference { get; set; }
        internal uint InputReportLength { get; set; }
        internal uint OutputReportLength { get; set; }
        internal short VendorId { get; set; }
        internal short ProductId { get; set; }
        internal short BcdVersion { get; set; }
        internal string ProductString { get; set; }
    }
}
