/*
 * Tests image handling for catalogue packages. GetSpeakerImage returns files unpacked from the
 * fetched zip, and unpacks the zip again when an image is missing. Leftover product folders must
 * not stop the fetch. UnpackZipFile must not rewrite an existing image of the same size.
 * FetchedPackage builds a package straight from the server's catalogue XML, without a manager, so
 * nothing else touches its folders.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using SpeakerInformationManager.Core;
using Xunit;

namespace BluetoothUtility.Tests.SpeakerInformation
{
    [Collection(SpeakerInfoRig.Collection)]
    public class ImageTests
    {
        [Fact]
        public void GetSpeakerImageReturnsTheImageFromTheFetchedZip()
        {
            using (var rig = new SpeakerInfoRig())
            {
                // Returns only once all five T7 images of the WHITE package exist and are
                // non-empty.
                var package = rig.InitAndWaitForImages("00:11:22:80:00:01");
                var sidebar = Path.Combine(package.ImagesFolder, "sidebar-T7_WHITE.png");

                Assert.Equal(sidebar, package.GetSpeakerImage(SpeakerInfoPackage.DeviceImageSidebar));
                // The unpacked sidebar must be byte-identical to images/blank.png in the server's
                // data folder.
                Assert.Equal(File.ReadAllBytes(Path.Combine(rig.StandIn.DataFolder, "images", "blank.png")), File.ReadAllBytes(sidebar));
            }
        }

        // The package below is the catalogue's, on its own: no manager fetches for it meanwhile.
        [Fact]
        public void GetSpeakerImageUnpacksTheFetchedZipAgainWhenTheImageIsGone()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var package = FetchedPackage(rig);
                // Images lists its five paths in a fixed order ending with the sidebar prefix, so
                // Last() is the sidebar file.
                var sidebar = SpeakerInfoRig.Images(package).Last();
                File.Delete(sidebar);

                // The file is gone, so GetSpeakerImage has to unpack the zip before it can return
                // this path.
                Assert.Equal(sidebar, package.GetSpeakerImage(SpeakerInfoPackage.DeviceImageSidebar));
                Assert.True(File.Exists(sidebar));
                Assert.True(package.IsAvailable);
            }
        }

        // The product's folders are left from an earlier run whose saved packages are gone.
        [Fact]
        public void ImagesAreFetchedForAProductWhoseFoldersAreThereWithNoSavedPackage()
        {
            using (var rig = new SpeakerInfoRig())
            {
                // Pre-creating the fw, images and downloads folders must not make the manager
                // treat the product as cached. Otherwise InitAndWaitForImages times out.
                foreach (var folder in new[] { "fw", "images", "downloads" })
                {
                    Directory.CreateDirectory(Path.Combine(rig.CacheFolder, "T7", folder));
                }
                rig.InitAndWaitForImages("00:11:22:00:00:01");
            }
        }

        [Fact]
        public void UnpackingSkipsAnImageAlreadyThereWithTheSameSize()
        {
            using (var rig = new SpeakerInfoRig())
            {
                var package = FetchedPackage(rig);
                var kept = SpeakerInfoRig.Images(package).First();
                // Zeroed bytes of the original length differ in content but not in size.
                var sameSize = new byte[new FileInfo(kept).Length];
                File.WriteAllBytes(kept, sameSize);

                package.UnpackZipFile(Directory.GetFiles(package.DownloadFolder).Single(), false);

                // The file still holds the zeros, so the entry was skipped on size alone.
                Assert.Equal(sameSize, File.ReadAllBytes(kept));
            }
        }

        /// <summary>
        /// The stand-in's first T7 package, its image zip fetched and unpacked.
        /// </summary>
        private static SpeakerInfoPackage FetchedPackage(SpeakerInfoRig rig)
        {
            string catalogue;
            using (var client = new WebClient())
            {
                catalogue = client.DownloadString(rig.StandIn.BaseUrl + "/sparkle/getFirmwareXML.php?model=t7");
            }
            var product = XDocument.Parse(catalogue).Root.Element("T7");
            // The package takes the first MAC range under the T7 product. FinishedCreation then
            // gives it the cache folder its fw, images and downloads paths are built under.
            var package = SpeakerInfoPackage.CreateSpeakerPackage(product.Element("mac_ranges").Elements().First(), product);
            package.FinishedCreation(rig.CacheFolder);
            // The handler is attached before FetchImage, so an availability event raised quickly
            // is not missed.
            using (var unpacked = new ManualResetEventSlim())
            {
                package.SpeakerInfoPackageAvailable += (sender, e) => unpacked.Set();
                package.FetchImage();
                Assert.True(unpacked.Wait(20000), "timed out waiting for the images");
            }
            return package;
        }
    }
}
