/*
 * Wraps Win32 HID calls made through INativeMethods so callers can open a device handle, read its
 * capabilities and attributes, and exchange fixed-length reports. Each send builds a buffer whose
 * first byte is a report id or descriptor byte. Each send or read runs a blocking WriteFile or
 * ReadFile guarded by a 2-second timer that cancels pending I/O on the handle. The GetData methods
 * chain a send and a read on the same handle. GetLocationId matches a device path against WMI USB
 * controller associations, and falls back to a character taken from the path.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using DeviceLibrary.Win.Tools;
using global::Logger.Core;
using Timer = System.Timers.Timer;

namespace DeviceLibrary.Win.Hid
{
    internal partial class HidInteraction : IHidInteraction
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly INativeMethods _nativeMethods;
        /// <summary>
        /// Normal PIDs are used only by GetLocationId, to choose which WMI entries to examine.
        /// </summary>
        protected readonly byte[] _normalPids;
        /// <summary>
        /// DFU and share PIDs make CreateDeviceHandle open the device with shared access; DFU PIDs
        /// also count in GetLocationId.
        /// </summary>
        protected readonly byte[] _dfuPids;
        protected readonly byte[] _sharePids;

        public HidInteraction(INativeMethods nativeMethods, byte[] normalPids, byte[] dfuPids, byte[] sharePids)
        {
            _nativeMethods = nativeMethods;
            _normalPids = normalPids;
            _dfuPids = dfuPids;
            _sharePids = sharePids;
        }

        /// <summary>
        /// A PID matches when its four-digit uppercase hex form appears anywhere in the path; for
        /// example, 0x2A is searched for as "002A". Matched devices open with read and write
        /// sharing (3), others exclusively (0); both ask for read and write access (0xC0000000) and
        /// open only an existing device (3).
        /// </summary>
        IntPtr IHidInteraction.CreateDeviceHandle(string path)
        {
            IntPtr result;
            if (_dfuPids.Any(pid => path.Contains($"{pid:X4}")) || _sharePids.Any(pid => path.Contains($"{pid:X4}")))
            {
                result = _nativeMethods.CreateFile(path,
                    0xC0000000u,
                    3u, IntPtr.Zero,
                    3u, 0u, IntPtr.Zero);
            }
            else
            {
                result = _nativeMethods.CreateFile(path, 0xC0000000u, 0u, IntPtr.Zero,
                    3u, 0u, IntPtr.Zero);
            }
            
            // Failure is turned into IntPtr.Zero rather than the invalid handle value; the other
            // methods reject both.
            if (result == NativeMethods.InvalidHandleValue)
            {
                Logger.FatalFormat("Could not create device handle - {0}", new Win32Exception());
                return IntPtr.Zero;
            }

            return result;
        }

        /// <summary>
        /// Returns input report length, output report length and usage page, in that order. Returns
        /// null when the handle is zero or invalid, or when the preparsed data can't be obtained.
        /// </summary>
        Tuple<uint, uint, ushort> IHidInteraction.GetCapabilities(IntPtr handle)
        {
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return null;
            }

            Tuple<uint, uint, ushort> tuple = null;
            IntPtr value = IntPtr.Zero;
            NativeMethods.HidCaps hidCaps = default(NativeMethods.HidCaps);
            if (_nativeMethods.HidD_GetPreparsedData(handle, ref value))
            {
                try
                {
                    _nativeMethods.HidP_GetCaps(value, ref hidCaps);
                    tuple = new Tuple<uint, uint, ushort>((uint) hidCaps.InputReportByteLength,
                        (uint) hidCaps.OutputReportByteLength, (ushort) hidCaps.UsagePage);
                }
                finally
                {
                    // Freed in finally so the preparsed data is released even if reading the caps
                    // throws.
                    _nativeMethods.HidD_FreePreparsedData(ref value);
                }
            }
            else
            {
                Logger.Error("Could not get capabilities");
            }
            return tuple;
        }

        /// <summary>
        /// Unlike most methods here, the handle isn't checked first; a failed attributes call
        /// yields null.
        /// </summary>
        Tuple<short, short> IHidInteraction.GetVendorAndProductIds(IntPtr handle)
        {
            Tuple<short, short> result = null;
            NativeMethods.HIDD_ATTRIBUTES attribs;
            attribs = new NativeMethods.HIDD_ATTRIBUTES();
            // The HID attributes call expects Size to hold the structure's size before it is made.
            attribs.Size = Marshal.SizeOf(attribs);
            if (_nativeMethods.HidD_GetAttributes(handle, ref attribs))
            {
                Logger.InfoFormat("Vendor ID - {0} :: Product ID - {1}", attribs.VendorID, attribs.ProductID);
                result = new Tuple<short, short>(attribs.VendorID, attribs.ProductID);
            }
            else
            {
                Logger.Info("Could not pull vendor and product ids");
            }
            return result;
        }

        /// <summary>
        /// Returns 0 when the attributes can't be read.
        /// </summary>
        short IHidInteraction.GetBcdVersion(IntPtr handle)
        {
            short result = 0;
            NativeMethods.HIDD_ATTRIBUTES attribs;
            attribs = new NativeMethods.HIDD_ATTRIBUTES();
            attribs.Size = Marshal.SizeOf(attribs);
            if (_nativeMethods.HidD_GetAttributes(handle, ref attribs))
            {
                Logger.InfoFormat("Version number (Bcd Version) - [{0}]", attribs.VersionNumber);
                result = attribs.VersionNumber;
            }
            else
            {
                Logger.Info("Could not pull vendor and product ids");
            }
            return result;
        }

        /// <summary>
        /// The 255-byte array is cut to exactly two bytes: the report id, then the single data
        /// byte. A failure is only logged, so callers get no result.
        /// </summary>
        void IHidInteraction.SendFeatureReport(IntPtr handle, byte reportId, byte report)
        {
            var buffer = new byte[255];
            Array.Resize(ref buffer, 2);
            buffer[0] = reportId;
            buffer[1] = report;
            if (_nativeMethods.HidD_SetFeature(handle, buffer, buffer.Length))
            {
                Logger.InfoFormat("Feature report success Report Id: {0} :: Report Data: {1}", reportId, report);
            }
            else
            {
                var error = new Win32Exception();
                Logger.ErrorFormat("Feature report failure - {0}", error);
            }
        }

        /// <summary>
        /// Writes one report of exactly inputReportLength bytes: the report id, the command byte,
        /// then zeros.
        /// </summary>
        bool IHidInteraction.SendRawCommand(IntPtr handle, byte reportId, byte command, uint inputReportLength, byte descriptorByte)
        {
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return false;
            }

            // The zero test must come first. inputReportLength is unsigned, so 0 - 1 wraps to
            // uint.MaxValue and would pass the second test. Lengths 0 and 1 are rejected because
            // the buffer needs room for two bytes.
            if (inputReportLength == 0 || (inputReportLength - 1) < 1)
            {
                return false;
            }

            var result = false;
            // If WriteFile is still blocked after 2 seconds, the timer cancels all I/O this
            // process issued on the handle (CancelIoEx with a null overlapped pointer). The write
            // then fails and is logged instead of hanging. The timer fires on a thread-pool
            // thread.
            var timer = new Timer(2000);
            timer.Elapsed += (sender, args) => { _nativeMethods.CancelIoEx(handle, IntPtr.Zero); };
            timer.Start();
            Logger.DebugFormat("SendRawCommand [{0}]", command);
            var sendBuffer = new byte[inputReportLength];
            sendBuffer[0] = reportId;
            sendBuffer[1] = command;
            uint numberOfBytesWritten;
            if (_nativeMethods.WriteFile(handle, sendBuffer, (uint)sendBuffer.Length, out numberOfBytesWritten, IntPtr.Zero))
            {
                result = true;
            }
            else
            {
                Logger.ErrorFormat("Could not send data - {0}", new Win32Exception());
                result = false;
            }
            // Stopped and closed right after the write so the timer doesn't keep firing against
            // later I/O on the same handle.
            timer.Stop();
            timer.Close();
            return result;
        }

        /// <summary>
        /// The argument order differs from the other overload: length comes before report id. The
        /// command must fit in inputReportLength - 1 bytes or BlockCopy throws; for example, a
        /// length of 64 allows up to 63 command bytes after the report id.
        /// </summary>
        bool IHidInteraction.SendRawCommand(IntPtr handle, uint inputReportLength, byte reportId, byte[] command)
        {
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return false;
            }

            if (inputReportLength == 0 || (inputReportLength - 1) < 1)
            {
                return false;
            }

            var result = false;
            var timer = new Timer(2000);
            timer.Elapsed += (sender, args) => { _nativeMethods.CancelIoEx(handle, IntPtr.Zero); };
            timer.Start();
            Logger.DebugFormat("SendRawCommand [{0}]", BitConverter.ToString(command));
            var sendBuffer = new byte[inputReportLength];
            sendBuffer[0] = reportId;
            Buffer.BlockCopy(command, 0, sendBuffer, 1, command.Count());
            uint numberOfBytesWritten;
            if (_nativeMethods.WriteFile(handle, sendBuffer, (uint) sendBuffer.Length, out numberOfBytesWritten, IntPtr.Zero))
            {
                result = true;
            }
            else
            {
                Logger.ErrorFormat("Could not send data - {0}", new Win32Exception());
                result = false;
            }
            timer.Stop();
            timer.Close();
            return result;
        }

        /// <summary>
        /// Sends an ASCII string in one report: the descriptor byte first, then the characters,
        /// padded with zeros to inputReportLength. For example, "AB" with a length of 64 gives the
        /// descriptor byte, 0x41, 0x42, then 61 zeros.
        /// </summary>
        bool IHidInteraction.SendCommand(IntPtr handle, string command, uint inputReportLength, byte descriptorByte)
        {
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return false;
            }

            // The string must leave room for the leading byte, so its length can be at most
            // inputReportLength - 1. The zero test keeps the unsigned subtraction from wrapping.
            if (inputReportLength == 0 || Convert.ToUInt32(command.Length) > (inputReportLength - 1))
            {
                return false;
            }

            // Characters outside ASCII encode as '?', so the byte count equals the string length;
            // an empty string is rejected next.
            var sendBuffer = Encoding.ASCII.GetBytes(command.ToCharArray());

            if (sendBuffer.Length == 0)
            {
                return false;
            }

            var buffer = new byte[255];
            // Array.Resize leaves exactly inputReportLength bytes, truncating the 255 or padding
            // with zeros.
            Array.Resize(ref buffer, (int)inputReportLength);

            if (buffer.Length == 0)
            {
                return false;
            }

            buffer[0] = descriptorByte;

            Buffer.BlockCopy(sendBuffer, 0, buffer, 1, sendBuffer.Length);

            var result = false;
            // The timer starts only after the buffer is built, so its 2 seconds cover just the
            // write.
            var timer = new Timer(2000);
            timer.Elapsed += (sender, args) => { _nativeMethods.CancelIoEx(handle, IntPtr.Zero);};
            timer.Start();
            Logger.DebugFormat("SendCommand [{0}]", command);
            uint numberOfBytesWritten;
            if (_nativeMethods.WriteFile(handle, buffer, (uint)buffer.Length, out numberOfBytesWritten, IntPtr.Zero))
            {
                result = true;
            }
            else
            {
                Logger.ErrorFormat("Could not send data - {0}", new Win32Exception());
                result = false;
            }
            timer.Stop();
            timer.Close();
            return result;
        }

        /// <summary>
        /// Reads one report of outputReportLength bytes. A bad handle yields a one-byte zero array.
        /// A failed or cancelled read is logged, but the buffer is still returned, zero wherever
        /// nothing was read.
        /// </summary>
        byte[] IHidInteraction.ReadRawCommand(IntPtr handle, uint outputReportLength)
        {
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return new byte[1];
            }

            var receiveBuffer = new byte[outputReportLength];
            uint numberOfBytesRead;
            var timer = new Timer(2000);
            timer.Elapsed += (sender, args) => { _nativeMethods.CancelIoEx(handle, IntPtr.Zero);};
            timer.Start();
            if (_nativeMethods.ReadFile(handle, receiveBuffer, outputReportLength, out numberOfBytesRead, IntPtr.Zero))
            {
                Logger.DebugFormat("ReadRawCommand [{0}]", BitConverter.ToString(receiveBuffer));
            }
            else
            {
                Logger.ErrorFormat("Could not get data - {0}", new Win32Exception());
            }
            timer.Stop();
            timer.Close();
            return receiveBuffer;
        }

        /// <summary>
        /// Returns "" for a bad handle or a failed read; otherwise it returns the report text after
        /// the first byte, via ParseForString.
        /// </summary>
        string IHidInteraction.ReadCommand(IntPtr handle, uint outputReportLength)
        {
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return "";
            }

            var parsedReadBuffer = "";
            // The buffer is at least 255 bytes and grows to outputReportLength when that is
            // longer.
            var receiveBuffer = new byte[Math.Max(255u, outputReportLength)];
            uint numberOfBytesRead;
            var timer = new Timer(2000);
            timer.Elapsed += (sender, args) => { _nativeMethods.CancelIoEx(handle, IntPtr.Zero); };
            timer.Start();
            // Only outputReportLength bytes are requested even when the buffer is larger; the
            // remaining zeros are stripped as NULs by ParseForString.
            if (_nativeMethods.ReadFile(handle, receiveBuffer, outputReportLength, out numberOfBytesRead, IntPtr.Zero))
            {
                parsedReadBuffer = ParseForString(receiveBuffer);
                Logger.DebugFormat("ReadCommand [{0}]", parsedReadBuffer);
            }
            else
            {
                Logger.ErrorFormat("Could not get data - {0}", new Win32Exception());
            }
            timer.Stop();
            timer.Close();
            return parsedReadBuffer;
        }

        /// <summary>
        /// The explicit interface methods are reached through a cast of this, and the descriptor
        /// byte passed is 0x01. A failed send yields an empty array with no read and no retry.
        /// </summary>
        byte[] IHidInteraction.GetDataForRawCommand(IntPtr handle, byte reportId, byte command, uint inputReportLength, uint outputReportLength)
        {
            var hidInteraction = (IHidInteraction) this;
            var sent = hidInteraction.SendRawCommand(handle, reportId, command, inputReportLength, 0x01);

            if (sent)
            {
                return hidInteraction.ReadRawCommand(handle, outputReportLength);
            }
            return new byte[0];
        }

        /// <summary>
        /// Same flow as the single-byte overload but with a multi-byte command; the send call takes
        /// length before report id.
        /// </summary>
        byte[] IHidInteraction.GetDataForRawCommand(IntPtr handle, byte reportId, byte[] command, uint inputReportLength, uint outputReportLength)
        {
            var hidInteraction = (IHidInteraction) this;
            var sent = hidInteraction.SendRawCommand(handle, inputReportLength, reportId, command);

            if (sent)
            {
                return hidInteraction.ReadRawCommand(handle, outputReportLength);
            }
            return new byte[0];
        }

        /// <summary>
        /// Tries the send up to twice. The first successful send is followed by exactly one read,
        /// whose result is returned even if it is "". Two failed sends yield "".
        /// </summary>
        string IHidInteraction.GetDataForCommand(IntPtr handle, string command, uint inputReportLength, uint outputReportLength)
        {
            var hidInteraction = (IHidInteraction)this;
            var tryAttempt = 0;
            const int totalTryAttempts = 2;

            while (tryAttempt < totalTryAttempts)
            {
                var sent = hidInteraction.SendCommand(handle, command, inputReportLength, 0x01);

                if (sent)
                {
                    return hidInteraction.ReadCommand(handle, outputReportLength);
                }

                tryAttempt++;
            }
            return "";
        }

        /// <summary>
        /// Scans the WMI associations between USB controllers and devices, looking only at entries
        /// whose MOF text contains a normal or DFU PID. A HID dependent containing the short device
        /// path marks the device found. A USB dependent supplies usbPath. The scan stops once both
        /// are set. If the device was never found, the result comes from GetFallbackPath.
        /// </summary>
        public virtual string GetLocationId(string path)
        {
            var result = "";
            var devicePath = GetShortPath(path);
            var searcher = new ManagementObjectSearcher("select * from Win32_USBControllerDevice ");
            var foundDevicePath = false;
            var usbPath = "";
            using (searcher)
            using (var results = searcher.Get())
            foreach (var mObject in results)
            using (mObject)
            {
                var mofText = mObject.GetText(TextFormat.Mof);
                if (_normalPids.Any(pid => mofText.Contains($"{pid:X4}")) || _dfuPids.Any(pid => mofText.Contains($"{pid:X4}")))
                {
                    var dependent = mObject.Properties["Dependent"].Value.ToString();

                    // Once the device is found, later HID entries skip this test and fall through
                    // to the USB test.
                    if (!foundDevicePath && dependent.Contains("HID"))
                    {
                        if (dependent.Contains(devicePath))
                        {
                            foundDevicePath = true;
                        }
                    }
                    else if (dependent.Contains("USB"))
                    {
                        var index = dependent.LastIndexOf("\\", StringComparison.Ordinal);
                        // Keeps the text after the last backslash without quotes; a dependent
                        // ending in \5&2A" gives 5&2A.
                        usbPath = dependent.Substring(index + 1).Trim('"');
                    }
                }
                // usbPath holds the latest USB entry seen, which may come before or after the HID
                // match.
                if (!foundDevicePath || string.IsNullOrEmpty(usbPath))
                {
                    continue;
                }
                  
                break;
            }
            if (foundDevicePath)
            {
                result = usbPath;
            }
            if (!string.IsNullOrEmpty(result)) { return result; }
            return GetFallbackPath(path);
        }

        /// <summary>
        /// Keeps the text between the first and last '#' and turns each remaining '#' into two
        /// backslashes, the form backslashes take in WMI object paths. For example, "x#AB#CD#y"
        /// becomes AB\\CD. The path needs at least two '#' characters, otherwise Substring throws.
        /// </summary>
        protected string GetShortPath(string longPath)
        {
            var cutPath = longPath.Substring(longPath.IndexOf('#') + 1);
            var devicePath = cutPath.Substring(0, cutPath.LastIndexOf('#'));
            return devicePath.Replace("#", "\\\\");
        }
        
        /// <summary>
        /// Returns the one character just before the last '&amp;', so "x&amp;3&amp;0000" gives "3";
        /// a null or empty path gives "".
        /// </summary>
        protected string GetFallbackPath(string path)
        {
            if (string.IsNullOrEmpty(path)) { return ""; }
            var index = path.LastIndexOf("&", StringComparison.Ordinal);
            return path[index - 1].ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Skips byte 0, the report id slot, decodes the rest as ASCII, drops NULs and trims. For
        /// example, {1, 'O', 'K', 0, 0} gives "OK".
        /// </summary>
        private string ParseForString(byte[] value)
        {
            var s = Encoding.ASCII.GetString(value, 1, value.Length - 1);
            return s.Replace("\0", "").Trim();
        }

        string IHidInteraction.GetProductString(IntPtr handle)
        {
            return _nativeMethods.HidD_GetProductString(handle);
        }
    }
}
