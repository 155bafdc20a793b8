/*
 * Exercises a catalogue package's firmware decisions and DownloadBestFirmware against the rig's
 * server. Decisions packs IsNewerFirmwareAvailable, GetLatestFirmwareVersion and
 * NumberOfFirmwareUpdates into one array, so each host version takes a single assert. Download
 * subscribes to the package's three download events, starts the download, polls until a completion
 * or the named error appears, and unsubscribes afterwards. Unsubscribing keeps a later download on
 * the same package from feeding an old queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpeakerInformationManager.Core;
using SpeakerInformationManager.Core.Interfaces;
using Xunit;

namespace BluetoothUtility.Tests.SpeakerInformation
{
    [Collection(SpeakerInfoRig.Collection)]
    public class FirmwareTests
    {
        private const string BlackMac = "00:11:22:00:00:01";

        // The stand-in's T7 lists 1.1.0 and 1.2.0 (min_fw_version 1.1.0), latest 1.2.0.
        [Fact]
        public void FirmwareDecisionsFollowTheCatalogueEntriesAndTheirMinimumVersions()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var manager = rig.InitAndWaitForCatalogue();
                var package = manager.PackageForMAC(BlackMac, "1.0.0");

                // From 1.0.0 the next step is 1.1.0, because 1.2.0 needs at least 1.1.0. Reaching
                // the latest takes two updates: 1.0.0 → 1.1.0 → 1.2.0.
                Assert.Equal(new object[] { true, "1.1.0", 2 }, Decisions(package, "1.0.0"));
                // 1.1.0 meets 1.2.0's minimum, so one update reaches the latest.
                Assert.Equal(new object[] { true, "1.2.0", 1 }, Decisions(package, "1.1.0"));
                // A host already on the latest gets no offer, an empty version and a count of
                // zero.
                Assert.Equal(new object[] { false, "", 0 }, Decisions(package, "1.2.0"));
            }
        }

        [Fact]
        public void DownloadBestFirmwareReportsProgressThenCompletionAndChecksumFailures()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var manager = rig.InitAndWaitForCatalogue();
                var package = manager.PackageForMAC(BlackMac, "1.0.0");
                var binary = Path.Combine(package.FwFolder, "T7_1.1.0.bin");

                var events = Download(package, "1.0.0");
                // The completion event must be the last one recorded, and it carries the path of
                // the unpacked .bin file.
                Assert.Equal("complete " + binary, events.Last());
                Assert.Contains(events, e => e.StartsWith("progress"));
                Assert.Equal("T7 firmware 1.1.0\n", File.ReadAllText(binary));

                // a .zip firmware is unpacked into fw/
                Assert.Equal("complete " + package.FwFolder, Download(package, "1.1.0").Last());
                // For the zip, completion reports FwFolder itself, and the binary inside the zip
                // is written there.
                Assert.Equal("T7 firmware 1.2.0\n", File.ReadAllText(Path.Combine(package.FwFolder, "T7_1.2.0.bin")));

                // the file served no longer has the catalogue's checksum
                File.AppendAllText(Path.Combine(rig.StandIn.DataFolder, "firmware", "T7_1.1.0.bin"), "changed");
                // After the served file is appended to, its bytes no longer match the catalogue's
                // checksum, so the download must end in the checksum-failure code.
                Assert.Equal("error " + SpeakerInfoErrorEventArgs.DownloadChecksumFailure, Download(package, "1.0.0").Last());
                // The failed download leaves no file at this path, not even the 1.1.0 binary
                // written by the first download.
                Assert.False(File.Exists(binary));
            }
        }

        private static object[] Decisions(ISpeakerInfoPackage package, string host)
        {
            return new object[] { package.IsNewerFirmwareAvailable(host), package.GetLatestFirmwareVersion(host), package.NumberOfFirmwareUpdates(host) };
        }

        /// <summary>
        /// The package's download events, in order, up to completion or a checksum failure (an image
        /// download of the same package may add its own).
        /// </summary>
        private static List<string> Download(ISpeakerInfoPackage package, string host)
        {
            // A concurrent queue is used because the handlers fire on download threads while the
            // test thread polls.
            var events = new ConcurrentQueue<string>();
            EventHandler<SpeakerInfoDownloadProgressEventArgs> progress = (sender, e) => events.Enqueue("progress " + e.Progress);
            EventHandler<SpeakerInfoDownloadCompleteEventArgs> complete = (sender, e) => events.Enqueue("complete " + e.FileLocation);
            EventHandler<SpeakerInfoDownloadErrorEventArgs> error = (sender, e) => events.Enqueue("error " + e.ErrorCode);
            package.SpeakerInfoDownloadProgress += progress;
            package.SpeakerInfoDownloadComplete += complete;
            package.SpeakerInfoDownloadError += error;
            // The finally runs even when WaitFor fails on its 20-second timeout, so handlers never
            // outlive this call.
            try
            {
                package.DownloadBestFirmware(host);
                // Progress events alone never end the wait; only a completion or this one error
                // code does.
                SpeakerInfoRig.WaitFor(() => events.Any(e => e.StartsWith("complete") || e == "error 301"), "the download of " + host);
                return events.ToList();
            }
            finally
            {
                package.SpeakerInfoDownloadProgress -= progress;
                package.SpeakerInfoDownloadComplete -= complete;
                package.SpeakerInfoDownloadError -= error;
            }
        }
    }
}
