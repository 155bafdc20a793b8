/*
 * Keeps a catalogue of speaker information packages built from a firmware XML manifest, stores it
 * on disk, and answers lookups by MAC and firmware, by product code and colour, or by vendor and
 * product ids. InstanceInit sets the static cache paths and reloads the packages and profiled
 * speakers from cache.xml. It then either starts a background manifest check or passes the
 * instance to the caller's initialization function. Each parse of the manifest rebuilds the
 * package list under _packagesLock, swaps old packages for new ones, and reports progress through
 * static events shared by all instances. BeginSynchronizing writes the state back to cache.xml,
 * and an optional timer sends profiling data up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using Logger.Core;
using SpeakerInformationManager.Core.Concretes;
using SpeakerInformationManager.Core.Interfaces;
using SpeakerInformationManager.Core.Models;
using SpeakerInformationManager.Core.Timers;
using SpeakerInformationManager.Core.Profiling;
using System.IO;
using System.Net;

namespace SpeakerInformationManager.Core
{
    /// <summary>
    /// Only Packages and ProfiledSpeakers carry DataMember, so only they are written to cache.xml
    /// by Synchronize and read back by Deserialize; the factories and lookup caches are rebuilt at
    /// run time. KnownType lets the interface-typed list hold SpeakerInfoPackage instances during
    /// serialization.
    /// </summary>
    [DataContract]
    [KnownType(typeof(SpeakerInfoPackage))]
    public class SpeakerInfoManager: ISpeakerInfoManager, IDisposable
    {
        #region static constants
        /// <summary>
        /// Key looked up in a metadata dictionary by AppHighEnoughVersion.
        /// </summary>
        public const string FwPcAppVersion = "pc_app_version";
        /// <summary>
        /// These paths are static, so every instance shares them and the last constructor or
        /// InstanceInit call decides their values. The constructor sets _bwDirectory; InstanceInit
        /// sets the cache paths and the URL parameter, so any method that uses them needs
        /// InstanceInit to have run first.
        /// </summary>
        internal static string _bwDirectory;
        internal static string _cacheBase;
        internal static string _firmwareXmlCache;
        internal static string _speakerInformationSerializeFile;
        internal static string _speakerProfileTemp;
        internal static string _firmwareXmlParam;
        #endregion

        #region member fields
        /// <summary>
        /// Set once CacheFirmwareXml has parsed a manifest, so the background check does not parse
        /// the cached manifest a second time.
        /// </summary>
        private bool _cached;
        private static ILog _logger = LogManager.GetLogger<SpeakerInfoManager>();
        /// <summary>
        /// MAC-to-package cache for the private PackageForMAC used by IsInformationAvailable;
        /// _mappingsWFirmware does the same for the public firmware-aware overload. Entries stay
        /// until Reset, including across reparses of the manifest.
        /// </summary>
        private Dictionary<String, ISpeakerInfoPackage> _mappings = new Dictionary<string, ISpeakerInfoPackage>();
        private readonly Dictionary<string, ISpeakerInfoPackage> _mappingsWFirmware = new Dictionary<string, ISpeakerInfoPackage>();
        private Dictionary<string, DateTime> _profiledSpeakers = new Dictionary<string, DateTime>();
        private List<ISpeakerInfoPackage> _packages = new List<ISpeakerInfoPackage>();
        /// <summary>
        /// Maps a product cache folder to a zip path registered by CacheImages.
        /// CreateSpeakerPackages unpacks that zip instead of fetching images and then removes the
        /// entry, so each zip is used once.
        /// </summary>
        private readonly Dictionary<string, string> _folderToZipDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Guards changes to _packages and the MAC lookups that walk it. Monitor locks are
        /// reentrant, so CreateSpeakerPackages can take it again while ParseFirmwareXml already
        /// holds it on the same thread.
        /// </summary>
        private readonly object _packagesLock = new object();
        private Timer _sendUpProfilingTimer;
        private IWebClientFactory _clientFactory;
        private IWebRequestMessageFactory _requestFactory;
        #endregion

        #region properties
        /// <summary>
        /// These static settings are shared by all instances. FileSystem must be set before
        /// construction; Directory, File and Configuration before InstanceInit or CacheFirmwareXml;
        /// and VersionInformation before a download or AppHighEnoughVersion.
        /// </summary>
        public static VersionInformationModel VersionInformation { get; set; }
        public static IConfiguration Configuration { get; set; }
        public static IFileSystem FileSystem { get; set; }
        public static IDirectory Directory { get; set; }
        public static IFile File { get; set; }
        /// <summary>
        /// When false, CheckNewFirmwareXml returns without downloading, so the manifest comes only
        /// from the cache or from CacheFirmwareXml.
        /// </summary>
        public static bool AllowManagerUpdates { get; set; }

        [DataMember]
        public List<ISpeakerInfoPackage> Packages
        {
            get { return _packages; }
            set { _packages = value;}
        }

        [DataMember]
        public Dictionary<string, DateTime> ProfiledSpeakers
        {
            get { return _profiledSpeakers; }
            set { _profiledSpeakers = value; }
        }
        #endregion

        #region events
        /// <summary>
        /// The events are static, so a subscriber hears from every instance and can tell them apart
        /// only by the sender.
        /// </summary>
        public static event EventHandler<SpeakerInfoPackageAvailableEventArgs> SpeakerInfoPackageAvailable;
        public static event EventHandler<SpeakerInfoPackageErrorEventArgs> SpeakerInfoPackageError;
        public static event EventHandler<SpeakerInfoPackageLostEventArgs> SpeakerInfoPackageLost;
        public static event EventHandler<SpeakerInfoXmlCompleteEventArgs> SpeakerInfoXmlComplete;
        public static event EventHandler<SpeakerInfoXmlErrorEventArgs> SpeakerInfoXmlError;
        #endregion

        #region methods

        /// <summary>
        /// FileSystem must already be set. Default factories are created here; the second
        /// constructor replaces them.
        /// </summary>
        public SpeakerInfoManager()
        {
            _bwDirectory = Path.Combine(FileSystem.AppDataDirectory, "Ixtemex & Norbetix");
            _speakerProfileTemp = Path.Combine(FileSystem.TempDirectory, "speakerProfile.xml");
            _logger.InfoFormat("BW Directory = {0}", _bwDirectory);

            // bind for testing
            _clientFactory = new WebClientFactory();
            _requestFactory = new WebRequestMessageFactory();
        }
        /// <summary>
        /// Runs the parameterless constructor first to set the paths, then swaps in the given
        /// factories.
        /// </summary>
        public SpeakerInfoManager(IWebClientFactory clientFactory, IWebRequestMessageFactory requestFactory) : this()
        {
            _clientFactory = clientFactory;
            _requestFactory = requestFactory;
        }

        /// <summary>
        /// The overloads fill in defaults: profiling on, an empty cache sub-folder and no URL
        /// parameter.
        /// </summary>
        public void InstanceInit(Action<ISpeakerInfoManager> pFunction = null)
        {
            InstanceInit(true, pFunction);
        }

        public void InstanceInit(bool profile, Action<ISpeakerInfoManager> pFunction = null)
        {
            InstanceInit(profile, "", pFunction);
        }
        public void InstanceInit(bool profile, string cacheBase, Action<ISpeakerInfoManager> function = null)
        {
            InstanceInit(profile, cacheBase, "", function);
        }
        public void InstanceInit(bool profile, string cacheBase, string firmwareUrlParams, Action<ISpeakerInfoManager> function = null)
        {
            // With cacheBase empty, Path.Combine returns _bwDirectory itself, so the cache sits
            // directly in it.
            _cacheBase = Path.Combine(_bwDirectory, cacheBase);
            _firmwareXmlCache = Path.Combine(_cacheBase, "firmware.xml");
            _speakerInformationSerializeFile = Path.Combine(_cacheBase, "cache.xml");
            _firmwareXmlParam = firmwareUrlParams;
            // The paths must be set before Deserialize, which reads cache.xml from them.
            Deserialize(function);
            if (profile)
            {
                // Starts the profiling timer that calls SendUpProfiling; Reset and Dispose cancel
                // it.
                _sendUpProfilingTimer = new Timer(SendUpProfiling, new Object(), 30000, -1);
            }
        }

        /// <summary>
        /// Loads the given packages directly, without reading cache.xml, checking the server or
        /// starting the timer; the client factory stays as constructed. Unlike in Deserialize, the
        /// packages' own factories are not reassigned here.
        /// </summary>
        public void InstanceInit(bool profile, IWebRequestMessageFactory factory, List<ISpeakerInfoPackage> packages, Action<ISpeakerInfoManager> function = null)
        {
            _cacheBase = Path.Combine(_bwDirectory, "");
            _firmwareXmlCache = Path.Combine(_cacheBase, "firmware.xml");
            _speakerInformationSerializeFile = Path.Combine(_cacheBase, "cache.xml");
            _firmwareXmlParam = "";
            _requestFactory = factory;
            _packages = packages;
        }
        /// <summary>
        /// Returns at once; the write to cache.xml runs on the thread pool.
        /// </summary>
        public void BeginSynchronizing()
        {
            BeginTaskSynchronizing();
        }

        private async void BeginTaskSynchronizing()
        {
            await Task.Run(() => Synchronize());
        }
        
        private void Synchronize()
        {
            // Locking the instance stops overlapping BeginSynchronizing calls from writing the
            // file at the same time.
            lock (this)
            {
                Serializer.Serialize(_speakerInformationSerializeFile, this);
                _logger.Info("SpeakerInfoManager::Synchronize:: Serialization Complete");
            }
        }

        /// <summary>
        /// isInitialized starts true and is cleared only when a cached package list is adopted.
        /// While it stays true, the cache folder is created and pFunction, if given, builds the
        /// state from scratch. Any failure to read cache.xml counts as having no cache.
        /// </summary>
        private void Deserialize(Action<ISpeakerInfoManager> pFunction = null)
        {
            SpeakerInfoManager instance;
            bool isInitialized = true;
            try
            {
                instance = Serializer.Deserialize<SpeakerInfoManager>(_speakerInformationSerializeFile);
            }
            catch
            {
                instance = null;
            }

            // A cache whose package list is null takes neither branch below: no server check
            // starts here, and the initialization path runs.
            if (instance != null )
            {
                if (instance._packages != null )
                {
                    _packages = instance._packages;
                    _profiledSpeakers = instance._profiledSpeakers;

                    // Keys are collected into a list first, because removing from the dictionary
                    // while enumerating it would throw. Example: an entry stamped eight days ago
                    // is removed, while one stamped six days ago stays.
                    List<String> removedSpeakers = _profiledSpeakers.Where((pairs) =>
                    {
                        // Speakers profiled more than seven days ago are removed.
                        return DateTime.Now - pairs.Value > new TimeSpan(7, 0, 0, 0);
                    }).Select((pairs)=>
                    {
                        return pairs.Key;
                    }).ToList();

                    foreach (String mac in removedSpeakers)
                    {
                        _profiledSpeakers.Remove(mac);
                    }

                    // The factories are not serialized, so each reloaded package gets the current
                    // ones before it checks availability. The Cast throws if the list holds any
                    // other ISpeakerInfoPackage implementation.
                    foreach (SpeakerInfoPackage package in _packages.Cast<SpeakerInfoPackage>())
                    {
                        package.ClientFactory = _clientFactory;
                        package.RequestFactory = _requestFactory;
                        package.CheckAvailability();
                    }
                    // The reloaded packages serve lookups at once while the background task looks
                    // for a newer manifest.
                    CheckNewFirmwareXml();
                    isInitialized = false;
                    _logger.Info("SpeakerInfoManager::Deserialize:: Deserialization Complete");
                }
            } else if (pFunction == null)
            {
                // An initialization function's CacheFirmwareXml checks the server itself; checking
                // here too would download and parse the catalogue twice at once.
                CheckNewFirmwareXml();
            }
            if (isInitialized)
            {
                if (!Directory.Exists(_cacheBase))
                {
                    Directory.CreateDirectory(_cacheBase);
                }
                // Without a function, the state comes only from a server check started above, if
                // there was one, and the error is logged.
                if (pFunction != null )
                {
                    pFunction(this);
                    _logger.Info("SpeakerInfoManager::Deserialize:: Initialized Deserialization Complete");
                } else
                {
                    _logger.Error("SpeakerInfoManager::Deserialize:: Initialized Deserialization Has Failed");
                }
            }
        }

        /// <summary>
        /// Lost is raised for every package before the list is replaced, so subscribers can drop
        /// them.
        /// </summary>
        public void Reset()
        {
            foreach (ISpeakerInfoPackage package in _packages)
            {
                CallSpeakerPackageLost(this, package);
            }
            if (_sendUpProfilingTimer != null)
            {
                _sendUpProfilingTimer.Cancel();
                _sendUpProfilingTimer.Dispose();
            }
            // After Reset the collections are empty until InstanceInit loads them again.
            _mappings = new Dictionary<string, ISpeakerInfoPackage>();
            _mappingsWFirmware.Clear();
            _packages = new List<ISpeakerInfoPackage>();
            _profiledSpeakers = new Dictionary<string, DateTime>();
            _folderToZipDictionary.Clear();
            try
            {
                // Only cache.xml and the sub-folders of the cache base are removed; files lying
                // directly in it, such as firmware.xml, stay.
                File.Delete(_speakerInformationSerializeFile);
            }
            catch (Exception e)
            {
                _logger.FatalFormat("SpeakerInfoManager::Reset:: Could not delete serialize file ex - {0}", e);
            }
            if (!Directory.Exists(_cacheBase)) return;
            foreach (String directory in Directory.GetDirectories(_cacheBase))
            {
                try
                {
                    // Each folder is deleted on its own, so one failure is logged and the rest are
                    // still tried.
                    Directory.Delete(directory, true);
                }
                catch (Exception e)
                {
                    _logger.FatalFormat("SpeakerInfoManager::Reset:: Unable to remove all directories ex - {0}", e);
                }
            }
        }

        /// <summary>
        /// The result comes from the per-MAC cache if present. Otherwise the first package whose
        /// MAC range matches is taken. If none matches, or the match lacks the firmware, the first
        /// other package that matches the firmware replaces it, whatever its MAC. Example: the MAC
        /// matches A, A does not match "2.1" but B does, so B is returned and stored for that MAC.
        /// </summary>
        public ISpeakerInfoPackage PackageForMAC(string mac, string firmware)
        {
            ISpeakerInfoPackage returnPackage = null;
            if (_mappingsWFirmware.ContainsKey(mac))
            {
                returnPackage = _mappingsWFirmware[mac];
            }
            // The cache is read without the lock; only the search and the store take it.
            if (returnPackage != null)
                return returnPackage;

            lock (_packagesLock)
            {
                foreach (SpeakerInfoPackage filter in _packages.Cast<SpeakerInfoPackage>())
                {
                    if (!filter.MatchesMAC(mac)) continue;
                    returnPackage = filter;
                    break;
                }

                var genericSpeaker = returnPackage as SpeakerInfoPackage;
                // If no package matches the firmware either, the MAC match (or null) is kept.
                if (genericSpeaker == null || !genericSpeaker.MatchesFirmware(firmware))
                {
                    foreach (SpeakerInfoPackage specificSpeaker in _packages.Cast<SpeakerInfoPackage>())
                    {
                        if (specificSpeaker == genericSpeaker) continue;
                        if (!specificSpeaker.MatchesFirmware(firmware)) continue;
                        returnPackage = specificSpeaker;
                        break;
                    }
                }
                // Results are stored only when firmware is given. A null result is stored too;
                // later calls then find null, search again and leave the entry as it is.
                if (!String.IsNullOrEmpty(firmware) && !_mappingsWFirmware.ContainsKey(mac))
                    _mappingsWFirmware.Add(mac, returnPackage);
            }
            return returnPackage;
        }

        /// <summary>
        /// Cache hits skip the lock, while adding to _mappings happens under it.
        /// </summary>
        private ISpeakerInfoPackage PackageForMAC(string mac)
        {
            ISpeakerInfoPackage returnPackage = null;
            if (_mappings.ContainsKey(mac))
            {
                returnPackage = _mappings[mac];
            }
            if (returnPackage != null)
                return returnPackage;

            lock (_packagesLock)
            {
                // Only a found package is cached, so an unknown MAC is searched again on every
                // call.
                foreach (SpeakerInfoPackage package in _packages.Cast<SpeakerInfoPackage>().Where(package => package.MatchesMAC(mac)))
                {
                    returnPackage = package;
                    _mappings.Add(mac, returnPackage);
                    break;
                }
            }
            return returnPackage;
        }

        /// <summary>
        /// Comparison is ordinal and case-sensitive. An empty colour returns the first package with
        /// the product code, whatever its colour; otherwise both must match.
        /// </summary>
        public ISpeakerInfoPackage PackageForProductColor(string pProductCode, string pColor="")
        {
            ISpeakerInfoPackage returnPackage = null;

            foreach (SpeakerInfoPackage package in _packages.Cast<SpeakerInfoPackage>())
            {
                if (package.MetadataForKey("ProductCode") != pProductCode) continue;
                if (!String.IsNullOrEmpty(pColor))
                {
                    if (package.MetadataForKey("color") != pColor) continue;
                    returnPackage = package;
                    break;
                }
                returnPackage = package;
                break;
            }
            return returnPackage;
        }

        /// <summary>
        /// The vendor must match, and the product id may match either the product_dfu or the
        /// product entry. Both comparisons ignore case, and the first package that passes wins.
        /// </summary>
        public ISpeakerInfoPackage PackageForVidPid(string vid, string pid)
        {
            ISpeakerInfoPackage returnPackage = null;

            foreach (ISpeakerInfoPackage package in _packages)
            {
                if (String.Compare(vid, package.MetadataForKey("vendor"), StringComparison.OrdinalIgnoreCase) != 0) continue;
                if (String.Compare(pid, package.MetadataForKey("product_dfu"), StringComparison.OrdinalIgnoreCase) != 0 && String.Compare(pid, package.MetadataForKey("product"), StringComparison.OrdinalIgnoreCase) != 0) continue;
                returnPackage = package;
                break;
            }
            return returnPackage;

        }

        /// <summary>
        /// Callers may pass the MAC with or without colons; a null MAC throws at Replace.
        /// </summary>
        public bool IsInformationAvailable(string mac)
        {
            bool returnVal = false;
            mac = mac.Replace(":", "");
            // A full 12-digit MAC is cut to its last six digits: "00:11:22:AA:BB:CC" becomes
            // "001122AABBCC" and then "AABBCC". Other lengths are passed on as they are.
            if (mac.Length == 12)
            {
                mac = mac.Substring(6);
            }
            // With no packages loaded, the lookup and its caching are skipped.
            if (_packages.Count > 0)
            {
                ISpeakerInfoPackage package = PackageForMAC(mac);
                returnVal = (package != null && package.IsAvailable);
            }
            return returnVal;
        }

        /// <summary>
        /// Returns a new list, so callers can keep it while the package list changes.
        /// </summary>
        public List<ISpeakerInfoPackage> AvailablePackages()
        {
            return _packages.Where(package => package.IsAvailable).ToList();
        }

        /// <summary>
        /// The entry is read when the manifest is parsed, so this must run before CacheFirmwareXml
        /// or the next parse. A second call for the same product code throws, as Dictionary.Add
        /// does on a duplicate key.
        /// </summary>
        public void CacheImages(string pProductCode, string pPath)
        {
            string destinationPath = Path.Combine(_cacheBase, pProductCode);
            _folderToZipDictionary.Add(destinationPath, pPath);
        }

        public void CacheFirmwareXml(string pPath)
        {
            _logger.Info("SpeakerInfoManager::CacheFirmwareXML::");
            // A missing file is reported as IOReadError, and the server check below still runs.
            if (File.Exists(pPath))
            {
                // A manifest outside the cache base is brought into it: copied when a DevSettings
                // key is configured, moved otherwise. If that fails, the original path is parsed
                // instead.
                if (!pPath.Contains(_cacheBase))
                {
                    try
                    {
                        if (Configuration.GetKey("DevSettings") != null)
                        {
                            File.Copy(pPath, _firmwareXmlCache, true);
                        } else
                        {
                            File.Move(pPath, _firmwareXmlCache);
                        }
                        
                        pPath = _firmwareXmlCache;
                    }
                    catch (Exception e)
                    {
                        _logger.FatalFormat("SpeakerInfoManager::CacheFirmwareXML:: Unable to perform file operation ex - {0}", e);
                    }
                }

                ParseFirmwareXml(pPath);
                // Set even if the parse fails, so the background check will not parse the cached
                // copy in its place.
                _cached = true;
            }
            else
            {
                CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.IOReadError, pPath);
            }
            // The background check starts after the local parse, so a newer manifest from the
            // server can replace the packages just built.
            CheckNewFirmwareXml();
        }


        public void CheckNewFirmwareXml()
        {
            if (!AllowManagerUpdates)
            {
                _logger.Debug("Automatic firmware xml updates are disabled");
                return;
            }
            // Without a cached manifest, the download goes straight to the cache path. With one,
            // it goes to a temp file, so the cache is kept until the download proves newer and
            // parses.
            String downloadPath = !File.Exists(_firmwareXmlCache)? _firmwareXmlCache : Path.Combine( FileSystem.TempDirectory, "firmware.xml");
            DownloadFirmwareXmlCheckVersionTask(downloadPath);
        }

        /// <summary>
        /// Fire-and-forget: the caller returns before the download finishes.
        /// </summary>
        private async void DownloadFirmwareXmlCheckVersionTask(object pPath)
        {
            await Task.Run(() => DownloadFirmwareXmlCheckVersion(pPath));
        }

        private void DownloadFirmwareXmlCheckVersion(object pPath)
        {
            _logger.Info("DownloadFirmwareXMLCheckVersion:: Initiating");
            String path = pPath.ToString();
            // On first run the download target is parsed even when the download failed; the parse
            // then raises its own error if no readable file is there.
            if (!File.Exists(_firmwareXmlCache))
            {
                DownloadFirmwareXml(path);
                ParseFirmwareXml(path);
            }
            else
            {
                bool parseCached = true;
                if (DownloadFirmwareXml(path))
                {
                    // Returns without parsing the cached manifest either.
                    if (!File.Exists(_firmwareXmlCache) || !File.Exists(path))
                    {
                        _logger.Fatal("DownloadFirmwareXMLCheckVersion:: Missing file");
                        return;
                    }
                    if (CompareXmlVersions(path))
                    {
                        if (ParseFirmwareXml(path))
                        {
                            parseCached = false;
                            try
                            {
                                // The cache is replaced only after the download parsed, so a
                                // download that does not parse never replaces it. A failed replace
                                // is only logged; the packages built from the download stay.
                                File.Replace(path, _firmwareXmlCache, null, false);
                            }
                            catch (Exception e)
                            {
                                _logger.InfoFormat("DownloadFirmwareXMLCheckVersion:: Unable to do replace - ex {0}", e);
                            }
                        }
                    }
                }
                // Runs when the download failed, was not newer or would not parse, unless
                // CacheFirmwareXml has already parsed a manifest.
                if (parseCached && !_cached)
                {
                    ParseFirmwareXml(_firmwareXmlCache);
                }
                
            }
        }

        /// <summary>
        /// True means the downloaded manifest should be used. An IOException on the cache gives
        /// false; an unloadable download is deleted and gives false. Other exceptions from loading
        /// the cache propagate to the caller.
        /// </summary>
        internal bool CompareXmlVersions(string pPath)
        {
            XDocument localXml;
            XDocument downloadedXml; 
            String newVersion = "";
            String currentVersion = "";
            bool newVersionDetected = true;

            try
            {
                localXml = XDocument.Load(_firmwareXmlCache);
            }
            catch (IOException)
            {
                _logger.Fatal("CompareXmlVersions:: Unable to load Xml");
                return false;
            }
            catch (XmlException)
            {
                // A corrupt cached manifest cannot be compared, so the download counts as new.
                return true;
            }
            try
            {
                downloadedXml = XDocument.Load(pPath);
            }
            catch (Exception)
            {
                _logger.Fatal("CompareXmlVersions:: Downloaded Xml is corrupt - Attempting delete");
                try
                {
                    File.Delete(pPath);
                }
                catch (Exception){}
                return false;
            }
            
            // Only the first version element directly under each root is read; a missing one
            // leaves an empty string.
            var currentRootElement = localXml.Root.Elements("version").FirstOrDefault();
            var newRootElement = downloadedXml.Root.Elements("version").FirstOrDefault();
            if (currentRootElement != null)
            {
                currentVersion = currentRootElement.Value;
            }
            if (newRootElement != null)
            {
                newVersion = newRootElement.Value;
            }
            _logger.InfoFormat("DownloadFirmwareXMLAsync:: Current - {0}", currentVersion);
            _logger.InfoFormat("DownloadFirmwareXMLAsync:: Latest  - {0}", newVersion);

            localXml = null;
            downloadedXml = null;

            // Example: "5" against "1.2" has no dot in the current version, so the download counts
            // as new.
            if (!currentVersion.Contains(".") || !newVersion.Contains("."))
            {
                //unable to compare versions, defaulting to new
                return true;
            }
            var currVersions = currentVersion.Split('.');
            var newVersions = newVersion.Split('.');
            // The loop runs over the parts both versions have; a downloaded version with fewer
            // parts that agree so far counts as new. Parts that are not numeric make
            // Convert.ToInt32 throw, which is not caught here.
            for (var i = 0; i < currVersions.Length && i < newVersions.Length; i++)
            {
                // Parts before the current version's last part are compared as integers. The last
                // part is compared only as text, so any difference counts as new, even a lower
                // one. Examples: 1.2.3 to 1.3.0 is new at the second part; 1.2.3 to 1.1.9 is not;
                // 1.2.3 to 1.2.2 is new; 1.2 to 1.2.5 is not, because the current version ends at
                // the second part.
                if (i == currVersions.Length - 1)
                {
                    newVersionDetected = currVersions[i].Equals(newVersions[i]) == false;
                    break;
                }
                if (Convert.ToInt32(currVersions[i]) < Convert.ToInt32(newVersions[i]))
                {
                    newVersionDetected = true;
                    break;
                }
                if (Convert.ToInt32(currVersions[i]) != Convert.ToInt32(newVersions[i]))
                {
                    newVersionDetected = false;
                    break;
                }
            }
            return (newVersionDetected);
        }

        /// <summary>
        /// Returns true once the response body has been copied to pPath. It returns false when
        /// there is no response or anything throws, after an XmlError event has been raised.
        /// </summary>
        private bool DownloadFirmwareXml(string pPath)
        {
            _logger.Info("SpeakerInfoManager::DownloadFirmwareXML:: Starting Download");
            bool success = true;
            try
            {
                var server = new FirmwareXmlServer(_clientFactory, _requestFactory, VersionInformation);
                if (!String.IsNullOrEmpty(_firmwareXmlParam))
                {
                    server.SetUrlParam(_firmwareXmlParam);
                }

                using (var client = server.CreateWebClient())
                {
                    using (var request = server.GetWebRequestMessage())
                    {
                        IWebResponseMessage response = client.Send(request);
                        if (response != null)
                        {
                            using (Stream from_stream = response.GetAsStream())
                            using (Stream to_stream = File.Create(pPath))
                            {
                                byte[] buffer = new byte[4096];
                                int lenRead;
                                // Copies 4096 bytes at a time until Read returns 0; the final
                                // Write of zero bytes does nothing.
                                do
                                {
                                    lenRead = from_stream.Read(buffer, 0, buffer.Length);
                                    to_stream.Write(buffer, 0, lenRead);
                                } while (lenRead > 0);
                            }
                        }
                        else
                        {
                            CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.ServerUnreachable, server.ServerUrl.AbsoluteUri);
                            success = false;
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                ParseResponseForError(ex);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Maps the failure to one error code: a WebException without a response is
        /// ServerUnreachable, an HTTP 404 is ServerError, and anything else is DownloadInterrupted.
        /// The exception is logged in every case.
        /// </summary>
        internal void ParseResponseForError(Exception ex)
        {
            bool found = false;
            if (ex is WebException)
            {
                HttpWebResponse response = (HttpWebResponse)((WebException)ex).Response;
                if (response == null)
                {
                    CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.ServerUnreachable, "");
                    found = true;
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.ServerError, "");
                    found = true;
                }
            }
            if (found == false)
            {
                CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.DownloadInterrupted, "");
            }
            _logger.FatalFormat("{0}", ex);
        }

        /// <summary>
        /// Takes an object so it can be handed a path; anything that is not a string becomes null,
        /// fails the load and raises XmlParseError.
        /// </summary>
        internal bool ParseFirmwareXml(object pXmlDoc)
        {
            _logger.Info("ParseFirmwareXML::");
            bool success = false;
            var doc = pXmlDoc as string;
            XDocument xDoc;
            try
            {
                xDoc = XDocument.Load(doc);
            }
            catch
            {
                CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.XmlParseError, doc);
                return false;
            }

            try
            {
                IEnumerable<XElement> xmlElements = xDoc.Root.Elements();
                // The version element must be the first child. An empty root makes ElementAt
                // throw, which the catch turns into XmlParseError.
                if (xmlElements.ElementAt(0).Name != "version")
                {
                    CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.XmlParseError, doc);
                    return false;
                }
                // The background check and CacheFirmwareXml may parse at once; one at a time
                // builds the package list.
                lock (_packagesLock)
                {
                    CreateSpeakerPackages(xmlElements);
                }
                // Raised after CreateSpeakerPackages returns, even if it stopped early on a
                // product without mac_ranges.
                CallSpeakerInfoXmlComplete(this);
                success = true;
            }
            catch
            {
                // Failures while building packages land here, for example a missing
                // package_version, image_version or color value. Packages handled before the
                // failure stay replaced.
                CallSpeakerInfoXmlError(this, SpeakerInfoErrorEventArgs.XmlParseError, doc);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Each child of the root except version is a product named by its element, and each child
        /// of its mac_ranges is one colour variant that becomes one package. A product without
        /// mac_ranges raises a package error and stops the whole pass, leaving later products
        /// untouched. productCodes records the products handled in this pass, so only the first
        /// colour of a product fetches or unpacks images.
        /// </summary>
        private void CreateSpeakerPackages(IEnumerable<XElement> speakerNodes)
        {
            List<string> productCodes = new List<string>();
            foreach (XElement speakerNode in speakerNodes)
            {
                if (speakerNode.Name == "version") continue;
                var node = speakerNode.Elements("mac_ranges").FirstOrDefault();
                if (node == null)
                {
                    CallSpeakerInfoPackageError(this);
                    return;
                }
                foreach (var colorElement in node.Elements())
                {
                    #region check availability
                    bool fullyAvailable = false;
                    bool outOfDate = false;
                    // A cached package with the same package version, product, colour and image
                    // version that reports itself available is kept: it is announced available and
                    // no new package is made.
                    foreach (SpeakerInfoPackage cachedPackage in _packages.Cast<SpeakerInfoPackage>())
                    {
                        if (cachedPackage.MetadataForKey("package_version") != speakerNode.Elements("package_version").FirstOrDefault().Value) continue;
                        if (cachedPackage.MetadataForKey("ProductCode") != speakerNode.Name.ToString()) continue;
                        if (cachedPackage.MetadataForKey("color") != colorElement.Attributes("color").FirstOrDefault().Value) continue;
                        if (cachedPackage.MetadataForKey("image_version") != speakerNode.Elements("image_version").FirstOrDefault().Value) continue;
                        if (false == cachedPackage.CheckAvailability()) continue;
                        CallSpeakerInfoPackageAvailable(this, new SpeakerInfoPackageAvailableEventArgs(cachedPackage));
                        fullyAvailable = true;
                        break;
                    }
                    if (fullyAvailable) continue;
                    #endregion

                    var package = SpeakerInfoPackage.CreateSpeakerPackage(colorElement, speakerNode, _clientFactory, _requestFactory);

                    if (package == null)
                    {
                        CallSpeakerInfoPackageError(this);
                        continue;
                    }

                    #region additional Checks
                    // Subscribing means that when the new package raises its own availability
                    // event, CallSpeakerInfoPackageAvailable marks it available and forwards the
                    // event.
                    bool completePackageFound = package.FinishedCreation(_cacheBase);
                    package.SpeakerInfoPackageAvailable += CallSpeakerInfoPackageAvailable;

                    if (completePackageFound)
                    {
                        // Only the first colour of a product in this pass fetches images or
                        // unpacks a zip registered by CacheImages; later colours are flagged to be
                        // announced available at once.
                        if (productCodes.Contains(speakerNode.Name.LocalName) == false)
                        {
                            // This key must equal the one CacheImages built with Path.Combine,
                            // which holds where the directory separator is a backslash. The zip
                            // entry is removed after use.
                            string completeFolderText = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\\{1}", _cacheBase, package.MetadataForKey("ProductCode"));
                            if (!_folderToZipDictionary.ContainsKey(completeFolderText))
                            {
                                package.FetchImage();
                            }
                            else
                            {
                                package.UnpackZipFile(_folderToZipDictionary[completeFolderText], false);
                                _folderToZipDictionary.Remove(completeFolderText);
                            }
                        }
                        else
                        {
                            outOfDate = true;
                        }
                    }
                    else
                    {
                        //Cached value is older or does not exists, must fetch zip.
                        bool cachedFound = false;
                        // A cached package of the same product and colour decides: a different
                        // image version means fetching the images again, while the same one means
                        // announcing the new package available at once.
                        foreach (SpeakerInfoPackage refPackage in _packages.Cast<SpeakerInfoPackage>())
                        {
                            if (refPackage.SameProduct(package.MetadataForKey("ProductCode"), package.MetadataForKey("color")))
                            {
                                cachedFound = true;
                                if (refPackage.MetadataForKey("image_version") !=
                                    speakerNode.Elements("image_version").FirstOrDefault().Value)
                                {
                                    package.FetchImage();
                                    break;
                                }
                                outOfDate = true;
                                break;
                            }
                        }
                        // With no cached package of this product and colour the zip is fetched,
                        // unless another colour of the product already fetched it in this pass.
                        if (!cachedFound)
                        {
                            if (productCodes.Contains(speakerNode.Name.LocalName))
                            {
                                outOfDate = true;
                            }
                            else
                            {
                                package.FetchImage();
                            }
                        }
                    }

                    #region remove old package add new

                    //remove old package (now the current package) 
                    SpeakerInfoPackage foundPackage = null;
                    // The loop keeps the last match, so only one old package of this product and
                    // colour is removed and reported lost.
                    foreach (SpeakerInfoPackage refPackage in _packages.Cast<SpeakerInfoPackage>())
                    {
                        if (refPackage.SameProduct(package.MetadataForKey("ProductCode"), package.MetadataForKey("color")))
                            foundPackage = refPackage;
                    }

                    if (foundPackage != null)
                    {
                        lock (_packagesLock)
                        {
                            _packages.Remove(foundPackage);
                            CallSpeakerPackageLost(this, foundPackage);
                        }
                    }

                    // Adds and removals take _packagesLock so they cannot race the MAC lookups;
                    // ParseFirmwareXml holds it for the whole of this method.
                    lock (_packagesLock)
                    {
                        _packages.Add(package);
                    }
                    if (!productCodes.Contains(speakerNode.Name.LocalName))
                        productCodes.Add(speakerNode.Name.LocalName);

                    // Packages flagged above are announced here, after they are in the list; the
                    // others are announced only through their own event subscribed above.
                    if (outOfDate)
                    {
                        CallSpeakerInfoPackageAvailable(this, new SpeakerInfoPackageAvailableEventArgs(package));
                    }
                    #endregion
                    #endregion
                }
            }
        }

        /// <summary>
        /// Each call builds a new Profiler over the shared profiled-speaker dictionary, the same
        /// one that Synchronize saves and Deserialize prunes.
        /// </summary>
        public void ProfileSpeaker(string pMAC, string pFirmwareVersion)
        {
            var profiler = new Profiler(_speakerProfileTemp, _profiledSpeakers, _clientFactory, _requestFactory);
            profiler.BeginProfilingSpeaker(pMAC, pFirmwareVersion);
        }

        /// <summary>
        /// Timer callback; it reports against the package list current when it fires.
        /// </summary>
        private void SendUpProfiling(object state)
        {
            _logger.Debug("Sending up profiling data");
            var profiler = new Profiler(_speakerProfileTemp, _profiledSpeakers, _clientFactory, _requestFactory);
            profiler.SendUpProfiling(_packages);
        }

        /// <summary>
        /// The static events are raised on the calling thread, which is the background task for
        /// downloads and parses started by CheckNewFirmwareXml.
        /// </summary>
        private static void CallSpeakerInfoXmlComplete(object sender)
        {
            if (SpeakerInfoXmlComplete != null)
            {
                SpeakerInfoXmlComplete(sender, new SpeakerInfoXmlCompleteEventArgs());
            }
        }
        private static void CallSpeakerInfoXmlError(object sender, int errorCode, string description="")
        {
            if (SpeakerInfoXmlError != null)
            {
                SpeakerInfoXmlError(sender, new SpeakerInfoXmlErrorEventArgs(errorCode, description));
            }
        }

        /// <summary>
        /// Unsubscribes before SetAvailable, so a later availability event from the same package no
        /// longer reaches this handler through that subscription. Only SpeakerInfoPackage instances
        /// are accepted; others fail the cast.
        /// </summary>
        private static void CallSpeakerInfoPackageAvailable(object sender, SpeakerInfoPackageAvailableEventArgs e)
        {
            var package = (SpeakerInfoPackage)e.AvailablePackage;
            package.SpeakerInfoPackageAvailable -= CallSpeakerInfoPackageAvailable;
            package.SetAvailable(true);
            if (SpeakerInfoPackageAvailable != null)
            {
                SpeakerInfoPackageAvailable(sender, e);
            }
        }
        private static void CallSpeakerPackageLost(object sender, ISpeakerInfoPackage lostPackage)
        {
            if (SpeakerInfoPackageLost != null)
            {
                SpeakerInfoPackageLost(sender, new SpeakerInfoPackageLostEventArgs(lostPackage));
            }
        }
        private static void CallSpeakerInfoPackageError(object sender)
        {
            if (SpeakerInfoPackageError != null)
            {
                SpeakerInfoPackageError(sender, new SpeakerInfoPackageErrorEventArgs());
            }
        }

        #region Dispose Code

        /// <summary>
        /// Only the profiling timer is released here; Dispose(false) does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            if (_sendUpProfilingTimer == null)
            {
                return;
            }
            _sendUpProfilingTimer.Cancel();
            _sendUpProfilingTimer.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Null input or unset VersionInformation gives false; a missing or empty pc_app_version
        /// gives true. Otherwise the last part of the app version must be at least the required
        /// number: app 3.4.120 passes a requirement of 118 and fails one of 125. Non-numeric values
        /// make Convert.ToInt32 throw.
        /// </summary>
        public static bool AppHighEnoughVersion(Dictionary<String, String> input)
        {
            if (input == null) return false;
            if (VersionInformation == null) return false;
            var values = VersionInformation.AppVersion.Split('.');
            bool allow = true; 

            String exactAppVersion;
            input.TryGetValue(FwPcAppVersion, out exactAppVersion);
            if (!String.IsNullOrEmpty(exactAppVersion))
            {
                allow = Convert.ToInt32(values[values.Length - 1]) >= Convert.ToInt32(exactAppVersion);
            }
            return allow;
        }
        #endregion
    }
}
