using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using BluetoothUtility.Tests.Support;
using SpeakerInformationManager.Core;
using SpeakerInformationManager.Core.Interfaces;
using SpeakerInformationManager.Core.Models;
using SpeakerInformationManager.Win;
using Xunit;

namespace BluetoothUtility.Tests.SpeakerInformation
{
    /// <summary>
    /// The speaker-information parts (SpeakerInformationManager.Core and .Win) joined as
    /// App.BuildSpeakerInfoManager joins them, with DDSBase pointing at a stand-in started for the test and a temporary application-data folder.
    /// Settings is the configuration the parts read (live: changes apply to the next request).
    /// The manager's state is static, so every test using it is in this one collection.
    /// </summary>
    internal sealed class SpeakerInfoRig : IDisposable
    {
        public const string Collection = "SpeakerInfo";
        public static readonly string[] Models = { "T7", "P5", "P7", "PX", "PX5", "PX7", "PI3", "PI4" };

        public readonly DdsStandIn StandIn = DdsStandIn.Start();
        public readonly string AppData = Path.Combine(Path.GetTempPath(), "sim-" + Guid.NewGuid().ToString("N"));
        public readonly NameValueCollection Settings = new NameValueCollection();
        public readonly ConcurrentQueue<int> XmlErrors = new ConcurrentQueue<int>();
        public int XmlCompletes;
        public SpeakerInfoManager Manager;

        public SpeakerInfoRig()
        {
            Directory.CreateDirectory(Path.Combine(AppData, "tmp"));
            Settings["DDSBase"] = StandIn.BaseUrl;
            SpeakerInfo.Setup(new VersionInformationModel { AppName = "Bluetooth Utility", AppVersion = "3", Revision = "2" },
                AppData, Path.Combine(AppData, "tmp"), Settings, true);
            SpeakerInfoManager.SpeakerInfoXmlComplete += OnXmlComplete;
            SpeakerInfoManager.SpeakerInfoXmlError += OnXmlError;
        }

        public string CacheFolder
        {
            get { return Path.Combine(AppData, "Ixtemex & Norbetix", "Bluetooth Utility"); }
        }

        /// <summary>
        /// InstanceInit as the program calls it; on a first run the callback offers the cached zips and
        /// firmware.xml.
        /// </summary>
        public SpeakerInfoManager Init(SpeakerInfoManager resolved = null)
        {
            Manager = resolved ?? new SpeakerInfoManager();
            Manager.InstanceInit(true, "Bluetooth Utility", "category_string_id=bt_firmware&model=" + string.Join(",", Models).ToLowerInvariant(), manager =>
            {
                foreach (var model in Models)
                {
                    manager.CacheImages(model, Path.Combine(CacheFolder, model + ".zip"));
                }
                manager.CacheFirmwareXml(Path.Combine(CacheFolder, "firmware.xml"));
            });
            return Manager;
        }

        /// <summary>
        /// Init, then wait until the catalogue is parsed (the stand-in's data: T7 in BLACK and WHITE).
        /// </summary>
        public SpeakerInfoManager InitAndWaitForCatalogue()
        {
            Init();
            WaitFor(() => XmlCompletes > 0 && Manager.Packages.Count == 2, "the catalogue");
            return Manager;
        }

        /// <summary>
        /// Init, then wait until the catalogue is parsed and the images of the speaker MAC's package are
        /// unpacked (a colour is available before that when another colour of its product fetches them).
        /// </summary>
        public ISpeakerInfoPackage InitAndWaitForImages(string mac)
        {
            InitAndWaitForCatalogue();
            var package = Manager.PackageForMAC(mac, "");
            WaitFor(() => Images(package).All(image => File.Exists(image) && new FileInfo(image).Length > 0), "the images of " + mac);
            return package;
        }

        /// <summary>
        /// The image files a T7 package's GetSpeakerImage looks for.
        /// </summary>
        public static string[] Images(ISpeakerInfoPackage package)
        {
            return new[] { SpeakerInfoPackage.DeviceImage, SpeakerInfoPackage.DeviceImagePNPBG, SpeakerInfoPackage.DeviceImagePNPLED, SpeakerInfoPackage.DeviceImageWhatSpeaker, SpeakerInfoPackage.DeviceImageSidebar }
                .Select(prefix => Path.Combine(package.ImagesFolder, prefix + "T7_" + package.MetadataForKey(SpeakerInfoPackage.Color) + ".png")).ToArray();
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!Holds(condition))
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        private static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (InvalidOperationException)
            {
                return false; // the manager's lists changed under the enumeration: look again
            }
        }

        private void OnXmlComplete(object sender, SpeakerInfoXmlCompleteEventArgs e)
        {
            if (sender == Manager)
            {
                Interlocked.Increment(ref XmlCompletes);
            }
        }

        private void OnXmlError(object sender, SpeakerInfoXmlErrorEventArgs e)
        {
            if (sender == Manager)
            {
                XmlErrors.Enqueue(e.ErrorCode);
            }
        }

        public void Dispose()
        {
            SpeakerInfoManager.SpeakerInfoXmlComplete -= OnXmlComplete;
            SpeakerInfoManager.SpeakerInfoXmlError -= OnXmlError;
            if (Manager != null)
            {
                Manager.Dispose();
            }
            StandIn.Dispose();
            try
            {
                Directory.Delete(AppData, true);
            }
            catch (IOException)
            {
                // a download still finishing: the temporary folder is left behind
            }
        }
    }
}
