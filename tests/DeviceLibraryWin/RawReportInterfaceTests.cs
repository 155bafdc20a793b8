/*
 * Builds the Px, P-wireless and RPC interfaces through the factory from the Ninject binder, over a
 * ScriptedHidInteraction that maps each request to the reply reports it gets. Each test calls Init
 * and checks the info the interfaces expose. The cases cover stale replies that are skipped, a MAC
 * whose last octet is replaced, requests that get no answer, and MessagePack replies that echo
 * their request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.Tools;
using Ninject;
using Xunit;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// The Px and RPC interfaces, built by the DeviceLibrary.Win DeviceInterfaceFactory, reading their info
    /// through raw HID reports.
    /// </summary>
    public class RawReportInterfaceTests
    {
        /// <summary>
        /// One kernel and factory shared by every test in the class.
        /// </summary>
        private static readonly IDeviceInterfaceFactory Factory = new StandardKernel(new NinjectBinder()).Get<IDeviceInterfaceFactory>();

        private static readonly HidDeviceModel Model = new HidDeviceModel
        {
            Path = @"\\?\HID#VID_19B5&PID_0021#7&1&0&0000#{4D1E55B2-F16F-11CF-88CB-001111000030}",
            DeviceReference = new IntPtr(42),
            InputReportLength = 65,
            OutputReportLength = 65
        };

        /// <summary>
        /// Report(0x04, 0xEC) gives {2, 0x04, 0xEC}: report id 2, then the reply type and its data.
        /// </summary>
        private static byte[] Report(params byte[] bytes) => new byte[] { 2 }.Concat(bytes).ToArray();

        [Fact]
        public void PxSkipsStaleReportsUntilTheCommandIsEchoed()
        {
            var hid = new ScriptedHidInteraction(request =>
            {
                switch (request[0])
                {
                    // The first report's type, 0x05, is not the MAC reply type 0x04, so it must be
                    // skipped.
                    case 0x09: // GetBtMac: a report left over from a version request comes first
                        return new[] { Report(0x05, 0x4E), Report(0x04, 0xEC, 0x66, 0xD1, 0x12, 0x34, 0x56) };
                    case 0x0A: // GetVersion
                        return new[] { Report(0x05).Concat(Encoding.ASCII.GetBytes("NRF1.0.2 H3.4 C5.6 S7")).ToArray() };
                    case 0x08: // GetBattCurrCharge: 0x0FF0 = 4080 mV
                        return new[] { Report(0x03, 0x0F, 0xF0) };
                    default:
                        // Any other request gets its own id back, followed by 0x01.
                        return new[] { Report(request[0], 0x01) };
                }
            });
            var px = Factory.Create<HidPxDeviceInterface>(hid, Model);
            px.Init();

            var info = (IInfoDeviceInterface) px;
            Assert.Equal("EC:66:D1:12:34:56", info.MacAddress);
            Assert.Equal("77", info.BatteryLevel);
            // The expected version lines up with the reply's parts: 1.0.2, 3.4, 5.6, then 7 padded
            // to three digits, with 000 last.
            Assert.Equal("102" + "34" + "56" + "007" + "000", info.FirmwareVersion);
            ((IDeviceInterface) px).Cleanup();
        }

        [Fact]
        public void MacEndingInZeroHasItsLastOctetReplaced()
        {
            // Every request gets one report: the MAC request a MAC ending in 0x00, the others a
            // 0x0F 0xF0 payload under type 0x05 or 0x03.
            var hid = new ScriptedHidInteraction(request => new[] { request[0] == 0x09
                ? Report(0x04, 0xEC, 0x66, 0xD1, 0x00, 0x34, 0x00)
                : Report(request[0] == 0x0A ? (byte) 0x05 : (byte) 0x03, 0x0F, 0xF0) });
            var px = Factory.Create<HidPxDeviceInterface>(hid, Model);
            var wireless = Factory.Create<HidPWirelessDeviceInterface>(hid, Model);
            px.Init();
            wireless.Init();

            // Only the last zero octet becomes 83, and both interfaces do it; the zero in the
            // middle is kept.
            Assert.Equal("EC:66:D1:00:34:83", ((IInfoDeviceInterface) px).MacAddress);
            Assert.Equal("EC:66:D1:00:34:83", ((IInfoDeviceInterface) wireless).MacAddress);
            ((IDeviceInterface) px).Cleanup();
            ((IDeviceInterface) wireless).Cleanup();
        }

        [Fact]
        public void UnansweredBatteryAndVersionReadAsEmpty()
        {
            // Every request except the MAC request gets no report at all.
            var hid = new ScriptedHidInteraction(request => request[0] == 0x09
                ? new[] { Report(0x04, 0xEC, 0x66, 0xD1, 0x12, 0x34, 0x56) }
                : new byte[0][]);
            var px = Factory.Create<HidPxDeviceInterface>(hid, Model);
            var wireless = Factory.Create<HidPWirelessDeviceInterface>(hid, Model);
            px.Init();
            wireless.Init();

            // With no reply, the version reads as empty and the battery as "0".
            Assert.Equal("", ((IInfoDeviceInterface) px).FirmwareVersion);
            Assert.Equal("0", ((IInfoDeviceInterface) wireless).BatteryLevel);
            ((IDeviceInterface) px).Cleanup();
            ((IDeviceInterface) wireless).Cleanup();
        }

        /// <summary>
        /// A MessagePack fixstr puts 0xA0 OR the length in its first byte, so "2.4.0" starts with
        /// 0xA5; this holds for up to 31 ASCII characters.
        /// </summary>
        private static byte[] MessagePackString(string value) =>
            new[] { (byte) (0xA0 | value.Length) }.Concat(Encoding.UTF8.GetBytes(value)).ToArray();

        [Fact]
        public void RpcReadsMessagePackRepliesThatEchoTheRequest()
        {
            // Keys pair request byte 4 with byte 3; the battery value is the single byte 57, a
            // MessagePack positive fixint.
            var values = new Dictionary<Tuple<byte, byte>, byte[]>
            {
                { Tuple.Create((byte) 0x01, (byte) 0x01), MessagePackString("2.4.0") },
                { Tuple.Create((byte) 0x02, (byte) 0x01), MessagePackString("P7W0012345X") },
                { Tuple.Create((byte) 0x02, (byte) 0x02), MessagePackString("EC66_D1_123456") },
                { Tuple.Create((byte) 0x02, (byte) 0x03), new byte[] { 57 } },
                { Tuple.Create((byte) 0x03, (byte) 0x01), MessagePackString("Versatility") }
            };
            var hid = new ScriptedHidInteraction(request =>
            {
                // The reply echoes the request's first five bytes and zeroes bytes 5 to 8, with
                // the value appended after those nine bytes.
                var reply = new byte[9];
                Array.Copy(request, reply, 5);
                // A request whose key is not listed throws KeyNotFoundException inside the script.
                return new[] { reply.Concat(values[Tuple.Create(request[4], request[3])]).ToArray() };
            });
            var rpc = Factory.Create<HidRpcDeviceInterface>(hid, Model);
            rpc.Init();

            var info = (IInfoDeviceInterface) rpc;
            // The serial loses its last character, and the MAC's parts are rejoined as
            // colon-separated octets.
            Assert.Equal(new[] { "2.4.0", "P7W0012345", "EC:66:D1:12:34:56", "57", "Versatility" },
                new[] { info.FirmwareVersion, info.SerialNumber, info.MacAddress, info.BatteryLevel, info.DeviceName });
            ((IDeviceInterface) rpc).Cleanup();
        }
    }
}
