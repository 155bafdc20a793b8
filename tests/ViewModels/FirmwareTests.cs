/*
 * Drives the firmware screen of a ViewModelRig through update scenarios: a successful update, a
 * failed download followed by a retry offer, a refusal on low battery, a PX whose chip sits in its
 * bootloader, and a PX found only in FTM. Each test connects fake devices through the rig's
 * Discoverer. It then either runs UpdateCommand or lets discovery act on its own, and waits on the
 * rig's Unblinks counter or the driver's AppliedFile before asserting. ReenumerateThroughDfu
 * scripts the device round trip that every update test depends on. The Px catalogue entry is also
 * used by the presenter tests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary.Resources;
using BluetoothUtility.Tests.SpeakerInformation;
using DeviceLibrary.Core.DeviceInterfaces;
using Xunit;

namespace BluetoothUtility.Tests.ViewModels
{
    /// <summary>
    /// Sharing the rig's xUnit collection makes these tests run one after another with the other
    /// tests that use ViewModelRig.
    /// </summary>
    [Collection(ViewModelRig.Collection)]
    public class FirmwareTests
    {
        /// <summary>
        /// A Px catalogue entry with 16-digit versions: USB product 33, its FTM product 35.
        /// </summary>
        internal const string Px = "<PX><package_version>1</package_version><image_version>1</image_version>" +
            "<marketing_name>PX Wireless</marketing_name><series>P</series><firmware>1001002003004005</firmware>" +
            "<vendor>6581</vendor><product>33</product><product_dfu>35</product_dfu><usb_charging>1</usb_charging>" +
            "<mac_ranges><mac_range color=\"BLACK\">0x000000-0xFFFFFF</mac_range></mac_ranges>" +
            "<firmware_dl firmware=\"1001002003004005\" file=\"T7_1.1.0.bin\" release_notes=\"T7.txt\" /></PX>";

        /// <summary>
        /// Connects a speaker on 1.1.0 while the screen offers 1.2.0, runs the update and follows
        /// it through progress, the applied folder and the final up-to-date screen.
        /// </summary>
        [Fact]
        public void AnUpdateDownloadsAndTheDriverAppliesTheFileOnceTheSpeakerIsBackInDfuThenTheScreenIsUpToDate()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = rig.Connect("1.1.0");
                var firmware = rig.Firmware;
                // Before the update, the left text shows the installed version and the right text
                // shows the offered one.
                Assert.False(firmware.FirmwareUpToDate);
                Assert.Equal(MainResource.FMW_002_01, firmware.TitleText);
                Assert.Equal(string.Format(MainResource.FMW_002_02, "1.1.0"), firmware.LeftText);
                Assert.Equal(string.Format(MainResource.FMW_002_03, "1.2.0"), firmware.RightText);

                // A concurrent queue is used because progress notifications may be raised off the
                // test thread while the update runs.
                var progress = new ConcurrentQueue<double>();
                firmware.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "FirmwareCurrentProgress")
                    {
                        progress.Enqueue(firmware.FirmwareCurrentProgress);
                    }
                };
                var dfu = new FakeDfu(12);
                // The driver reports 50 while applying, and the test later expects 60.0 among the
                // screen's progress values, so the screen does not pass driver progress through
                // unchanged.
                ReenumerateThroughDfu(rig, dfu, "1.2.0", speaker, () => dfu.Progress(50));

                firmware.UpdateCommand.Execute(null);
                var firmwareTab = rig.Tabs.Tabs.Last();
                // A rise in Unblinks marks the end of the update, since the command returns before
                // the work completes.
                SpeakerInfoRig.WaitFor(() => rig.Unblinks > 0, "the update to finish");
                Assert.False(firmwareTab.ShowEllipse);

                // the zip is unpacked into the package's firmware folder, which the driver is given
                Assert.NotEmpty(Directory.GetFiles(dfu.AppliedFile));
                Assert.Contains(60.0, progress);
                // When the update finishes, progress settles at 100 and the screen switches to its
                // up-to-date texts, with the new version prefixed by "v".
                Assert.Equal(100, firmware.FirmwareCurrentProgress);
                Assert.True(firmware.FirmwareUpToDate);
                Assert.False(firmware.FirmwareProgressScreen);
                Assert.Equal(MainResource.FMW_001_01, firmware.TitleText);
                Assert.Equal("v1.2.0", firmware.RightText);
                Assert.Equal(0, firmwareTab.EllipseNumber);
                // A successful update raises no message box.
                Assert.Empty(rig.Boxes.Shown);
            }
        }

        /// <summary>
        /// Deleting the downloaded zip makes the download fail, and the queued Confirm answers the
        /// first retry offer.
        /// </summary>
        [Fact]
        public void AFailedDownloadOffersARetryAndOnDeclineShowsTheUpdateScreenAgain()
        {
            using (var rig = new ViewModelRig())
            {
                rig.Connect("1.1.0");
                File.Delete(Path.Combine(rig.Sim.StandIn.DataFolder, "firmware", "T7_1.2.0.zip"));
                var firmware = rig.Firmware;
                var changed = new ConcurrentQueue<string>();
                firmware.PropertyChanged += (sender, e) => changed.Enqueue(e.PropertyName);
                rig.Boxes.Answers.Enqueue(MessageBoxResult.Confirm);

                firmware.UpdateCommand.Execute(null);
                SpeakerInfoRig.WaitFor(() => rig.Unblinks > 0, "the update screen again");
                // UpdateCommand is re-announced so bindings refresh whether the command can run.
                Assert.Contains("UpdateCommand", changed);

                // The queue holds one answer for two boxes, so only the first retry is accepted,
                // and the flow ends back on the update screen.
                Assert.Equal(2, rig.Boxes.Shown.Length);
                Assert.All(rig.Boxes.Shown, box => Assert.EndsWith("[" + MainResource.BTN_05 + "]", box));
                Assert.False(firmware.FirmwareProgressScreen);
                Assert.False(firmware.FirmwareUpToDate);
            }
        }

        [Fact]
        public void ALowBatteryRefusesTheUpdate()
        {
            using (var rig = new ViewModelRig())
            {
                var speaker = rig.Connect("1.1.0");
                // BatteryLevel is a string, and "10" is low enough to stop the update before any
                // progress screen appears.
                speaker.BatteryLevel = "10";

                rig.Firmware.UpdateCommand.Execute(null);

                // Exactly one box is shown: the low-battery message with its single button.
                Assert.Equal(new[] { RecordingBoxService.Text(MainResource.MSG_06_T, MainResource.MSG_14_B, MainResource.BTN_06) }, rig.Boxes.Shown);
                Assert.False(rig.Firmware.FirmwareProgressScreen);
            }
        }

        /// <summary>
        /// The speaker reports ...001 against the catalogue's ...005, and the chip has an empty
        /// version while in its bootloader; the update still runs to the end.
        /// </summary>
        [Fact]
        public void APxUpdateWithItsChipInTheBootloaderGoesOnToTheDownloadAndToTheEnd()
        {
            using (var rig = new ViewModelRig("PX", Px))
            {
                var speaker = new FakeSpeaker(ViewModelRig.UsbPath, 33, "1001002003004001");
                var cypress = new FakeCypress { CypressFirmwareVersion = "", CypressInBootloader = true };
                rig.Discoverer.Found(ViewModelRig.UsbPath, speaker, cypress);
                // Passing the chip as an extra interface makes it drop and return together with
                // the speaker during the round trip.
                ReenumerateThroughDfu(rig, new FakeDfu(34), "1001002003004005", speaker, null, cypress);

                rig.Firmware.UpdateCommand.Execute(null);

                SpeakerInfoRig.WaitFor(() => rig.Unblinks > 0, "the update to finish");
                Assert.True(rig.Firmware.FirmwareUpToDate);
                Assert.False(rig.Firmware.FirmwareProgressScreen);
            }
        }

        /// <summary>
        /// Finding only a device with product 35, the Px entry's product_dfu, starts recovery with
        /// no command from the user.
        /// </summary>
        [Fact]
        public void APxStuckInFtmIsRecoveredWithTheLatestFirmware()
        {
            using (var rig = new ViewModelRig("PX", Px))
            {
                var ftm = new FakeDfu(35);
                rig.Discoverer.Found(ViewModelRig.UsbPath, ftm);

                // A view model is presented even though no speaker is connected.
                Assert.NotNull(rig.Presenter.CurrentViewModel);
                SpeakerInfoRig.WaitFor(() => ftm.AppliedFile != null, "the firmware to be applied");
                // Recovery raises no box.
                Assert.True(File.Exists(ftm.AppliedFile));
                Assert.Empty(rig.Boxes.Shown);
            }
        }
    
        /// <summary>
        /// Asked into firmware mode, the speaker re-enumerates in DFU under the same path; given the
        /// file, the driver reports progress, the speaker comes back on the new firmware and the driver
        /// reports success.
        /// </summary>
        private static void ReenumerateThroughDfu(ViewModelRig rig, FakeDfu dfu, string newFirmware, FakeSpeaker speaker,
            Action progress, params IDeviceInterface[] others)
        {
            // The interface set is built once so that Lost and Found always report the same set.
            var interfaces = new IDeviceInterface[] { speaker }.Concat(others).ToArray();
            speaker.OnEnterFirmwareMode = () =>
            {
                // The speaker is flagged as expecting loss before the discoverer reports it gone.
                speaker.ExpectLoss();
                rig.Discoverer.Lost(ViewModelRig.UsbPath, interfaces);
                rig.Discoverer.Found(ViewModelRig.UsbPath, dfu);
            };
            dfu.OnApply = () =>
            {
                // Progress is optional; tests that pass null skip it.
                progress?.Invoke();
                // The version is changed before the speaker is found again, so rediscovery sees
                // the new firmware.
                speaker.FirmwareVersion = newFirmware;
                rig.Discoverer.Found(ViewModelRig.UsbPath, interfaces);
                rig.Discoverer.Lost(ViewModelRig.UsbPath, dfu);
                // Success is reported last, after the speaker is back and the DFU device is gone.
                dfu.Succeed();
            };
        }
    }
}
