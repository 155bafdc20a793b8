/*
 * Builds the HID discoverer from the Ninject binder, with the fake native methods, window and
 * located-interaction factory given as constructor arguments by name, and drives its private
 * enumeration and confirmation through reflection. Discover is shared with the firmware driver
 * tests: it expects exactly one enumerated path, confirms it, and returns the single interface
 * from the found event. The tests cover what a found T7 reports and sends, leaving DFU,
 * enumeration of several speakers, replies longer than 255 bytes, and a window hook that removes
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.Tools;
using Ninject;
using Ninject.Parameters;
using Xunit;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// The HID discoverer as the DeviceLibrary.Win binder builds it, over a fake T7 on the Win32 seam.
    /// HidDeviceArrived asks WMI (not implemented by mono) whether the enumerated device is
    /// healthy before confirming it, so the tests run its two halves on each side of that query.
    /// </summary>
    public class HidDiscoveryTests
    {
        /// <summary>
        /// The fake reports these product ids, and the discoverer's mode follows them: 0x0B reads
        /// as Normal and 0x0C as Dfu.
        /// </summary>
        private const short T7Pid = 0x0B;
        internal const short T7DfuPid = 0x0C;

        /// <summary>
        /// Keys are the commands written to the speaker; the paired list spans two reads, each name
        /// followed by CONTINUE or END.
        /// </summary>
        private static readonly Dictionary<string, string[]> T7Answers = new Dictionary<string, string[]>
        {
            { "bt1_get_mode", new[] { "NORMAL" } },
            { "bt1_get_bt_mac", new[] { "00:16:94:2A:3B:4C" } },
            { "bt1_get_serial_nos", new[] { "T7-000123" } },
            { "bt1_get_version", new[] { "4.2.1" } },
            { "bt1_get_batt_cap", new[] { "80" } },
            { "bt1_get_paired_device_list", new[] { "PHONE-A:CONTINUE", "LAPTOP-B:END" } }
        };

        /// <summary>
        /// Argument names must match the constructor's parameter names, or the kernel cannot bind
        /// them; each call builds a new kernel, so discoverers share nothing.
        /// </summary>
        private static HidDeviceInterfaceDiscoverer Discoverer(FakeSpeakerNativeMethods speaker) =>
            new StandardKernel(new NinjectBinder()).Get<HidDeviceInterfaceDiscoverer>(
                new ConstructorArgument("hwndWrapper", new FakeHwnd()),
                new ConstructorArgument("nativeMethods", speaker),
                new ConstructorArgument("hidInteractionFactory", new LocatedHidInteractionFactory(speaker)));

        internal static IDeviceInterface Discover(FakeSpeakerNativeMethods speaker, out IDeviceIdentifier identifier)
        {
            var discoverer = Discoverer(speaker);
            // Stays null unless the event is raised during ConfirmDeviceFound, which
            // Assert.NotNull then catches.
            InterfaceFoundEventArgs found = null;
            ((IDeviceInterfaceDiscoverer) discoverer).DidDiscoverDeviceInterface += (sender, args) => found = args;

            // Single fails on zero or several paths; the discoverer returns the path upper-cased.
            var path = ((IEnumerable<string>) Invoke(discoverer, "GetSupportedDevicePaths")).Single();
            Assert.Equal(speaker.Path.ToUpperInvariant(), path);
            Invoke(discoverer, "ConfirmDeviceFound", path);

            Assert.NotNull(found);
            identifier = found.DeviceIdentifier;
            return found.NewInterfaces.Single();
        }

        /// <summary>
        /// Finds only non-public instance methods; any other name gives a null method and a
        /// NullReferenceException.
        /// </summary>
        private static object Invoke(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        [Fact]
        public void T7IsFoundAndReadAndEjectedAndSentToFirmwareMode()
        {
            var speaker = new FakeSpeakerNativeMethods(T7Pid, T7Answers);
            IDeviceIdentifier identifier;
            var t7 = Discover(speaker, out identifier);

            // One identifier matches both the speaker's MAC and its USB location.
            Assert.True(identifier.IsEqual("00:16:94:2A:3B:4C") && identifier.IsEqual(LocatedHidInteraction.Location));
            var info = (IInfoDeviceInterface) t7;
            Assert.Equal(new[] { "00:16:94:2A:3B:4C", "T7-000123", "4.2.1", "80" },
                new[] { info.MacAddress, info.SerialNumber, info.FirmwareVersion, info.BatteryLevel });
            Assert.Equal(OperatingModes.Normal, ((IModeInfoDeviceInterface) t7).CurrentMode);
            // Names come from the two queued answers to one command, without their CONTINUE and
            // END suffixes.
            Assert.Equal(new[] { "PHONE-A", "LAPTOP-B" }, ((IPairedDeviceInterface) t7).PairedDeviceList);

            DeviceEjectEventArgs ejected = null;
            ((IEjectDeviceInterface) t7).DeviceEjected += (sender, args) => ejected = args;
            ((IEjectDeviceInterface) t7).Eject(true);
            // Eject(true) raises the event with ExpectedReturn set, after the service mode exit
            // command is written.
            Assert.True(ejected.ExpectedReturn);
            Assert.Equal(speaker.Path.ToUpperInvariant(), ejected.Path);
            Assert.Equal("bt1_exit_serv_mode", speaker.Sent.Last());

            IDeviceIdentifier expectedLoss = null;
            ((DeviceInterface) t7).ExpectLossOfInterfaces += (sender, args) => expectedLoss = args.DeviceIdentifier;
            ((IFirmwareModeDeviceInterface) t7).EnterFirmwareMode();
            // Entering firmware mode announces the loss of the same identifier object the
            // discovery gave.
            Assert.Same(identifier, expectedLoss);
            Assert.Equal("bt1_dfu_mode", speaker.Sent.Last());
            ((IDeviceInterface) t7).Cleanup();
        }

        [Fact]
        public void DfuSpeakerLeavesFirmwareModeWithATwoByteFeatureReport()
        {
            var speaker = new FakeSpeakerNativeMethods(T7DfuPid, new Dictionary<string, string[]>());
            IDeviceIdentifier identifier;
            var dfu = Discover(speaker, out identifier);

            Assert.Equal(OperatingModes.Dfu, ((IModeInfoDeviceInterface) dfu).CurrentMode);
            ((IFirmwareModeDeviceInterface) dfu).ExitFirmwareMode();
            // Leaving firmware mode sends exactly one feature report, two bytes long.
            Assert.Equal(new[] { 2 }, speaker.FeatureReportLengths);
        }

        [Fact]
        public void EverySpeakerPresentIsEnumerated()
        {
            var speaker = new FakeSpeakerNativeMethods(T7Pid, T7Answers);
            // The second path differs only in its instance part, so it carries the same product
            // id.
            var second = speaker.Path.Replace("7&2a4b0c", "7&3c5d1e");
            speaker.MorePaths.Add(second);

            // Paths come back in enumeration order, Path first, both upper-cased.
            Assert.Equal(new[] { speaker.Path.ToUpperInvariant(), second.ToUpperInvariant() },
                (IEnumerable<string>) Invoke(Discoverer(speaker), "GetSupportedDevicePaths"));
        }

        [Fact]
        public void ReplyLongerThan255BytesIsReadWhole()
        {
            // The fake returns all 280 characters in one read; the result must come back whole,
            // not cut at 255.
            var reply = new string('7', 280);
            var speaker = new FakeSpeakerNativeMethods(T7Pid, new Dictionary<string, string[]> { { "bt1_get_serial_nos", new[] { reply } } });
            // A plain HidInteraction is enough, since no location lookup happens here.
            IHidInteraction hid = new HidInteraction(speaker, new byte[0], new byte[0], new byte[0]);

            Assert.Equal(reply, hid.GetDataForCommand(hid.CreateDeviceHandle(speaker.Path), "bt1_get_serial_nos", 65, 300));
        }

        [Fact]
        public void WindowHookMayRemoveItselfWhileHandlingAMessage()
        {
            IHwnd window = new WindowWrapper(new FakeSpeakerNativeMethods(T7Pid, T7Answers));
            var calls = 0;
            Action<IntPtr, uint, IntPtr, IntPtr> hook = null;
            hook = (hwnd, msg, wparam, lparam) =>
            {
                calls++;
                // The hook removes itself while the wrapper is still dispatching to it.
                window.RemoveHook(hook);
            };
            window.AddHook(hook);

            Invoke(window, "CustomWndProc", IntPtr.Zero, 0x0219u, IntPtr.Zero, IntPtr.Zero);
            Invoke(window, "CustomWndProc", IntPtr.Zero, 0x0219u, IntPtr.Zero, IntPtr.Zero);
            // The first message runs the hook and removes it; the second finds no hook, so the
            // count stays 1.
            Assert.Equal(1, calls);
        }
    }
}
