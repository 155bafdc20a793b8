/*
 * Stands in for the Win32 SetupAPI, HID and window calls behind INativeMethods, so discovery and
 * HID code run without hardware. Enumeration yields Path at index 0 and MorePaths after it; the
 * detail call fills in the path for the last enumerated index, and CreateFile opens only Path.
 * Each WriteFile replaces the queue of answers that following ReadFile calls drain. Sent and
 * FeatureReportLengths record what the code under test did. FakeHwnd, LocatedHidInteraction and
 * its factory fill the remaining seams: a window whose hook methods do nothing, and a fixed
 * location id for every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceLibrary.Win;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.Tools;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// A T7 speaker on the HID bus as the Win32 calls see it: one HID interface that opens, gives
    /// its caps and attributes, answers the bt1_* text reports written to it (one queued answer
    /// per read) and takes feature reports. Further speakers in MorePaths are only enumerated.
    /// The message window registers and opens, and leaves every message to the default procedure.
    /// </summary>
    internal class FakeSpeakerNativeMethods : INativeMethods
    {
        /// <summary>
        /// Returned by CreateFile for Path; the calls here ignore whichever handle they are given.
        /// </summary>
        private static readonly IntPtr Handle = new IntPtr(42);
        private readonly Dictionary<string, string[]> _answers;
        private readonly short _productId;
        /// <summary>
        /// Answers for the last written command; each write replaces the queue, so lines left over
        /// from an earlier command are dropped.
        /// </summary>
        private Queue<string> _pending = new Queue<string>();
        /// <summary>
        /// The last index passed to enumeration; the detail call reads it, so each interface must
        /// be enumerated right before its detail is asked for.
        /// </summary>
        private int _index;

        public readonly List<string> Sent = new List<string>();
        public readonly List<int> FeatureReportLengths = new List<int>();
        /// <summary>
        /// These paths are only enumerated: CreateFile matches Path alone, so opening them fails.
        /// </summary>
        public readonly List<string> MorePaths = new List<string>();

        public FakeSpeakerNativeMethods(short productId, Dictionary<string, string[]> answers)
        {
            _productId = productId;
            _answers = answers;
            // The product id is written as four lowercase hex digits, e.g. 0x0B gives pid_000b;
            // the doubled braces are literal braces for string.Format.
            Path = string.Format(@"\\?\hid#vid_19b5&pid_{0:x4}#7&2a4b0c&0&0000#{{4d1e55b2-f16f-11cf-88cb-001111000030}}", productId);
        }

        public string Path { get; private set; }

        public IntPtr SetupDiGetClassDevs(ref Guid gClass, IntPtr strEnumerator, IntPtr hParent, int nFlags) => new IntPtr(7);

        /// <summary>
        /// Succeeds for indexes 0 through MorePaths.Count: with one extra path, indexes 0 and 1
        /// succeed and 2 returns false, which ends enumeration.
        /// </summary>
        public bool SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet, IntPtr nDeviceInfoData, ref Guid gClass, int nIndex,
            ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterfaceData) => (_index = nIndex) <= MorePaths.Count;

        public bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterfaceData,
            IntPtr lpDeviceInterfaceDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData)
        {
            // The size query fails as SetupAPI's does and reports the size needed: 8 bytes plus
            // two per path character.
            nRequiredSize = (uint) (8 + 2 * Path.Length);
            return false;
        }

        /// <summary>
        /// SetupAPI refuses a header size that does not match the process's packing.
        /// </summary>
        public bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterfaceData,
            ref NativeMethods.DeviceInterfaceDetailData oDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData)
        {
            // The caller must set Size to 8 in a 64-bit process and 5 in a 32-bit one; any other
            // value fails without filling the path.
            if (oDetailData.Size != (IntPtr.Size == 8 ? 8 : 5))
            {
                return false;
            }

            // Index 0 is Path and index n is MorePaths[n - 1].
            oDetailData.DevicePath = _index == 0 ? Path : MorePaths[_index - 1];
            return true;
        }

        public int SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet) => 1;

        /// <summary>
        /// Compared ignoring case, so the upper-cased path the discoverer hands back still opens.
        /// </summary>
        public IntPtr CreateFile(string strName, uint nAccess, uint nShareMode, IntPtr lpSecurity, uint nCreationFlags, uint nAttributes,
            IntPtr lpTemplate) => string.Equals(strName, Path, StringComparison.OrdinalIgnoreCase) ? Handle : NativeMethods.InvalidHandleValue;

        public bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr ol)
        {
            // Byte 0 is the report id and is skipped, and the report's trailing zero padding is
            // trimmed, so "\0bt1_get_mode\0\0..." becomes the key "bt1_get_mode".
            var command = Encoding.ASCII.GetString(lpBuffer, 1, lpBuffer.Length - 1).TrimEnd('\0');
            // Sent also guards _pending, since writes and reads may come from different threads.
            lock (Sent)
            {
                Sent.Add(command);
                string[] answer;
                // An unknown command queues nothing, so every read after it returns an empty
                // answer.
                _pending = new Queue<string>(_answers.TryGetValue(command, out answer) ? answer : new string[0]);
            }

            lpNumberOfBytesWritten = nNumberOfBytesToWrite;
            return true;
        }

        public bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr ol)
        {
            string answer;
            lock (Sent)
            {
                answer = _pending.Count > 0 ? _pending.Dequeue() : "";
            }

            // Report id 1 goes in byte 0 and the text from byte 1; the answer must fit in the
            // buffer after that byte, or GetBytes throws.
            lpBuffer[0] = 1;
            Encoding.ASCII.GetBytes(answer, 0, answer.Length, lpBuffer, 1);
            // Claims the full requested length whatever the answer's length, as a fixed-size
            // report read would.
            lpNumberOfBytesRead = nNumberOfBytesToRead;
            return true;
        }

        public int CloseHandle(IntPtr hFile) => 1;

        public bool HidD_GetPreparsedData(IntPtr hFile, ref IntPtr lpData)
        {
            // Any non-zero pointer will do; the calls below ignore it.
            lpData = new IntPtr(9);
            return true;
        }

        public bool HidD_FreePreparsedData(ref IntPtr pData) => true;

        public int HidP_GetCaps(IntPtr lpData, ref NativeMethods.HidCaps oCaps)
        {
            oCaps.InputReportByteLength = 65;
            oCaps.OutputReportByteLength = 65;
            // The usage page does not fit a short, so it is cast unchecked to keep its bit
            // pattern.
            oCaps.UsagePage = unchecked((short) 0xFFA0);
            return 0x110000;
        }

        public bool HidD_GetAttributes(IntPtr hidDeviceObject, ref NativeMethods.HIDD_ATTRIBUTES attributes)
        {
            attributes.VendorID = 0x19B5;
            // The product id decides the speaker: the tests pass one id for a normal speaker and
            // another for a DFU speaker.
            attributes.ProductID = _productId;
            attributes.VersionNumber = 0x0100;
            return true;
        }

        public string HidD_GetProductString(IntPtr hidDeviceObject) => "T7";

        /// <summary>
        /// HID refuses a report length longer than the buffer.
        /// </summary>
        public bool HidD_SetFeature(IntPtr hidDeviceObject, byte[] lpReportBuffer, int reportBufferLength)
        {
            // Recorded before the check, so a refused report still shows up in the list.
            FeatureReportLengths.Add(reportBufferLength);
            return reportBufferLength <= lpReportBuffer.Length;
        }

        public bool CancelIoEx(IntPtr hFile, IntPtr lpOverlapped) => true;

        public IntPtr RegisterDeviceNotification(IntPtr hwnd, IntPtr lpInterface, int nFlags) => new IntPtr(5);

        public bool UnregisterDeviceNotification(IntPtr hHandle) => true;

        public ushort RegisterClassW(ref NativeMethods.WNDCLASS lpWndClass) => 1;

        public IntPtr CreateWindowExW(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle, int x, int y, int nWidth,
            int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam) => new IntPtr(3);

        public IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) => IntPtr.Zero;

        /// <summary>
        /// These throw NotSupportedException, so any test path that reaches them fails.
        /// </summary>
        public bool DestroyWindow(IntPtr hWnd) => throw new NotSupportedException();

        public IntPtr LoadLibrary(string dllToLoad) => throw new NotSupportedException();

        public IntPtr GetProcAddress(IntPtr hModule, string procedureName) => throw new NotSupportedException();

        public bool FreeLibrary(IntPtr hModule) => throw new NotSupportedException();
    }

    /// <summary>
    /// The message window, without a window: it keeps the hooks the discoverer adds.
    /// </summary>
    internal class FakeHwnd : IHwnd
    {
        /// <summary>
        /// The same value CreateWindowExW returns.
        /// </summary>
        public IntPtr Handle => new IntPtr(3);

        /// <summary>
        /// Hooks are dropped, so no message ever reaches the discoverer through this window.
        /// </summary>
        public void AddHook(Action<IntPtr, uint, IntPtr, IntPtr> command)
        {
        }

        public void RemoveHook(Action<IntPtr, uint, IntPtr, IntPtr> command)
        {
        }
    }

    /// <summary>
    /// HidInteraction finds a device's USB location through WMI, which mono does not implement
    /// (NotImplementedException): the speaker's location is given here instead, at that seam.
    /// </summary>
    internal class LocatedHidInteraction : HidInteraction
    {
        /// <summary>
        /// Returned for every path; the tests check the device identifier against it.
        /// </summary>
        public const string Location = "5&1f2e3d&0&3";

        public LocatedHidInteraction(INativeMethods nativeMethods, byte[] normalPids, byte[] dfuPids, byte[] sharePids)
            : base(nativeMethods, normalPids, dfuPids, sharePids)
        {
        }

        public override string GetLocationId(string path) => Location;
    }

    internal class LocatedHidInteractionFactory : IHidInteractionFactory
    {
        private readonly INativeMethods _nativeMethods;

        public LocatedHidInteractionFactory(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        /// <summary>
        /// Every interaction shares the same native methods, so all of them talk to one fake
        /// speaker.
        /// </summary>
        public IHidInteraction GetHidInteraction(byte[] normalPids, byte[] dfuPids, byte[] sharePids) =>
            new LocatedHidInteraction(_nativeMethods, normalPids, dfuPids, sharePids);

        /// <summary>
        /// The FTM ids are dropped, and a Px interaction is a plain LocatedHidInteraction.
        /// </summary>
        public IHidInteraction GetPxHidInteraction(byte[] normalPids, byte[] dfuPids, byte[] sharePids, byte[] ftmPids) =>
            GetHidInteraction(normalPids, dfuPids, sharePids);
    }
}
