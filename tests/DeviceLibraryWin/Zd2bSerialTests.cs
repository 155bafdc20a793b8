/*
 * Tests the ZD2B serial speaker through a SerialLine, which records every frame the speaker writes
 * and feeds it replies as if they came from the port. One test checks the byte frames of the
 * hospitality commands and the results raised for the replies; the other checks what the speaker
 * takes from its system information text. Log lines are captured by swapping the log provider
 * while the Zd2bSerial type initializer runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.Serial;
using DeviceLibrary.Win.Tools;
using Logger.Core;
using Ninject;
using Xunit;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// A ZD2B speaker on a serial line, as the serial discoverer opens it and the DeviceLibrary.Win
    /// DeviceInterfaceFactory wraps it in a SerialDeviceInterface.
    /// </summary>
    public class Zd2bSerialTests
    {
        /// <summary>
        /// The firmware version the speaker reports is only logged: its log lines are kept here.
        /// </summary>
        private class CapturedLog : NullLog, ILog, ILogProvider
        {
            /// <summary>
            /// Static and shared by every test in the process, so assertions look for a line rather
            /// than count them.
            /// </summary>
            public static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            /// <summary>
            /// Only Info messages are kept; the other ILog members come from NullLog.
            /// </summary>
            void ILog.Info(string message) => Lines.Enqueue(message);

            public ILog GetLogger(Type type) => this;

            public ILog GetLogger<T>() => this;
        }

        static Zd2bSerialTests()
        {
            // Any logger Zd2bSerial obtains in its type initializer comes from CapturedLog; the
            // previous provider is put back afterwards so other tests keep their own.
            var previous = LogManager.Provider;
            LogManager.Provider = new CapturedLog();
            RuntimeHelpers.RunClassConstructor(typeof(Zd2bSerial).TypeHandle);
            LogManager.Provider = previous;
        }

        /// <summary>
        /// A five-byte reply whose last byte is the sum of the others: 4 + 21 + 0 + 0 = 25.
        /// </summary>
        private static readonly byte[] Success = { 4, 21, 0, 0, 25 };

        private static Zd2bSerial Speaker(out SerialLine line, out List<ISerialInteraction> found)
        {
            var speaker = new Zd2bSerial("COM7", 0x19B5, 0x0010);
            // The line must be attached before Open so the port already has its stream and counts
            // as open.
            line = new SerialLine(speaker);
            var discovered = found = new List<ISerialInteraction>();
            // The callback given to Open just adds the speaker to the found list.
            Assert.True(((ISerialInteraction) speaker).Open(discovered.Add));
            return speaker;
        }

        [Fact]
        public void HospitalityCommandsAreFramedWithTheirChecksumAndRepliesReported()
        {
            SerialLine line;
            List<ISerialInteraction> found;
            var speaker = Speaker(out line, out found);
            line.Reply(Success);
            Assert.Equal(new ISerialInteraction[] { speaker }, found);

            var factory = new StandardKernel(new NinjectBinder()).Get<IDeviceInterfaceFactory>();
            var hospitality = (IHospitalityDeviceInterface) factory.Create<SerialDeviceInterface>(speaker);
            var results = new List<HospitalityCommandEventArgs>();
            hospitality.HospitalityCommandExecuted += (sender, args) => results.Add(args);

            hospitality.SetMaxVolume();
            line.Reply(Success);
            hospitality.SetMaxVolume(50);
            // This reply sums to 4 + 21 + 255 + 0 = 280, and 280 mod 256 = 24, so the checksum
            // keeps only the low byte.
            line.Reply(4, 21, 255, 0, 24);
            hospitality.ResetMaxVolume();
            hospitality.DisableBluetooth();
            hospitality.EnableBluetooth();
            ((IHospitalityModeDeviceInterface) hospitality).ExitHospitalityMode();

            // Seven frames for six calls, because the first is the one written during Open; in
            // each frame the first byte counts the bytes after it.
            Assert.Equal(new[]
            {
                new byte[] { 3, 21, 129, 153 }, new byte[] { 3, 21, 3, 27 }, new byte[] { 4, 21, 4, 127, 156 },
                new byte[] { 3, 21, 5, 29 }, new byte[] { 3, 21, 1, 25 }, new byte[] { 3, 21, 2, 26 }, new byte[] { 3, 21, 10, 34 }
            }, line.Frames);
            Assert.All(line.Frames, frame => Assert.Equal((byte) frame.Take(frame.Length - 1).Sum(b => b), frame.Last()));
            // Only the two commands answered by a reply raise a result; the calls left unanswered
            // raise none.
            Assert.Equal(new[] { HospitalityCommand.SetMaxVolume + ":True", HospitalityCommand.SetCustomMaxVolume + ":False" },
                results.Select(r => r.Command + ":" + r.Result));
        }

        [Fact]
        public void SystemInformationGivesModeMaximumVolumeAndFirmware()
        {
            SerialLine line;
            List<ISerialInteraction> found;
            var speaker = Speaker(out line, out found);
            line.Reply(Encoding.UTF8.GetBytes("ZD2B version 2.1.7\nspecialModeActive = HOSPITALITY\ni8MaxVolumeLevel = 16\n" + new string('-', 1000)));

            Assert.Equal(new ISerialInteraction[] { speaker }, found);
            // The reported level is 16 yet GetMaxVolume gives 48, so the value is converted before
            // it is returned.
            Assert.Equal(48, ((ISerialInteraction) speaker).GetMaxVolume());
            Assert.Contains("Speaker is on firmware: 2.1.7", CapturedLog.Lines);
        }
    }
}
