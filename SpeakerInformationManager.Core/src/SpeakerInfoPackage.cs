/*
 * Holds one speaker model's metadata, MAC ranges and firmware release list, and keeps that model's
 * firmware and images cached on disk. CreateSpeakerPackage turns a product XML element into a
 * metadata dictionary and builds the package through GenerateSpeakerPackage and the constructor.
 * FinishedCreation must then set up the fw, images and downloads folders before any download,
 * unpack or image lookup runs. Firmware queries all go through BestMatchFirmware, which relies on
 * CompareFirmwareVersion and its several version formats. Downloads run on a thread-pool task
 * through the client and request factories: they stream into the downloads folder, are
 * checksum-checked, then moved or unpacked, and the outcome is reported through the four events.
 * The static File, Directory, FileSystem and Configuration properties are shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml.Linq;
using Logger.Core;
using SpeakerInformationManager.Core.Concretes;
using SpeakerInformationManager.Core.Interfaces;
using SpeakerInformationManager.Core.Models;
using xBrainLab.Security.Cryptography;

namespace SpeakerInformationManager.Core
{
    /// <summary>
    /// KnownType entries let DataContractSerializer handle the concrete MAC range model behind the
    /// interface-typed list, and the firmware array stored as an object inside Metadata.
    /// </summary>
    [DataContract]
    [KnownType(typeof(SpeakerMACRangesModel))]
    [KnownType(typeof(Dictionary<string, string>[]))]
    public class SpeakerInfoPackage : ISpeakerInfoPackage
    {
        /// <summary>
        /// Metadata key for the Dictionary&lt;string,string&gt;[] of firmware releases built by
        /// CreateSpeakerPackage; the second constructor casts that value straight out of Metadata.
        /// </summary>
        internal const string FirmwareArray = "firmware_array";

        /// <summary>
        /// Prefixes that GetSpeakerImage puts in front of "&lt;PRODUCTCODE&gt;_&lt;COLOR&gt;.png";
        /// the empty prefix names the plain device image.
        /// </summary>
        public const string DeviceImage = "";
        public const string DeviceImagePNPBG = "speaker-type-bg-";
        public const string DeviceImagePNPLED = "speaker-type-led-";
        public const string DeviceImageWhatSpeaker = "what-speaker-";
        public const string DeviceImageSidebar = "sidebar-";

        /// <summary>
        /// Keys into Metadata. ProductCode comes from the XML element name, Color from an
        /// attribute, MacRanges from GenerateSpeakerPackage and ImageUrl from the desktop image
        /// node; the others are child element names stored as they appear.
        /// </summary>
        public const string PackageVersion = "package_version";
        public const string MarketingName = "marketing_name";
        public const string Series = "series";
        public const string ProductCode = "ProductCode";
        public const string Color = "color";
        public const string PlugType = "plug_type";
        public const string ImageUrl = "Image_URL";
        public const string ImageVersion = "image_version";
        public const string MacRanges = "MACRanges";

        /// <summary>
        /// Further element names that, like those above, are looked up as text with MetadataForKey.
        /// </summary>
        public const string UsbVendorId = "vendor";
        public const string UsbProductId = "product";
        public const string DfuProductId = "product_dfu";
        public const string UsbCharging = "usb_charging";

        public const string RequiredVersion = "req_version";
        public const string Connector = "connector";
        public const string Wac = "wac";

        /// <summary>
        /// Keys inside each firmware release dictionary, which are the attribute names of a
        /// firmware_dl element. FwDownload instead holds that element's text, and BestMatchFirmware
        /// also reads FwVersion from the top-level Metadata.
        /// </summary>
        public const string FwVersion = "firmware";
        public const string FwType = "update_type";
        public const string FwChecksum = "checksum";
        public const string FwDownload = "firmware_dl";
        public const string FwReleaseNotes = "release_notes";
        public const string FwMinVersion = "min_fw_version";
        public const string FwPcAppVersion = "pc_app_version";
        public const string FwUrl = "url";

        /// <summary>
        /// One logger is shared by every package instance.
        /// </summary>
        private static ILog _logger = LogManager.GetLogger<SpeakerInfoPackage>();
        
        /// <summary>
        /// FinishedCreation sets these to &lt;cache&gt;/&lt;ProductCode&gt;/fw, images and
        /// downloads. They are null until then, so FinishedCreation must run before any fetching,
        /// unpacking or image lookup.
        /// </summary>
        private string _fwFolder;
        private string _imagesFolder;
        private string _downloadFolder;
        /// <summary>
        /// DownloadFileAsync checks this before each 4 KB block and resets it to false when it
        /// starts, so only a cancel made while a download is running takes effect.
        /// </summary>
        private bool _cancelDownload;
        private List<ISpeakerMACRangesModel> _speakerMacRanges;
        private Dictionary<string, object> _metadata;
        private bool _isAvailable;
        private IWebClientFactory _clientFactory;
        private IWebRequestMessageFactory _requestFactory;

        /// <summary>
        /// Static, so one value is shared by every instance. Inside this class, File and Directory
        /// refer to these properties and not to System.IO, so both must be assigned before any file
        /// work.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        public static IFileSystem FileSystem { get; set; }

        public static IDirectory Directory { get; set; }

        public static IFile File { get; set; }

        /// <summary>
        /// When these come from a download or unpack, they are raised on the thread-pool thread
        /// that runs the download. GetSpeakerImage's local unpack raises them on the caller's
        /// thread.
        /// </summary>
        public event EventHandler<SpeakerInfoDownloadProgressEventArgs> SpeakerInfoDownloadProgress;

        public event EventHandler<SpeakerInfoDownloadErrorEventArgs> SpeakerInfoDownloadError;

        public event EventHandler<SpeakerInfoDownloadCompleteEventArgs> SpeakerInfoDownloadComplete;

        public event EventHandler<SpeakerInfoPackageAvailableEventArgs> SpeakerInfoPackageAvailable;

        /// <summary>
        /// Starts with empty metadata, no MAC ranges and the default web factories.
        /// </summary>
        public SpeakerInfoPackage()
        {
            Metadata = new Dictionary<string, object>();
            FirmwareMetaDataDictionaries = new Dictionary<string, string>[5];
            _speakerMacRanges = new List<ISpeakerMACRangesModel>();
            _clientFactory = new WebClientFactory();
            _requestFactory = new WebRequestMessageFactory();
        }

        /// <summary>
        /// metaData must already hold FirmwareArray as a Dictionary&lt;string,string&gt;[], or the
        /// cast fails. macRange is a comma-separated list of start-end pairs: "A-B,C-D" gives the
        /// ranges (A,B) and (C,D). A piece without '-' throws, and any text after a second '-' is
        /// ignored.
        /// </summary>
        public SpeakerInfoPackage(string macRange, Dictionary<string, object> metaData, IWebClientFactory clientFactory = null,
            IWebRequestMessageFactory requestFactory = null)
        {
            Metadata = metaData;
            FirmwareMetaDataDictionaries = (Dictionary<string, string>[])Metadata[FirmwareArray];
            _speakerMacRanges = new List<ISpeakerMACRangesModel>();
            _clientFactory = clientFactory ?? new WebClientFactory();
            _requestFactory = requestFactory ?? new WebRequestMessageFactory();
            foreach (var speakerMacRange in macRange.Split(',').
                Select(mcRange => mcRange.Split('-')).Select(macRanges => new SpeakerMACRangesModel(macRanges[0], macRanges[1])))
            {
                _speakerMacRanges.Add(speakerMacRange);
            }
        }

        /// <summary>
        /// One dictionary per firmware release; this is the same array instance that is stored in
        /// Metadata.
        /// </summary>
        internal Dictionary<string, string>[] FirmwareMetaDataDictionaries { get; private set; }

        /// <summary>
        /// Can be set only from inside the assembly. DownloadFileAsync reads the backing field each
        /// time it creates a client, so a new factory applies to the next download.
        /// </summary>
        internal IWebClientFactory ClientFactory
        {
            private get { return _clientFactory; }
            set { _clientFactory = value; }
        }

        internal IWebRequestMessageFactory RequestFactory
        {
            private get { return _requestFactory; }
            set { _requestFactory = value; }
        }

        /// <summary>
        /// The folder paths are data members, so they are serialized with the metadata, the ranges
        /// and the availability flag.
        /// </summary>
        [DataMember]
        public string FwFolder
        {
            get { return _fwFolder; }
            set { _fwFolder = value; }
        }

        [DataMember]
        public string ImagesFolder
        {
            get { return _imagesFolder; }
            set { _imagesFolder = value; }
        }

        /// <summary>
        /// Download folder for App
        /// </summary>
        [DataMember]
        public string DownloadFolder
        {
            get { return _downloadFolder; }
            set { _downloadFolder = value; }
        }

        [DataMember]
        public List<ISpeakerMACRangesModel> SpeakerMacRanges
        {
            get { return _speakerMacRanges; }
            set { _speakerMacRanges = value; }
        }

        [DataMember]
        public Dictionary<string, object> Metadata
        {
            get { return _metadata; }
            set { _metadata = value; }
        }

        [DataMember]
        public bool IsAvailable
        {
            get { return _isAvailable; }
            set { _isAvailable = value; }
        }

        /// <summary>
        /// The marketing name, or an empty string when it is absent.
        /// </summary>
        public string SpeakerType
        {
            get { return MetadataForKey(MarketingName); }
        }

        /// <summary>
        /// Retrieves a value for a specific Json key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string MetadataForKey(string key)
        {
            // A missing key and a value that is not a string, such as the firmware array, both
            // give an empty string, never null.
            object s = null;
            Metadata.TryGetValue(key, out s);
            return (s as string) ?? string.Empty;
        }

        /// <summary>
        /// Retrieves the firmware metadata for a specific Json key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="firmwareVersion"></param>
        /// <returns></returns>
        public string FirmwareMetadataForKey(string key, string firmwareVersion)
        {
            // Reads from the release that BestMatchFirmware picks for this host version. The
            // result is empty when no release qualifies or the chosen release lacks the key.
            var firmware = BestMatchFirmware(firmwareVersion);
            return (firmware == null || !firmware.ContainsKey(key)) ? "" : firmware[key];
        }

        /// <summary>
        /// Returns the SSID name for device, usually MarketingName_Setup
        /// </summary>
        /// <returns></returns>
        public string GetSpeakerSSIDName()
        {
            // Spaces become underscores: "Big Speaker" gives "Big_Speaker_Setup", and a missing
            // name gives "_Setup".
            return string.Format("{0}_Setup", MetadataForKey(MarketingName).Replace(" ", "_"));
        }

        /// <summary>
        /// Empties the path for the cache.
        /// </summary>
        public void EmptyCache()
        {
            // Cuts _fwFolder at its last backslash, which gives the speaker folder; deleting that
            // recursively removes fw, images and downloads together.
            var parentFolder = _fwFolder.Substring(0, _fwFolder.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase));
            try
            {
                Directory.Delete(parentFolder, true);
            }
            catch
            {
                // A failure is only logged, so the folders may be left partly deleted.
                _logger.FatalFormat("SpeakerInfoPackage::EmptyCache:: Couldn't clear cache for SIP {0}", Metadata[ProductCode]);
            }
        }

        public bool IsNewerFirmwareAvailable(string firmwareVersion)
        {
            // Without a host version there is no update to offer.
            if (string.IsNullOrEmpty(firmwareVersion))
            {
                return false;
            }
            var newerAvailable = false;
            // Reports a newer release when the best match's version string differs from the
            // host's. BestMatchFirmware only returns releases it has already judged newer.
            var matchedfirmware = BestMatchFirmware(firmwareVersion);
            if (matchedfirmware != null)
            {
                if (matchedfirmware.ContainsKey(FwVersion))
                {
                    if (!firmwareVersion.Equals(BestMatchFirmware(firmwareVersion)[FwVersion]))
                    {
                        newerAvailable = true;
                    }
                }
            }
            return newerAvailable;
        }

        public string GetLatestFirmwareVersion(string firmwareVersion)
        {
            if (string.IsNullOrEmpty(firmwareVersion))
            {
                return "";
            }
            // Empty when no release qualifies or the chosen release has no version.
            var latestVersion = "";
            var matchedfirmware = BestMatchFirmware(firmwareVersion);
            if (matchedfirmware != null)
            {
                if (matchedfirmware.ContainsKey(FwVersion))
                {
                    latestVersion = matchedfirmware[FwVersion];
                }
            }
            return latestVersion;
        }

        public bool ApplicationHighEnoughForFirmware(string firmwareVersion)
        {
            // With no host version or no matching release, the app counts as new enough. Otherwise
            // the check is handed to SpeakerInfoManager.AppHighEnoughVersion with the chosen
            // release.
            if (string.IsNullOrEmpty(firmwareVersion))
            {
                return true;
            }

            var highEnough = true;
            var matchedfirmware = BestMatchFirmware(firmwareVersion);
            if (matchedfirmware != null)
            {
                highEnough = SpeakerInfoManager.AppHighEnoughVersion(matchedfirmware);
            }
            return highEnough;
        }

        public void FetchFirmware(string url, string checksum)
        {
            // An empty URL raises NoDownloadParameters and starts nothing. DownloadBestFirmware
            // passes an empty URL whenever no release matches.
            if (string.IsNullOrEmpty(url))
            {
                if (SpeakerInfoDownloadError != null)
                {
                    SpeakerInfoDownloadError(this, new SpeakerInfoDownloadErrorEventArgs(SpeakerInfoErrorEventArgs.NoDownloadParameters, ""));
                }
                return;
            }

            _logger.InfoFormat(@"FetchFirmware:: URL - {0}", url);
            // The file name is the text after the last '/': ".../fw/a1.zip" gives "a1.zip". The
            // same name is used in downloads while fetching and in fw as the destination.
            var fileName = url.Substring(url.LastIndexOf('/') + 1);
            // The MD5 check runs on the downloaded file in PerformFinalizationOfDownload, before
            // the file is moved or unpacked.
            var downloadParams = new SpeakerDownloadDataModel()
            {
                DownloadFile = Path.Combine(_downloadFolder, fileName),
                DestinationFile = Path.Combine(_fwFolder, fileName),
                DownloadUrl = url,
                Firmware = true,
                OptionalMethod = downloadLink => CompareHash(downloadLink as string, checksum)
            };
            _logger.InfoFormat("Download file name [{0}]", fileName);
            _logger.InfoFormat("Download file [{0}]", downloadParams.DownloadFile);
            _logger.InfoFormat("Destination file [{0}]", downloadParams.DestinationFile);
            // The fw folder is emptied first so old firmware never mixes with the new. When the
            // delete succeeds, the destination-exists shortcut in DownloadFileAsync cannot fire.
            DumpFirmwareFolder();
            // Returns at once; the progress, error and completion of the fetch arrive only through
            // the events.
            DownloadFileAsyncTask(downloadParams);
        }

        /// <summary>
        /// Deletion is tried twice. The folder is recreated when it was deleted or is missing, so
        /// callers normally find an empty fw folder. If both deletes fail and the folder still
        /// exists, it keeps its contents.
        /// </summary>
        public void DumpFirmwareFolder()
        {
            var dumped = false;
            try
            {
                Directory.Delete(_fwFolder, true);
                dumped = true;
            }
            catch
            {
                try
                {
                    Directory.Delete(_fwFolder, true);
                    dumped = true;
                }
                catch (Exception e)
                {
                    _logger.FatalFormat("SpeakerInfoPackage::DumpFirmwareFolder:: Unable to remove the fw folder - ex {0}", e);
                }
            }
            finally
            {
                if (dumped || !Directory.Exists(_fwFolder))
                {
                    Directory.CreateDirectory(_fwFolder);
                }
            }
        }

        public int NumberOfFirmwareUpdates(string pFirmware)
        {
            if (string.IsNullOrEmpty(pFirmware))
            {
                return 0;
            }
            var numberOfUpdates = 0;
            var returnNormal = false;
            string firmVersion;
            // An 11-character dotted version keeps the five characters from index 5, the form that
            // CompareRpcFirmware reads. Any other version drops everything from one character
            // before '(', so "1.2.3 (x)" becomes "1.2.3".
            if (pFirmware.Contains(".") && pFirmware.Length == 11)
            {
                firmVersion = pFirmware.Substring(5, 5);
            }
            else
            {
                firmVersion = pFirmware.IndexOf('(') == -1 ? pFirmware : pFirmware.Substring(0, pFirmware.IndexOf('(') - 1);
            }
            // Among releases newer than the host, the first one always counts. Later ones count
            // only when the host is below their min_fw_version.
            foreach (var firmwareDict in FirmwareMetaDataDictionaries)
            {
                var firmwareComparison = CompareFirmwareVersion(firmVersion, firmwareDict[FwVersion]);

                if (firmwareComparison == 1)
                {
                    string minVersion;
                    firmwareDict.TryGetValue(FwMinVersion, out minVersion);
                    // Any newer release that sets a minimum switches the method from a yes/no
                    // answer to a real count.
                    if(!string.IsNullOrEmpty(minVersion))
                    {
                       returnNormal = true;
                    }

                    if (numberOfUpdates == 0 || CompareFirmwareVersion(firmVersion, minVersion) == 1)
                    {
                        numberOfUpdates++;
                    }
                }
            }

            // If no newer release sets a minimum, the count shrinks to 0 or 1. Example: host 1.0.0
            // with releases 1.1.0 (min 1.0.5) and 1.2.0 (min 1.1.0). Both are newer; the first
            // counts as the first update and the second counts because 1.0.0 is below 1.1.0,
            // giving 2.
            return returnNormal ? numberOfUpdates : ((numberOfUpdates > 0) ? 1 : 0);

        }

        /// <summary>
        /// Returns the correct image type of the passed type arguement
        /// </summary>
        /// <param name="pImageType"></param>
        /// <returns></returns>
        public string GetSpeakerImage(string pImageType)
        {
            // Example: type "sidebar-", product code "ab1" and color "red" give
            // "sidebar-AB1_RED.png" in the images folder. Both parts are upper-cased with the
            // invariant culture.
            string imageName = string.Format(CultureInfo.InvariantCulture, "{0}{1}_{2}.png", pImageType, 
                MetadataForKey(ProductCode).ToUpperInvariant(), MetadataForKey(Color).ToUpperInvariant());
            var imagePath = Path.Combine(_imagesFolder, imageName);
            // Stays null whenever the image is not on disk by the end of this call, including when
            // a download has just started. That download unpacks later and raises
            // SpeakerInfoPackageAvailable.
            string image = null;
            if (File.Exists(imagePath))
            {
                image = imagePath;
            }
            else
            {
                _logger.InfoFormat(@"SpeakerInfoPackage::GetSpeakerImage:: Image --{0}-- does not exist", imageName);
                var downloadedZipFile = ImageZipFile;
                var productZipFile = Path.Combine(Directory.GetParent(Directory.GetParent(_imagesFolder)), string.Format(CultureInfo.InvariantCulture,
 "{0}.zip", Metadata[ProductCode]));
                // A local zip is tried before downloading: first the zip FetchImage left in downloads, then
                // "<ProductCode>.zip" two levels above the images folder. A download is started
                // only when neither exists.
                if (File.Exists(downloadedZipFile))
                {
                    UnpackZipFile(downloadedZipFile, false);
                    if (File.Exists(imagePath))
                    {
                        _logger.Info("SpeakerInfoPackage::GetSpeakerImage:: Unpacked image");
                        image = imagePath;
                        // CheckPackageState calls back into GetSpeakerImage for the four required
                        // types; any that are now on disk return straight away.
                        CheckPackageState();
                    }
                }
                else if (File.Exists(productZipFile))
                {
                    UnpackZipFile(productZipFile, false);
                    if (File.Exists(imagePath))
                    {
                        _logger.Info("SpeakerInfoPackage::GetSpeakerImage:: Unpacked image");
                        image = imagePath;
                        CheckPackageState();
                    }
                }
                else
                {
                    _logger.Info("SpeakerInfoPackage::GetSpeakerImage:: Calling fetch image");
                    // FetchImage runs in the background, so this call still returns null.
                    FetchImage();
                }
            }

            return image;
        }

        /// <summary>
        /// Downloads the best Firmware version that the host PC fulfils
        /// </summary>
        public void DownloadBestFirmware(string firmwareVersion)
        {
            // The URL and the checksum both come from the same best-matching release. With no
            // match the URL is empty, and FetchFirmware raises NoDownloadParameters.
            FetchFirmware(FirmwareMetadataForKey(FwDownload, firmwareVersion), FirmwareMetadataForKey(FwChecksum, firmwareVersion));
        }


        #region Internal Functions

        /// <summary>
        /// Called when image is not available and needs to be downloaded again
        /// </summary>
        internal void FetchImage()
        {
            // Sets no DestinationFile and no checksum, so PerformFinalizationOfDownload unpacks
            // the zip straight from downloads into images.
            var downloadParams = new SpeakerDownloadDataModel
            {
                DownloadFile = ImageZipFile,
                DownloadUrl = MetadataForKey(ImageUrl),
                Firmware = false

            };
            DownloadFileAsyncTask(downloadParams);
        }

        /// <summary>
        /// Where FetchImage downloads the image zip, e.g. downloads/imgT7_3.zip.
        /// </summary>
        private string ImageZipFile
        {
            // The name includes image_version, so a new image version downloads under a new name
            // and does not reuse an older zip.
            get { return Path.Combine(_downloadFolder, string.Format(CultureInfo.InvariantCulture, "img{0}_{1}.zip", Metadata[ProductCode], Metadata[ImageVersion])); }
        }

        /// <summary>
        /// Sets package availability
        /// </summary>
        /// <param name="available"></param>
        internal void SetAvailable(bool available = true)
        {
            // Only sets the flag; CheckPackageState is what raises the event.
            IsAvailable = available;
        }

        /// <summary>
        /// Checks if the Speaker Info package is available. If it is, marks it as available and notifies listeners.
        /// </summary>
        private void CheckPackageState()
        {
            // Every call that finds all four images raises the event again, even when IsAvailable
            // is already true.
            if (CheckAvailability())
            {
                SetAvailable();
                CallSpeakerInfoPackageAvailable(this);
                _logger.Info("SpeakerInfoPackage::CheckPackageState:: Called check package state, and made package available");
            }
        }

        /// <summary>
        /// The four image types are required, and checking them can start a fetch through
        /// GetSpeakerImage. With all of them present the result is true, whether or not IsAvailable
        /// has been set yet.
        /// </summary>
        public bool CheckAvailability()
        {
            var available = false;
            {
                string currentSpeaker = MetadataForKey(ProductCode);
                // Checks stop at the first missing type, so only that type's GetSpeakerImage call
                // may unpack or start a download. DeviceImageSidebar is not one of the required
                // types.
                if (!File.Exists(GetSpeakerImage(DeviceImage)))
                {
                    _logger.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImage is EMPTY for {0}", currentSpeaker);
                }
                else if (!File.Exists(GetSpeakerImage(DeviceImagePNPBG)))
                {
                    _logger.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImagePNPBG is EMPTY for {0}", currentSpeaker);
                }
                else if (!File.Exists(GetSpeakerImage(DeviceImagePNPLED)))
                {
                    _logger.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImagePNPLED is EMPTY for {0}", currentSpeaker);
                }
                else if (!File.Exists(GetSpeakerImage(DeviceImageWhatSpeaker)))
                {
                    _logger.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImageWhatSpeaker is EMPTY for {0}", currentSpeaker);
                }
                else
                {
                    available = true;
                    if (!IsAvailable)
                    {
                        _logger.InfoFormat("SpeakerInfoPackage::CheckAvailability:: IsAvailable == FALSE for {0}", currentSpeaker);
                    }
                }
            }
            return available;
        }

        /// <summary>
        /// Unlike DumpFirmwareFolder, this does not recreate the fw folder; FetchFirmware recreates
        /// it later through DumpFirmwareFolder.
        /// </summary>
        public void DeleteFirmwareCache()
        {
            try
            {
                Directory.Delete(_fwFolder, true);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Builds the three cache folders from cacheLocation and ProductCode, for example
        /// &lt;cache&gt;/AB1/fw, /images and /downloads. Returns true when any folder was missing
        /// and creation was tried, even if creation failed with a logged IOException. Returns false
        /// when all three folders already existed.
        /// </summary>
        internal bool FinishedCreation(string cacheLocation)
        {
            bool created;
            var speakerFolder = Path.Combine(cacheLocation, (string)Metadata[ProductCode]);
            _fwFolder = Path.Combine(speakerFolder, "fw");
            _imagesFolder = Path.Combine(speakerFolder, "images");
            _downloadFolder = Path.Combine(speakerFolder, "downloads");

            if (!Directory.Exists(_fwFolder) || !Directory.Exists(_imagesFolder) || !Directory.Exists(_downloadFolder))
            {
                try
                {
                    Directory.CreateDirectory(_fwFolder);
                    Directory.CreateDirectory(_imagesFolder);
                    Directory.CreateDirectory(_downloadFolder);
                    
                }
                catch (IOException e)
                {
                    _logger.Fatal(e.ToString());
                }
                created = true;
            }
            else
            {
                created = false;
            }

            return created;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks if the MAC Address is within the range of this SpeakerInfoPackage
        /// </summary>
        /// <param name="pMac"></param>
        /// <returns></returns>
        public bool MatchesMAC(string pMac)
        {
            if (string.IsNullOrEmpty(pMac))
            {
                return false;
            }
            // A full MAC keeps only its last six hex digits: "AA:BB:CC:12:34:56" becomes "123456",
            // which is compared as the number 0x123456. Input of six characters or fewer is used
            // as it is.
            var lookUp = pMac;
            var macInRange = true;
            if (pMac.Length > 6)
            {
                lookUp = pMac.Replace(":", "").Substring(6);
            }

            // Drops the first two characters of each start and end before parsing them as hex. The
            // first range that contains the value ends the loop with true. A value or bound that
            // fails to parse counts as out of range for that range only.
            foreach (SpeakerMACRangesModel macRange in _speakerMacRanges)
            {
                try
                {
                    var macAddressValue = Convert.ToInt32(lookUp, 16);
                    var macAddressStart = Convert.ToInt32(macRange.StartRange.Substring(2), 16);
                    var macAddressEnd = Convert.ToInt32(macRange.EndRange.Substring(2), 16);
                    macInRange = macAddressValue >= macAddressStart && macAddressValue <= macAddressEnd;
                    if (macInRange)
                    {
                        break;
                    }
                }
                catch
                {
                    macInRange = false;
                }
            }
            return macInRange;
        }

        /// <summary>
        /// Checks if the Firmware Version matches this SpeakerInfoPackage
        /// </summary>
        /// <param name="pFirmware"></param>
        /// <returns></returns>
        public bool MatchesFirmware(string pFirmware)
        {
            bool firmMatches = false;
            // Uses exact, case-sensitive string equality against any release's firmware value; the
            // version is not parsed.
            foreach (var firmwareDict in FirmwareMetaDataDictionaries.Where(dict => dict[FwVersion] == pFirmware))
            {
                firmMatches = true;
            }
            return firmMatches;
        }

        /// <summary>
        /// Checks if Project Code and Color match those from the app
        /// </summary>
        /// <param name="pProductCode"></param>
        /// <param name="pColor"></param>
        /// <returns></returns>
        public bool SameProduct(string pProductCode, string pColor)
        {
            // Both values must match exactly, including case; missing metadata compares as an
            // empty string.
            return pProductCode == MetadataForKey(ProductCode) && pColor == MetadataForKey(Color);
        }

        #endregion


        #region Object Creation Methods

        /// <summary>
        /// nodeData's element name becomes ProductCode. macRangeNode supplies the color attribute
        /// and the range text. A missing color attribute makes the mandatory step throw, and the
        /// result is null.
        /// </summary>
        internal static SpeakerInfoPackage CreateSpeakerPackage(XElement macRangeNode, XElement nodeData, IWebClientFactory clientFactory = null, IWebRequestMessageFactory requestFactory = null)
        {
            var metaData = new Dictionary<string, object>();
            try
            {
                //Try and mandatory checks
                metaData.Add(ProductCode, nodeData.Name.LocalName);
                metaData.Add(Color, macRangeNode.Attributes(Color).FirstOrDefault().Value);
            }
            catch
            {
                return null;
            }
            //Parse metadata
            foreach (var currentData in
                from currentNode in nodeData.Elements() where currentNode.Name != "images" && currentNode.Name != "mac_ranges" && currentNode.Name != FwDownload
                    select currentNode)
            {
                try
                {
                    // Stores every child except images, mac_ranges and firmware_dl as text under
                    // its local name. A duplicate name makes Add throw, so the later value is
                    // dropped and only its name is logged. "%1$s" becomes "{0}" so the text works
                    // with string.Format.
                    metaData.Add(currentData.Name.LocalName, currentData.Value.Replace("%1$s", "{0}"));
                }
                catch
                {
                    _logger.Debug(currentData.Name.LocalName);
                }
            }
            //Parse image URL
            foreach (var imgUrl in nodeData.Elements("images").FirstOrDefault().Elements().Where(imageNode => imageNode.Attributes("platform").FirstOrDefault().Value == "desktop"))
            {
                // Keeps only the first desktop image URL; the break stops a second Add from
                // throwing. This part is outside any try, so the images element is required.
                metaData.Add(ImageUrl, imgUrl.Value);
                break;
            }
            // Parse firmware
           
            var firmware = new List<Dictionary<string, string>>();
           
            foreach (var firmwareEntry in nodeData.Elements(FwDownload))
            {
                // Each firmware_dl element becomes one release. Its attributes are keyed by local
                // name, which is where FwVersion, FwChecksum and FwMinVersion are looked up, and
                // its text is stored under firmware_dl as the download URL.
                var entry = firmwareEntry.Attributes().ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value);
                entry.Add(FwDownload, firmwareEntry.Value);
                firmware.Add(entry);
            }
            metaData.Add(FirmwareArray, firmware.ToArray());
            // Newlines and whitespace around the range text are trimmed before the constructor
            // parses it.
            return GenerateSpeakerPackage(macRangeNode.Value.Trim('\n').Trim(), metaData, clientFactory, requestFactory);
        }

        internal static SpeakerInfoPackage GenerateSpeakerPackage(string pSpeakerMacRange, Dictionary<string, object> pSpeakerDetails, IWebClientFactory clientFactory = null, IWebRequestMessageFactory requestFactory = null)
        {
            // Adds the raw range text to the caller's dictionary, which becomes the package's
            // Metadata. If the dictionary already holds MACRanges, Add throws.
            pSpeakerDetails.Add(MacRanges, pSpeakerMacRange);
            return new SpeakerInfoPackage(pSpeakerMacRange, pSpeakerDetails, clientFactory, requestFactory);
        }

        /// <summary>
        /// Triggers download cancelling
        /// </summary>
        /// <param name="state"></param>
        public void SetCancelDownload(bool state)
        {
            // Takes effect at the next 4 KB block of a running download; DownloadFileAsync clears
            // the flag when a new download begins.
            _cancelDownload = state;
        }

        private void DownloadFileAsyncTask(object DownloadParameters)
        {
            // The task is neither kept nor awaited, so callers learn the outcome only through the
            // events.
            Task.Run(() =>
            DownloadFileAsync(DownloadParameters)
            );
        }

        /// <summary>
        /// async void with no await inside, so the whole download runs synchronously on the
        /// thread-pool thread started by DownloadFileAsyncTask.
        /// </summary>
        private async void DownloadFileAsync(object DownloadParameters)
        {
            bool shouldProceed = true;
            _cancelDownload = false;
            var DownloadParams = DownloadPreChecks(DownloadParameters);
            if(DownloadParams == null)
            {
                return;
            }
            // An existing destination file is reported as complete without downloading anything.
            if (File.Exists(DownloadParams.DestinationFile))
            {
                CallSpeakerInfoDownloadComplete(this, DownloadParams.DestinationFile);
                shouldProceed = false;
            }
            if(shouldProceed)
            {
                _logger.Info("DownloadFileAsync:: Proceed is true, initiating");
                var totalBytesDownloaded = 0;
                bool successful = false;
                try
                {
                    _logger.Info("DownloadFileAsync:: Requesting");
                    using (var client = _clientFactory.Create())
                    using (var request = _requestFactory.Create(DownloadParams.DownloadUrl, "GET"))
                    {
                        _logger.Info("DownloadFileAsync:: Getting response");
                        _logger.DebugFormat("Creating file [{0}]", DownloadParams.DownloadFile);
                        using (var response = client.Send(request))
                        using(var stream = response.GetAsStream())
                        using (Stream destination = File.Create(DownloadParams.DownloadFile))
                        {
                            // The total size comes from the stream's Length and is sent with every
                            // progress event.
                            int fileSize = Convert.ToInt32(stream.Length);
                            const int bufferSize = 1024*4;

                            byte[] buffer = new byte[bufferSize];
                            while (true)
                            {
                                // A cancel reports DownloadInterrupted through
                                // ParseResponseForError and leaves successful false, so
                                // finalization deletes the partial file.
                                if (_cancelDownload)
                                {
                                    ParseResponseForError(null, DownloadParams.DownloadUrl);
                                    break;
                                }

                                // The last pass reads 0 bytes; it still raises a progress event
                                // with the final total and then ends the loop.
                                var readBytes = stream.Read(buffer, 0, buffer.Length);
                                destination.Write(buffer, 0, readBytes);
                                totalBytesDownloaded += readBytes;
                                CallSpeakerInfoDownloadProgress(this, totalBytesDownloaded, fileSize);
                                if (readBytes <= 0)
                                {
                                    break;
                                }
                            }
                        }
                        if (!_cancelDownload)
                        {
                            successful = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one from Send or from file creation, becomes one
                    // error event, and finalization then deletes the partial download file.
                    ParseResponseForError(ex, DownloadParams.DownloadUrl);
                    successful = false;
                }
                finally
                {
                    // Runs after success, cancel and failure alike.
                    PerformFinalizationOfDownload(DownloadParams, successful);
                }
            }
            else
            {
                _logger.Info("DownloadFileAsync:: Proceed is false");
            }
        }
        /// <summary>
        /// Turns an exception into exactly one error event. A WebException, whether direct or
        /// inside an HttpRequestException or AggregateException, becomes ServerUnreachable or
        /// ServerError. Anything else, and a null ex from a cancel, becomes DownloadInterrupted.
        /// </summary>
        private void ParseResponseForError(Exception ex, string uri)
        {
            bool handled = false;


            var aggregateException = ex as AggregateException;
            if (aggregateException != null)
            {
                //Ignore AggregateException and handle internals
                _logger.Info("DownloadFileAsync:: Exception was AggregateException");
                // The predicate returns true for every inner exception, so Handle never rethrows.
                // The handled flag stops a second WebException from raising another event.
                aggregateException.Handle(x =>
                {
                    if (handled) return true; //already handled no need to continue

                    _logger.WarnFormat("AggregateException Item : {0}", x);
                    //So far only WebExceptions or HttpRequestException till have meaning to us here
                    bool innerHandled = false;
                    var httpRequestEx = x as HttpRequestException;
                    var webEx = x as WebException;
                    if (httpRequestEx != null)
                    {
                        // An HttpRequestException matters here only when it wraps a WebException.
                        webEx = httpRequestEx.InnerException as WebException;
                    }
                    if (webEx != null)
                    {
                        HandleWebException(webEx);
                        innerHandled = true;
                        handled = true;
                    }

                    _logger.WarnFormat("Aggregate exception handled - [{0}]", innerHandled);

                    return true;
                });
            }
            else
            {
                _logger.WarnFormat("DownloadFileAsync:: Exception occurred : {0}", ex);
                var webEx = ex as WebException;
                if (webEx != null)
                {
                    HandleWebException(webEx);
                    handled = true;
                }
                else
                {
                    _logger.FatalFormat("DownloadFileAsync:: Exception for uri {0}", uri);
                }
            }
            if (!handled)
            {
                //Non-recongnized error
                if (ex == null)
                {
                    _logger.Error("DownloadFileAsync:: Download was cancelled");
                }
                    CallSpeakerInfoDownloadError(this, SpeakerInfoErrorEventArgs.DownloadInterrupted, "", HttpStatusCode.Unused);
            }
        }
        private void HandleWebException(WebException webEx)
        {
            // The response is null when the server gave none, as on a connection failure, and that
            // case reports NotFound as its status. The response is disposed after its status is
            // read.
            using (HttpWebResponse response = (HttpWebResponse)webEx.Response)
            {
                if (null == response)
                {
                    CallSpeakerInfoDownloadError(this, SpeakerInfoErrorEventArgs.ServerUnreachable, "", HttpStatusCode.NotFound);
                }
                else
                {
                    CallSpeakerInfoDownloadError(this, SpeakerInfoErrorEventArgs.ServerError, "", response.StatusCode);
                }
            }
        }

        /// <summary>
        /// Function called after downloaded file
        /// handles post downloading actions to ensure correctness or passes download to completion state
        /// </summary>
        /// <param name="DownloadParams"></param>
        /// <param name="successful"></param>
        private void PerformFinalizationOfDownload(SpeakerDownloadDataModel DownloadParams, bool successful)
        {
            // The checksum runs only for a completed download that has an OptionalMethod. A
            // mismatch turns the result into a failure, so the file is deleted below.
            if (successful && DownloadParams.OptionalMethod != null)
            {
                if (!(bool)DownloadParams.OptionalMethod(DownloadParams.DownloadFile))
                {
                    successful = false;
                    CallSpeakerInfoDownloadError(this, SpeakerInfoErrorEventArgs.DownloadChecksumFailure, DownloadParams.DownloadFile, HttpStatusCode.Unused);
                }
            }
            if (successful)
            {
                if (DownloadParams.Firmware)
                {
                    // A firmware file whose name contains ".zip" unpacks into fw and the folder is
                    // reported. Other firmware files are moved into fw and reported by path. Image
                    // zips unpack into images with no complete event; UnpackZipFile's available
                    // event signals them instead.
                    if (DownloadParams.DownloadFile.Contains(".zip"))
                    {
                        UnpackZipFile(DownloadParams.DownloadFile, true);
                        CallSpeakerInfoDownloadComplete(this, _fwFolder);
                    }
                    else
                    {
                        File.Move(DownloadParams.DownloadFile, DownloadParams.DestinationFile);
                        CallSpeakerInfoDownloadComplete(this, DownloadParams.DestinationFile);
                    }
                }
                else
                {
                    UnpackZipFile(DownloadParams.DownloadFile, false);                        
                }
            }
            else
            {
                try
                {
                    File.Delete(DownloadParams.DownloadFile);
                }
                catch
                {
                    _logger.Info("DownloadFileAsync:: Download unsuccessful, could not delete file");
                }
            }
        }
        /// <summary>
        /// Removes any leftover file at DownloadFile so that File.Create starts from empty. If it
        /// cannot be removed, the download is abandoned with IODeleteError.
        /// </summary>
        private SpeakerDownloadDataModel DownloadPreChecks(object input)
        {
            SpeakerDownloadDataModel downloadParams;
            if (input == null)
            {
                CallSpeakerInfoDownloadError(this, SpeakerInfoErrorEventArgs.NoDownloadParameters);
                return null;
            }
            downloadParams = (SpeakerDownloadDataModel)input;
            if (File.Exists(downloadParams.DownloadFile))
            {
                _logger.InfoFormat("Deletion needed [{0}]",downloadParams.DownloadFile);
                try
                {
                    File.Delete(downloadParams.DownloadFile);
                }
                catch
                {
                    CallSpeakerInfoDownloadError(this, SpeakerInfoErrorEventArgs.IODeleteError, downloadParams.DownloadFile);
                    return null;
                }
            }

            return downloadParams;
        }

        /// <summary>
        /// Each of these helpers raises its event only when a handler is attached.
        /// </summary>
        private void CallSpeakerInfoDownloadComplete(object sender, string destinationFile)
        {
            // ReSharper disable once PossibleNullReferenceException
            if (SpeakerInfoDownloadComplete != null)
            {
                SpeakerInfoDownloadComplete(sender, new SpeakerInfoDownloadCompleteEventArgs(destinationFile));
            }
        }

        /// <summary>
        /// status defaults to Unused for errors that have no HTTP response.
        /// </summary>
        private void CallSpeakerInfoDownloadError(object sender, int errorCode, string description = "", HttpStatusCode status = HttpStatusCode.Unused)
        {
            // ReSharper disable once PossibleNullReferenceException
            if (SpeakerInfoDownloadError != null)
            {
                SpeakerInfoDownloadError(sender, new SpeakerInfoDownloadErrorEventArgs(errorCode, description){ErrorStatus = status});
            }
        }

        private void CallSpeakerInfoDownloadProgress(object sender, int progress, int fileSize)
        {
            // ReSharper disable once PossibleNullReferenceException
            if (SpeakerInfoDownloadProgress != null)
            {
                SpeakerInfoDownloadProgress(sender, new SpeakerInfoDownloadProgressEventArgs(progress, fileSize));
            }
        }

        private void CallSpeakerInfoPackageAvailable(object sender)
        {
            // ReSharper disable once PossibleNullReferenceException
            if (SpeakerInfoPackageAvailable != null)
            {
                SpeakerInfoPackageAvailable(sender, new SpeakerInfoPackageAvailableEventArgs(this));
            }
        }

        #endregion

        #region Encapsulated Methods

        /// <summary>
        /// Writes entries into fw or images, chosen by pFirmware. On success
        /// SpeakerInfoPackageAvailable is raised for both kinds, and a firmware zip is then
        /// deleted. On failure only firmware raises IOExtractFailed, and entries already written
        /// stay on disk.
        /// </summary>
        internal void UnpackZipFile(string pSource, bool pFirmware)
        {
            bool success = false;
            try
            {
                using (var fileStream = File.OpenRead(pSource))
                using (var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fileStream))
                {
                    foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipFileEntry in zipFile)
                    {
                        // Entries whose names could lead outside the target folder are skipped.
                        if (!IsRelativeEntryName(zipFileEntry.Name))
                        {
                            _logger.InfoFormat("SpeakerInfoPackage::UnpackZipFile:: Skipping entry {0}", zipFileEntry.Name);
                            continue;
                        }
                        bool fileAlreadyUnpacked = false;
                        var checkFile = Path.Combine(pFirmware ? _fwFolder : _imagesFolder, zipFileEntry.Name);
                        // A file already there with the entry's size is skipped.
                        if (File.Exists(checkFile) && File.GetSize(checkFile) == zipFileEntry.Size)
                        {
                            fileAlreadyUnpacked = true;
                        }
                        if (!fileAlreadyUnpacked)
                        {
                            byte[] buffer = new byte[4096];
                            // The entry stream is opened for directory entries too, although those
                            // entries only create a folder.
                            Stream zipStream = zipFile.GetInputStream(zipFileEntry);
                            var baseDir = (pFirmware ? _fwFolder : _imagesFolder);
                            var entryFileName = Path.Combine(baseDir, zipFileEntry.Name);
                            if (zipFileEntry.IsDirectory)
                            {
                                Directory.CreateDirectory(entryFileName);
                            }
                            else
                            {
                                using (Stream fsOutput = File.Create(entryFileName))
                                {
                                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipStream, fsOutput, buffer);
                                }
                            }
                        }
                    }
                }
                success = true;
            }
            catch
            {
                if(pFirmware)
                {
                    CallSpeakerInfoDownloadError(this, SpeakerInfoErrorEventArgs.IOExtractFailed, pSource, HttpStatusCode.Unused);
                }
            }
            finally
            {
                if (success)
                {
                    CallSpeakerInfoPackageAvailable(this);

                    if (pFirmware)
                    {
                        try
                        {
                            File.Delete(pSource);
                        }
                        catch(Exception ex)
                        {
                            _logger.InfoFormat("SpeakerInfoPackage::UnpackZipFile:: File {0} NOT deleted ex - {1}", pSource, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Examples: "img/a.png" gives true, while "/a", "\a", "C:a", "a/../b" and an empty name
        /// give false.
        /// </summary>
        private static bool IsRelativeEntryName(string entryName)
        {
            if (string.IsNullOrEmpty(entryName))
            {
                return false;
            }
            if (entryName.StartsWith("/") || entryName.StartsWith("\\") || entryName.Contains(":"))
            {
                return false;
            }
            return !entryName.Split('/', '\\').Any(segment => segment.Trim() == "..");
        }

        /// <summary>
        /// Reads the whole file into memory, hashes it with MD5.GetHashString and compares the
        /// result with checkSum, ignoring case.
        /// </summary>
        internal static bool CompareHash(string inputFile, string checkSum)
        {
            bool hashMatches = false;
            var downloadHash = "";
            using (var inputStream = File.OpenRead(inputFile))
            using (var ms = new MemoryStream())
            {
                {
                    inputStream.CopyTo(ms);
                    downloadHash = MD5.GetHashString(ms.ToArray());
                    _logger.DebugFormat("Download Hash - {0}", downloadHash);
                    _logger.DebugFormat("Known Checksum- {0}", checkSum);
                }
            }
            if (String.Compare(downloadHash, checkSum, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _logger.DebugFormat("Checksum Pass");
                hashMatches = true;
            }
            return hashMatches;
        }

        /// <summary>
        /// Picks the highest release newer than the host firmware whose min_fw_version the host
        /// meets. The result is null when the host is not older than this package's own "firmware"
        /// metadata value.
        /// </summary>
        public Dictionary<string, string> BestMatchFirmware(string hostFirmware)
        {
            Dictionary<string, string> firmware = null;
            foreach (var firmwareDict in FirmwareMetaDataDictionaries)
            {
                // Only releases newer than the host are candidates.
                if (CompareFirmwareVersion(hostFirmware, firmwareDict[FwVersion]) == 1)
                {
                    string minVersion;
                    firmwareDict.TryGetValue(FwMinVersion, out minVersion);
                    // A release qualifies when it sets no minimum or the host is not older than
                    // that minimum. Example: host 1.0.0 with releases 1.1.0 (no min) and 1.2.0
                    // (min 1.1.0): 1.2.0 is skipped and 1.1.0 is returned.
                    if (string.IsNullOrEmpty(minVersion) || CompareFirmwareVersion(hostFirmware, minVersion) != 1)
                    {
                        if (firmware != null)
                        {
                            // Replaces the current pick when this release is newer, so the highest
                            // qualifying release wins.
                            if (CompareFirmwareVersion(firmware[FwVersion], firmwareDict[FwVersion]) == 1)
                            {
                                firmware = firmwareDict;
                            }
                        }
                        else
                        {
                            firmware = firmwareDict;
                        }
                    }
                }
            }
            return CompareFirmwareVersion(hostFirmware, MetadataForKey(FwVersion)) != 1 ? null : firmware;
        }

        /// <summary>
        /// Compares two Firmware versions and returns
        /// 1 if a &lt; b
        /// 0 if a == b
        /// -1 if a &gt; b
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int CompareFirmwareVersion(string a, string b)
        {
            // An empty string counts as null, and null ranks older than any value: ("", "1.0.0")
            // gives 1.
            int returnValue = 0;
            a = string.IsNullOrEmpty(a) ? null : a;
            b = string.IsNullOrEmpty(b) ? null : b;
            if (a == null && b != null)
                return 1;
            else if (a != null && b == null)
                return -1;
            else if (a == null && b == null)
                return 0;
            // Sixteen-digit versions without dots are cut into fields 1+3+3+3+3+3 wide and
            // compared in that order: the first field that differs decides.
            if (!a.Contains(".") && a.Length == 16 && !b.Contains(".") && b.Length == 16)
            {
                int newFirmwareVersion = Convert.ToInt32(a.Substring(0, 1));
                int newFirmwareHW = Convert.ToInt32(a.Substring(1, 3));
                int newFirmwareHWMinor = Convert.ToInt32(a.Substring(4, 3));
                int newFirmwareBRVersion = Convert.ToInt32(a.Substring(7, 3));
                int newFirmwareBRSubVersion = Convert.ToInt32(a.Substring(10, 3));
                int newFirmwareMUVersion = Convert.ToInt32(a.Substring(13, 3));

                int currentFirmwareVersion = Convert.ToInt32(b.Substring(0, 1));
                int currentFirmwareHW = Convert.ToInt32(b.Substring(1, 3));
                int currentFirmwareHWMinor = Convert.ToInt32(b.Substring(4, 3));
                int currentFirmwareBRVersion = Convert.ToInt32(b.Substring(7, 3));
                int currentFirmwareBRSubVersion = Convert.ToInt32(b.Substring(10, 3));
                int currentFirmwareMUVersion = Convert.ToInt32(b.Substring(13, 3));

                int[] newFields = { newFirmwareVersion, newFirmwareHW, newFirmwareHWMinor, newFirmwareBRVersion, newFirmwareBRSubVersion, newFirmwareMUVersion };
                int[] currentFields = { currentFirmwareVersion, currentFirmwareHW, currentFirmwareHWMinor, currentFirmwareBRVersion, currentFirmwareBRSubVersion, currentFirmwareMUVersion };
                // Example: a = 1001002003004005 and b = 1001002004000000. The fields 1, 1 and 2
                // tie, then 3 is less than 4, so the result is 1.
                for (int i = 0; i < newFields.Length && returnValue == 0; i++)
                {
                    returnValue = Math.Sign(currentFields[i].CompareTo(newFields[i]));
                }
            }
            else if (a.Contains(".") && a.Length == 11 && a.Contains("("))
            {
                // An 11-character dotted a that contains '(' is compared by its five characters
                // from index 5; b is passed on unchanged.
                returnValue = CompareRpcFirmware(a.Substring(5, 5), b);
            }
            else if(a.Length == 5 && b.Length == 5 && !a.Contains("."))
            {
                 // Two five-character versions without dots use the letter-based form.
                 returnValue = CompareRpcFirmware(a, b);
            }
            else
            {
                string[] newFirmwareSplit = a.Split('.');
                string[] currentFirmwareSplit = b.Split('.');
                // Dotted versions compare their first three parts after non-digits are stripped.
                // Example: "v1.2.10" against "1.3.0" gives 1 = 1, then 2 < 3, so the result is 1.
                // Parts after the third are ignored, and fewer than three parts on either side
                // gives 0.
                if (newFirmwareSplit.Length >= 3 && newFirmwareSplit.Length >= 3 && currentFirmwareSplit.Length >= 3 && currentFirmwareSplit.Length >= 3)
                {
                    var newFirmwareVersion = Convert.ToInt32(System.Text.RegularExpressions.Regex.Replace(newFirmwareSplit[0], @"\D", ""));
                    var currentFirmwareVersion = Convert.ToInt32(System.Text.RegularExpressions.Regex.Replace(currentFirmwareSplit[0], @"\D", ""));

                    var newFirmwareHW = Convert.ToInt32(System.Text.RegularExpressions.Regex.Replace(newFirmwareSplit[1], @"\D", ""));
                    var currentFirmwareHW = Convert.ToInt32(System.Text.RegularExpressions.Regex.Replace(currentFirmwareSplit[1], @"\D", ""));

                    var newFirmwareMU = Convert.ToInt32(System.Text.RegularExpressions.Regex.Replace(newFirmwareSplit[2], @"\D", ""));
                    var currentFirmwareMU = Convert.ToInt32(System.Text.RegularExpressions.Regex.Replace(currentFirmwareSplit[2], @"\D", ""));

                    if (newFirmwareVersion > currentFirmwareVersion)
                    {
                        returnValue = -1;
                    }
                    else if (newFirmwareVersion < currentFirmwareVersion)
                    {
                        returnValue = 1;
                    }
                    else if (newFirmwareHW > currentFirmwareHW)
                    {
                        returnValue = -1;
                    }
                    else if (newFirmwareHW < currentFirmwareHW)
                    {
                        returnValue = 1;
                    }
                    else if (newFirmwareMU > currentFirmwareMU)
                    {
                        returnValue = -1;
                    }
                    else if (newFirmwareMU < currentFirmwareMU)
                    {
                        returnValue = 1;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Reads a digit major, a letter minor and a numeric revision: "2g010" gives 2, 1 and 10.
        /// Returns 1 when b is newer, 0 when both are equal and -1 otherwise, the same sense as
        /// CompareFirmwareVersion.
        /// </summary>
        private static int CompareRpcFirmware(string a, string b)
        {
            var newMajor = int.Parse(a.Substring(0, 1));
            // The minor field is a letter mapped by its character code minus 102; letters below
            // 'f' give negative values and so rank below it.
            var newMinor = a.Substring(1, 1).ToCharArray()[0]-102;
            var newRevision = int.Parse(a.Substring(2));

            // An empty b ranks a as the newer version.
            if (b.Length == 0)
            {
                return -1;
            }
            
            var currentFirmwareVersion = int.Parse(b.Substring(0, 1));
            var currentFirmwareHW = b.Substring(1, 1).ToCharArray()[0] - 102;
            var currentFirmwareMU = int.Parse(b.Substring(2));

            if (currentFirmwareVersion > newMajor)
            {
                return 1;
            }
            if (currentFirmwareVersion == newMajor)
            {

                if (currentFirmwareHW > newMinor)
                {
                    return 1;
                }
                else if (currentFirmwareHW == newMinor)
                {
                    if (currentFirmwareMU > newRevision)
                    {
                        return 1;
                    }
                    else if (currentFirmwareMU == newRevision)
                    {
                        return 0;
                    }
                }
            }
            return -1;
        }



        #endregion
    }
}
