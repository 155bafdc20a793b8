using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using Xunit;

namespace BluetoothUtility.Tests.DeviceLibraryWin
{
    /// <summary>
    /// The firmware driver a DFU speaker hands out runs the package's upgrade program and follows
    /// its output; here the program is a script that prints the steps the driver parses. The driver
    /// waits 15 s after the program ends for the speaker to come back, so both runs go at once.
    /// </summary>
    public class HidFirmwareDriverTests
    {
        private class Run
        {
            public readonly ConcurrentQueue<int> Progress = new ConcurrentQueue<int>();
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public FirmwareUpdateFailureEventArgs.ErrorCodes? Failure;
            public int Eeprom;

            public Run(IFirmwareDriver driver, string package)
            {
                driver.FirmwareProgressChanged += (sender, args) => Progress.Enqueue(args.CurrentProgress);
                driver.FirmwareUpdateSucceeded += (sender, args) =>
                {
                    Eeprom = args.EepromVersion;
                    Done.Set();
                };
                driver.FirmwareUpdateFailure += (sender, args) =>
                {
                    Failure = args.ErrorCode;
                    Done.Set();
                };
                driver.ApplyFirmware(package);
            }
        }

        private static string Package(params string[] script)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var program = Path.Combine(folder, "upgrade.cmd");
            File.WriteAllLines(program, new[] { "#!/bin/sh" }.Concat(script));
            Process.Start("chmod", "+x " + program).WaitForExit();
            return folder;
        }

        [Fact]
        public void UpdateReportsStepProgressThenSuccessOrTheLostDevice()
        {
            IDeviceIdentifier identifier;
            var dfu = (IFirmwareDeviceInterface) HidDiscoveryTests.Discover(
                new FakeSpeakerNativeMethods(HidDiscoveryTests.T7DfuPid, new Dictionary<string, string[]>()), out identifier);

            var missing = new Run(dfu.GetFirmwareDriver(), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            // Both packages are written before either run starts: a chmod run beside an upgrade
            // program was seen under mono to leave one run without a result now and then.
            var goodPackage = Package("echo 'TOTAL STEPS=2'", "echo STEP=1", "echo 50%", "echo STEP=2", "echo 50%", "echo 100%",
                "echo 'Read (device 1) EEPROM version: 7'", "exit 0");
            var lostPackage = Package("echo 'TOTAL STEPS=1'", "echo STEP=1", "echo 40%", "echo 'Failed to connect to device'", "exit 1");
            var good = new Run(dfu.GetFirmwareDriver(), goodPackage);
            var lost = new Run(dfu.GetFirmwareDriver(), lostPackage);

            Assert.True(missing.Done.Wait(0));
            Assert.Equal(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile, missing.Failure);
            Assert.True(good.Done.Wait(60000) && lost.Done.Wait(60000));
            Assert.Null(good.Failure);
            Assert.Equal(new[] { 25, 75, 100 }, good.Progress);
            Assert.Equal(7, good.Eeprom);
            Assert.Equal(FirmwareUpdateFailureEventArgs.ErrorCodes.DeviceLost, lost.Failure);
            Assert.Equal(new[] { 40 }, lost.Progress);
        }
    }
}
