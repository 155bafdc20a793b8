/*
 * Stands in for the HID layer with a scripted speaker: each raw request goes to the answer
 * function, the reports it yields are queued, and the first of them comes back at once while later
 * ones wait for ReadRawCommand. Each new request discards any reports still queued from the one
 * before. Only the raw command path and the product string are served; every other member throws
 * NotSupportedException, so a test that strays onto them fails at once.
 */
using System;
using System.Collections.Generic;
using DeviceLibrary.Win.Hid;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// A speaker behind the HID interaction seam that answers raw reports: each request frame
    /// (a lone command byte, or the whole frame) gives the reports the speaker sends back, read one
    /// at a time.
    /// </summary>
    internal class ScriptedHidInteraction : IHidInteraction
    {
        /// <summary>
        /// Maps a request frame to the reports the speaker sends back for it; an empty sequence
        /// makes the first read return an empty array.
        /// </summary>
        private readonly Func<byte[], IEnumerable<byte[]>> _answer;
        /// <summary>
        /// Starts empty so a ReadRawCommand before any request returns an empty array rather than
        /// throwing.
        /// </summary>
        private Queue<byte[]> _reports = new Queue<byte[]>();

        public ScriptedHidInteraction(Func<byte[], IEnumerable<byte[]>> answer)
        {
            _answer = answer;
        }

        /// <summary>
        /// The lone command byte is wrapped in a one-byte array, so the answer function sees
        /// requests from both overloads in the same shape; the handle, report id and lengths are
        /// ignored.
        /// </summary>
        public byte[] GetDataForRawCommand(IntPtr handle, byte reportId, byte command, uint inputReportLength, uint outputReportLength) =>
            Answer(new[] { command });

        public byte[] GetDataForRawCommand(IntPtr handle, byte reportId, byte[] command, uint inputReportLength, uint outputReportLength) =>
            Answer(command);

        private byte[] Answer(byte[] request)
        {
            // Replacing the queue rather than adding to it drops replies left over from an earlier
            // request.
            _reports = new Queue<byte[]>(_answer(request));
            return ReadRawCommand(IntPtr.Zero, 0);
        }

        /// <summary>
        /// An exhausted queue yields an empty array, never null.
        /// </summary>
        public byte[] ReadRawCommand(IntPtr handle, uint outputReportLength) => _reports.Count > 0 ? _reports.Dequeue() : new byte[0];

        public string GetProductString(IntPtr handle) => "Speaker";

        public IntPtr CreateDeviceHandle(string path) => throw new NotSupportedException();
        public Tuple<uint, uint, ushort> GetCapabilities(IntPtr handle) => throw new NotSupportedException();
        public Tuple<short, short> GetVendorAndProductIds(IntPtr handle) => throw new NotSupportedException();
        public short GetBcdVersion(IntPtr handle) => throw new NotSupportedException();
        public void SendFeatureReport(IntPtr handle, byte reportId, byte report) => throw new NotSupportedException();
        public void SendFeatureReport(string path, byte reportId, byte report) => throw new NotSupportedException();
        public bool SendRawCommand(IntPtr handle, byte reportId, byte command, uint inputReportLength, byte descriptorByte = 1) => throw new NotSupportedException();
        public bool SendRawCommand(IntPtr handle, uint inputReportLength, byte reportId, params byte[] command) => throw new NotSupportedException();
        public bool SendCommand(IntPtr handle, string command, uint inputReportLength, byte descriptorByte = 1) => throw new NotSupportedException();
        public bool SendCommand(string path, string command, uint inputReportLength, byte descriptorByte = 1) => throw new NotSupportedException();
        public string ReadCommand(IntPtr handle, uint outputReportLength) => throw new NotSupportedException();
        public string ReadCommand(string path, uint outputReportLength) => throw new NotSupportedException();
        public string GetDataForCommand(IntPtr handle, string command, uint inputReportLength, uint outputReportLength) => throw new NotSupportedException();
        public string GetDataForCommand(string path, string command, uint inputReportLength, uint outputReportLength) => throw new NotSupportedException();
        public string GetLocationId(string path) => throw new NotSupportedException();
    }
}
