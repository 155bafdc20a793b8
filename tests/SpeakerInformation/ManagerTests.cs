/*
 * Covers SpeakerInfoManager behaviour around InitInstance: the profiling upload, reporting an
 * unreachable server, the catalogue URL override, purging old profiled speakers, dropping an
 * unreadable profiling file, replacing a cached catalogue that cannot be compared, and reloading
 * after Reset. SendUpProfiling is private and timer-driven, so tests call it by reflection with a
 * null timer state instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SpeakerInformationManager.Core;
using SpeakerInformationManager.Core.Interfaces;
using Xunit;

namespace BluetoothUtility.Tests.SpeakerInformation
{
    [Collection(SpeakerInfoRig.Collection)]
    public class ManagerTests
    {
        [Fact]
        public void AProfiledSpeakerIsSentUpWithItsProductCode()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var manager = rig.InitAndWaitForCatalogue();

                // The upload groups speakers by product code and keeps only the last three MAC
                // bytes: "00:11:22:00:00:01" becomes "000001".
                manager.ProfileSpeaker("00:11:22:00:00:01", "1.1.0");
                // what the manager's profiling timer runs 30 s after InstanceInit
                typeof(SpeakerInfoManager).GetMethod("SendUpProfiling", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { null });

                Assert.Equal(new[] { "T7=[{\"macAddress\":\"000001\",\"firmwareVersion\":\"1.1.0\"}]" }, rig.StandIn.Server.Profiles);
            }
        }

        [Fact]
        public void AnUnreachableServerIsReportedAsUnreachable()
        {
            using (var rig = new SpeakerInfoRig())
            {
                // With the server stopped before Init, the catalogue request cannot connect at
                // all.
                rig.StandIn.Server.Stop();
                rig.Init();
                // Either code ends the wait, so a wrong classification fails on the next assert
                // instead of timing out.
                SpeakerInfoRig.WaitFor(() => rig.XmlErrors.Contains(SpeakerInfoErrorEventArgs.ServerUnreachable) || rig.XmlErrors.Contains(SpeakerInfoErrorEventArgs.DownloadInterrupted), "the download error");

                Assert.DoesNotContain(SpeakerInfoErrorEventArgs.DownloadInterrupted, rig.XmlErrors);
            }
        }

        [Fact]
        public void TheFirmwareXmlOverrideIsTheWholeCatalogueUrl()
        {
            using (var rig = new SpeakerInfoRig())
            {
                // With DDSBase moved away from the rig's server, the catalogue can only arrive
                // through this full override URL.
                rig.Settings["DDSFwXmlOverride"] = rig.StandIn.BaseUrl + "/sparkle/getFirmwareXML.php?model=t7";
                rig.Settings["DDSBase"] = "http://127.0.0.1:9";
                rig.InitAndWaitForCatalogue();
            }
        }

        [Fact]
        public void SpeakersProfiledOverSevenDaysAgoArePurgedOnInit()
        {
            using (var rig = new SpeakerInfoRig())
            {
                Directory.CreateDirectory(rig.CacheFolder);
                // This manager exists only to be serialized as cache.xml, which the next Init
                // reads back.
                var saved = new SpeakerInfoManager
                {
                    Packages = new List<ISpeakerInfoPackage>(),
                    ProfiledSpeakers = new Dictionary<string, DateTime> { { "000001", DateTime.Now.AddDays(-8) }, { "000002", DateTime.Now.AddDays(-1) } },
                };
                Serializer.Serialize(Path.Combine(rig.CacheFolder, "cache.xml"), saved);

                // The 8-day-old entry is purged and the 1-day-old one kept.
                Assert.Equal(new[] { "000002" }, rig.Init().ProfiledSpeakers.Keys);
            }
        }

        [Fact]
        public void AnUnreadableProfilingFileIsDroppedAndNothingSent()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var profiles = Path.Combine(rig.AppData, "tmp", "speakerProfile.xml");
                // Truncated XML that cannot be parsed.
                File.WriteAllText(profiles, "<Profiles><Speaker>");
                // A bare manager with no InstanceInit is enough to run the upload path.
                typeof(SpeakerInfoManager).GetMethod("SendUpProfiling", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new SpeakerInfoManager(), new object[] { null });

                // The unreadable file is deleted rather than kept for a later attempt.
                Assert.False(File.Exists(profiles));
                Assert.Empty(rig.StandIn.Server.Profiles);
            }
        }

        // A cached catalogue that cannot be compared with the download: a version with more parts, a corrupt file.
        [Theory]
        [InlineData("<firmware><version>1.0.0.1</version></firmware>")]
        [InlineData("<firmware><version>1.0")]
        public void TheDownloadedCatalogueReplacesOneThatCannotBeCompared(string cached)
        {
            using (var rig = new SpeakerInfoRig())
            {
                Directory.CreateDirectory(rig.CacheFolder);
                // The cached catalogue lands at the path the Init callback offers through
                // CacheFirmwareXml.
                File.WriteAllText(Path.Combine(rig.CacheFolder, "firmware.xml"), cached);

                // Passes only if the downloaded catalogue is used and yields both T7 packages.
                rig.InitAndWaitForCatalogue();
            }
        }

        [Fact]
        public void AResetManagerLoadsTheCatalogueAgainOnInit()
        {
            using (var rig = new SpeakerInfoRig())
            {
                rig.InitAndWaitForImages("00:11:22:00:00:01");
                var manager = rig.Manager;
                var lost = manager.PackageForMAC("00:11:22:00:00:01", "1.1.0");
                // Reset drops the loaded catalogue while the same instance is kept.
                manager.Reset();

                // Re-initialising the same instance must parse the catalogue again.
                rig.Init(manager);
                Assert.Equal(2, manager.Packages.Count);
                // The packages are rebuilt, so a package held from before Reset is a different
                // object.
                Assert.NotSame(lost, manager.PackageForMAC("00:11:22:00:00:01", "1.1.0"));
            }
        }
    }
}
