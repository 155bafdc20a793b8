/*
 * Declares how Windows code works with HID devices: open a native handle from a device path, read
 * capabilities, vendor and product IDs, release number and product string, and exchange feature
 * reports and commands. Many operations have two overloads, one taking an open handle and one
 * taking a path. The caller supplies the report lengths, and the GetDataFor methods send and read
 * in one call.
 */
using System;

namespace DeviceLibrary.Win.Hid
{
    public interface IHidInteraction
    {
        IntPtr CreateDeviceHandle(string path);
        Tuple<uint, uint, ushort> GetCapabilities(IntPtr handle);
        Tuple<short, short> GetVendorAndProductIds(IntPtr handle);
        short GetBcdVersion(IntPtr handle);
        void SendFeatureReport(IntPtr handle, byte reportId, byte report);
        void SendFeatureReport(string path, byte reportId, byte report);
        bool SendRawCommand(IntPtr handle, byte reportId, byte command, uint inputReportLength, byte descriptorByte = 0x01);
        /// <summary>
        /// Unlike the single-byte overload, inputReportLength comes before reportId here, and the
        /// command bytes follow as a params array.
        /// </summary>
        bool SendRawCommand(IntPtr handle, uint inputReportLength, byte reportId, params byte[] command);
        bool SendCommand(IntPtr handle, string command, uint inputReportLength, byte descriptorByte = 0x01);
        bool SendCommand(string path, string command, uint inputReportLength, byte descriptorByte = 0x01);
        byte[] ReadRawCommand(IntPtr handle, uint outputReportLength);
        string ReadCommand(IntPtr handle, uint outputReportLength);
        string ReadCommand(string path, uint outputReportLength);
        byte[] GetDataForRawCommand(IntPtr handle, byte reportId, byte command, uint inputReportLength, uint outputReportLength);
        byte[] GetDataForRawCommand(IntPtr handle, byte reportId, byte[] command, uint inputReportLength, uint outputReportLength);
        string GetDataForCommand(IntPtr handle, string command, uint inputReportLength, uint outputReportLength);
        string GetDataForCommand(string path, string command, uint inputReportLength, uint outputReportLength);
        string GetLocationId(string path);
        string GetProductString(IntPtr handle);
    }

    public interface IHidInteractionFactory
    {
        /// <summary>
        /// Product IDs are passed as byte groups: normal, DFU and share, with an extra FTM group
        /// for the Px variant.
        /// </summary>
        IHidInteraction GetHidInteraction(byte[] normalPids, byte[] dfuPids, byte[] sharePids);
        IHidInteraction GetPxHidInteraction(byte[] normalPids, byte[] dfuPids, byte[] sharePids, byte[] ftmPids);
    }
}
