/*
 * Checks catalogue loading against the rig's local DDS server. After one InstanceInit, the manager
 * must have made exactly one catalogue request and must resolve packages by MAC address (falling
 * back to the firmware version) and by vendor and product id. A second test runs a
 * WebClientFactory client's Send on a thread whose SynchronizationContext drops every posted
 * callback, and requires Send to return anyway.
 */
using System.Threading;
using BluetoothUtility.Tests.Support;
using SpeakerInformationManager.Core;
using SpeakerInformationManager.Core.Concretes;
using Xunit;

namespace BluetoothUtility.Tests.SpeakerInformation
{
    [Collection(SpeakerInfoRig.Collection)]
    public class CatalogueTests
    {
        [Fact]
        public void InstanceInitFetchesTheCatalogueOnceAndFindsPackagesByMacFirmwareAndVidPid()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var manager = rig.InitAndWaitForCatalogue();
                // The predicate counts only requests carrying "model=", so image downloads don't
                // count, but a second catalogue fetch fails the test.
                Assert.Single(rig.StandIn.Server.Requests, request => request.Contains("model="));

                // The two T7 colours split the MAC space: "…80:00:01" resolves to WHITE and
                // "…00:00:01" to BLACK.
                var white = manager.PackageForMAC("00:11:22:80:00:01", "1.2.0");
                Assert.Equal("T7", white.MetadataForKey(SpeakerInfoPackage.ProductCode));
                Assert.Equal("WHITE", white.MetadataForKey(SpeakerInfoPackage.Color));
                Assert.Equal("T7", white.SpeakerType);
                Assert.Equal("BLACK", manager.PackageForMAC("00:11:22:00:00:01", "1.1.0").MetadataForKey(SpeakerInfoPackage.Color));
                // outside every MAC range: only a firmware some package lists finds one
                Assert.Equal("T7", manager.PackageForMAC("00:11:22:C0:00:01", "1.1.0").MetadataForKey(SpeakerInfoPackage.ProductCode));
                // The same out-of-range address with a firmware version no package lists yields
                // null.
                Assert.Null(manager.PackageForMAC("00:11:22:C0:00:02", "9.9.9"));

                Assert.Equal("T7", manager.PackageForVidPid("6581", "12").MetadataForKey(SpeakerInfoPackage.ProductCode));
                // The vendor id alone is not enough: "6581" with another product id finds nothing.
                Assert.Null(manager.PackageForVidPid("6581", "6000"));
            }
        }

        // The sending thread's context runs nothing while Send waits, as a blocked UI thread's.
        [Fact]
        public void SendReturnsOnAThreadWhoseContextIsBlocked()
        {
            using (var standIn = DdsStandIn.Start())
            {
                var thread = new Thread(() =>
                {
                    // Any continuation inside Send that resumes through the current context is
                    // handed to BlockedContext.Post, which discards it, so Send would hang.
                    SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                    using (var client = new WebClientFactory().Create())
                    using (var request = new WebRequestMessageFactory().Create(standIn.BaseUrl + "/sparkle/getFirmwareXML.php?model=t7"))
                    using (client.Send(request))
                    {
                    }
                }) { IsBackground = true };
                thread.Start();
                // The thread is a background thread, so a hung Send fails this assert after 20 s
                // without keeping the test process alive.
                Assert.True(thread.Join(20000), "Send did not return");
            }
        }

        private sealed class BlockedContext : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks are dropped and never run.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }
    }
}
