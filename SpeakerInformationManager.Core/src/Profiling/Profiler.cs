/*
 * Records speakers for anonymous profiling in an XML file and later uploads them in a query
 * string. BeginProfilingSpeaker limits each MAC to once per seven days through the shared
 * dictionary, appends a Speaker entry (last six MAC characters, firmware version, Sent=False)
 * through AddToXml, and raises ProfileComplete. SendUpProfiling loads the same file, lets
 * CreateProfilingUrl mark matched entries Sent in memory while it builds the URL, and sends a GET.
 * On success it rewrites the file, deletes the file once every entry is sent, and raises
 * ProfileSentUp. All file access goes through the static File property, which must be assigned
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Logger.Core;
using SpeakerInformationManager.Core.Concretes;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Profiling
{
    /// <summary>
    /// Uses the ISpeakerInfoPackage list to create and send up anonymous profiling
    /// </summary>
    internal class Profiler
    {
        private const string Mac = "MAC";
        private const string FirmwareVersion = "FirmwareVersion";
        private const string Sent = "Sent";
        /// <summary>
        /// Path used for every read, create and delete; recording and uploading share the same
        /// file.
        /// </summary>
        private readonly string _profilingXml;
        /// <summary>
        /// Passed in by the caller and changed in place: it is read for the seven-day check and
        /// written after each attempt that passes that check.
        /// </summary>
        private readonly IDictionary<string, DateTime> _profiledSpeakers;
        private static readonly ILog Logger = LogManager.GetLogger<Profiler>();
        private readonly IWebClientFactory _clientFactory;
        private readonly IWebRequestMessageFactory _requestFactory;
        /// <summary>
        /// Static, so every Profiler instance shares it; a null value makes the first file access
        /// throw.
        /// </summary>
        public static IFile File { get; set; }
        

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="profilingXml">Location of profiling XML</param>
        /// <param name="profiledSpeakers">List of already profiled speakers</param>
        /// <param name="clientFactory">IWebClientFactory</param>
        /// <param name="requestFactory">IWebRequestMessageFactory</param>
        internal Profiler(string profilingXml, IDictionary<string, DateTime> profiledSpeakers, IWebClientFactory clientFactory, IWebRequestMessageFactory requestFactory)
        {
            _profilingXml = profilingXml;
            _profiledSpeakers = profiledSpeakers;
            _clientFactory = clientFactory;
            _requestFactory = requestFactory;
        }

        /// <summary>
        /// Event signaling success/failure profiling time
        /// </summary>
        internal event EventHandler<SpeakerProfilingEventArgs> ProfileComplete;

        /// <summary>
        /// Event signaling success/failureprofiling upload
        /// </summary>
        internal event EventHandler<SpeakerProfilingEventArgs> ProfileSentUp;

        /// <summary>
        /// Create an XML file to hold the list of speakers to profile
        /// </summary>
        internal void BeginProfilingSpeaker(string mac, string firmwareVersion)
        {
            // Blank firmware, a null map or a MAC shorter than six characters reports false
            // without touching the file; AddToXml stores six characters of the MAC.
            if (_profiledSpeakers == null || string.IsNullOrWhiteSpace(firmwareVersion) || string.IsNullOrWhiteSpace(mac) ||
                mac.Length < 6)
            {
                InvokeProfileComplete(false);
                return;
            }

            bool isBeyondTheDate = true;
            if (_profiledSpeakers.ContainsKey(mac))
            {
                // A MAC seen before is profiled again only after more than seven days. Profiled 3
                // days ago gives 3 > 7 = false, so nothing is written and the event reports false;
                // 8 days ago goes ahead. An unseen MAC always goes ahead.
                isBeyondTheDate = DateTime.Now.Subtract(_profiledSpeakers[mac]).TotalDays > 7;
            }

            bool wasSavedToXml = false;
            if (isBeyondTheDate)
            {
                Logger.InfoFormat("BeginProfilingSpeaker:: Profiling speaker - {0}", mac);
                //save to xml
                try
                {
                    wasSavedToXml = AddToXml(mac, firmwareVersion);
                    // The timestamp is refreshed even when AddToXml returned false for a
                    // duplicate, which restarts the seven-day window. It is not refreshed when
                    // AddToXml throws.
                    if (_profiledSpeakers.ContainsKey(mac))
                    {
                        _profiledSpeakers[mac] = DateTime.Now;
                    }
                    else
                    {
                        _profiledSpeakers.Add(mac, DateTime.Now);
                    }
                }
                catch (Exception e)
                {
                    Logger.FatalFormat("BeginProfilingSpeaker:: Error profiling speaker {0}", e);
                    wasSavedToXml = false;

                    //delete the XML
                    try
                    {
                        // After any read or write failure the file is deleted, so the next
                        // AddToXml starts over through CreateXmlFile. A failed delete is only
                        // logged.
                        File.Delete(_profilingXml);
                    }
                    catch (Exception)
                    {
                        Logger.Fatal("BeginProfilingSpeaker:: Could not remove bad SpeakerProfile.xml");
                    }
                }
            }

            InvokeProfileComplete(wasSavedToXml);
        }

        private bool AddToXml(string mac, string firmwareVersion)
        {
            // A missing file is first created with an empty Profiles root, so the load below has a
            // document to read.
            if (!File.Exists(_profilingXml))
            {
                CreateXmlFile();
            }

            XDocument xmlDoc = XDocument.Load(_profilingXml);
            XElement profilesXml =
                xmlDoc.Elements("Profiles").FirstOrDefault();
            var speakerElement = new XElement("Speaker");
            var macElement = new XElement(Mac);
            var firmwareVersionElement = new XElement(FirmwareVersion);
            var sentElement = new XElement(Sent);
            // Colons are removed and the first six characters dropped, so "00:11:22:AA:BB:CC"
            // becomes "001122AABBCC" and then "AABBCC". A MAC of exactly six characters is kept as
            // it is.
            var last6 = mac.Length > 6 ? mac.Replace(":", "").Substring(6) : mac;
            macElement.SetValue(last6);
            firmwareVersionElement.SetValue(firmwareVersion);
            // Every new entry starts as "False"; only CreateProfilingUrl turns it to "True".
            sentElement.SetValue(false.ToString());
            
            // If an entry with the same six characters and firmware version is already on file,
            // the method returns false without writing, so repeated calls do not grow the file. A
            // Speaker missing a child element leaves the values not yet read as empty strings.
            foreach (XElement speaker in profilesXml.Elements("Speaker"))
            {
                string xmlMac = "";
                string fw = "";
                try
                {
                    xmlMac = speaker.Elements(Mac).FirstOrDefault().Value;
                    fw = speaker.Elements(FirmwareVersion).FirstOrDefault().Value;
                }
                catch { }
                if (last6 == xmlMac && firmwareVersion == fw)
                {
                    return false;
                }
            }

            speakerElement.Add(macElement);
            speakerElement.Add(firmwareVersionElement);
            speakerElement.Add(sentElement);
            profilesXml.Add(speakerElement);

            // The entry is already in the in-memory document. The whole document is saved only
            // when both values are non-blank; otherwise nothing changes on disk.
            if (!string.IsNullOrWhiteSpace(macElement.Value) && !string.IsNullOrWhiteSpace(firmwareVersionElement.Value))
            {
                using (Stream xmlStream = File.Create(_profilingXml))
                {
                    xmlDoc.Save(xmlStream);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Recreates the profiling xml file
        /// </summary>
        internal void CreateXmlFile()
        {
            // Writes a document that holds only an empty Profiles root, the shape that AddToXml
            // and CreateProfilingUrl both read.
            using (Stream xmlStream = File.Create(_profilingXml))
            {
                var doc = new XDocument();
                doc.Add(new XElement("Profiles"));
                doc.Save(xmlStream);
            }
        }

        /// <summary>
        /// Send up profiling data
        /// </summary>
        internal void SendUpProfiling(IEnumerable<ISpeakerInfoPackage> packages)
        {
            // If Profiling or SpeakerProfiling.xml don't exist do not send
            if (!File.Exists(_profilingXml))
            {
                // Without a file nothing has been recorded, so no request is made.
                InvokeProfileSentUp(false);
                return;
            }
            
            XDocument xmlDoc = null;
            var wasSuccessful = false;
            try
            {
                xmlDoc = XDocument.Load(_profilingXml);
            }
            catch
            {
                // An unreadable file is deleted and nothing is sent.
                File.Delete(_profilingXml);
                InvokeProfileSentUp(false);
                return;
            }

            try
            {
                // Client, request and response are each disposed when their using block ends. The
                // GET carries all its data in the query string from CreateProfilingUrl, which also
                // sets Sent flags in xmlDoc as a side effect.
                using (IWebClient client = _clientFactory.Create())
                {
                    using (var webRequestMessage = _requestFactory.Create(CreateProfilingUrl(xmlDoc, packages), "GET"))
                    {
                        using (IWebResponseMessage response = client.Send(webRequestMessage))
                        {
                            // Success is set once a response is returned and its stream opens; the
                            // body is not read.
                            using (response.GetAsStream())
                            {
                                wasSuccessful = true;
                            }
                        }
                    }
                }
            }
            catch (WebException profileException)
            {
                // Only WebException is caught here, and WebClient.Send turns a missing response
                // into one. Other exceptions still run the finally block, so ProfileSentUp(false)
                // is raised before they propagate.
                Logger.FatalFormat("SendUpProfiling:: Exception occured in profiling ex - {0}", profileException);
            }
            finally
            {
                // After a failed send the file is not rewritten. The Sent flags set in memory are
                // then discarded, and those entries go out again on the next call.
                if (wasSuccessful)
                {
                    try
                    {
                        // The Sent flags set by CreateProfilingUrl are written first; the file is
                        // deleted only when no profile is left unsent.
                        using (Stream xmlStream = File.Create(_profilingXml))
                        {
                            xmlDoc.Save(xmlStream);
                        }
                        // Three entries with two matched and marked True and one still False: the
                        // file is kept, and only the third is sent on a later call. A write or
                        // delete failure is logged, and the result still counts as success.
                        if (xmlDoc.Descendants(Sent).All(sent => Convert.ToBoolean(sent.Value)))
                        {
                            File.Delete(_profilingXml);
                            Logger.Info("SendUpProfiling:: Speaker Profiling success file deleted");
                        }
                    }
                    catch
                    {
                        Logger.Fatal("SendUpProfiling:: Speaker Profiling success could not delete file");
                    }
                }
                InvokeProfileSentUp(wasSuccessful);
            }
        }

        internal Uri CreateProfilingUrl(XDocument xmlDoc, IEnumerable<ISpeakerInfoPackage> packages)
        {
            var speakerProfiles = new Dictionary<string, List<SpeakerProfileModel>>();

            // Every package must be a SpeakerInfoPackage, because Cast throws otherwise. An array
            // is reused as it is, so the sequence is enumerated only once.
            SpeakerInfoPackage[] packageList = packages as SpeakerInfoPackage[] ?? packages.Cast<SpeakerInfoPackage>().ToArray();

            // Seeds one empty list per distinct ProductCode, so the code of any matched package is
            // already a key. Where is evaluated lazily and sees keys added earlier in the loop,
            // which skips repeated codes.
            foreach (SpeakerInfoPackage package in packageList.Where(package => !speakerProfiles.ContainsKey(package.MetadataForKey("ProductCode"))))
            {
                speakerProfiles.Add(package.MetadataForKey("ProductCode"), new List<SpeakerProfileModel>());
            }

            foreach (XElement profile in xmlDoc.Elements("Profiles").FirstOrDefault().Elements())
            {
                // Only unsent entries are considered. The text was written by bool.ToString, so it
                // parses back as "True" or "False".
                if (!Convert.ToBoolean(profile.Elements(Sent).FirstOrDefault().Value))
                {
                    var curProfile = new SpeakerProfileModel
                                         {
                                             macAddress = profile.Elements(Mac).FirstOrDefault().Value,
                                             firmwareVersion = profile.Elements(FirmwareVersion).FirstOrDefault().Value
                                         };

                    // The stored six-character value is what MatchesMAC receives. An entry that
                    // matches no package stays False and is tried again with a later package list.
                    SpeakerInfoPackage package = GetPackageFromMac(curProfile.macAddress, packageList);
                    if (package != null)
                    {
                        string knowProduct = package.MetadataForKey("ProductCode");
                        speakerProfiles[knowProduct].Add(curProfile);
                        // Marks the entry sent only in xmlDoc; SendUpProfiling saves that after a
                        // successful send.
                        profile.Elements(Sent).First().SetValue(true.ToString());
                    }
                }
            }

            // The base address comes from FirmwareXmlServer's default request, so configuration
            // overrides applied in DdsBase also redirect profiling.
            var serverUrl = new FirmwareXmlServer(_clientFactory, _requestFactory).GetWebRequestMessage().RequestUri.AbsoluteUri + "?";

            //Build the data parameters for profiling
            foreach (KeyValuePair<string, List<SpeakerProfileModel>> entry in speakerProfiles.Where(entry => entry.Value.Count > 0))
            {
                // Product codes with no matched entries are skipped. For code "P1" with one entry,
                // the loop adds P1=[{"macAddress":"AABBCC","firmwareVersion":"1.2"}]& and each
                // object is followed by a comma.
                serverUrl += string.Format(CultureInfo.InvariantCulture, "{0}=[", entry.Key);
                foreach (SpeakerProfileModel profile in entry.Value)
                {
                    serverUrl += string.Format(CultureInfo.InvariantCulture, "{{\"macAddress\":\"{0}\",\"firmwareVersion\":\"{1}\"}},", profile.macAddress, profile.firmwareVersion);
                }

                // Removes the comma after the last object. The URL starts with its scheme, so
                // nothing is lost at the front.
                serverUrl = serverUrl.Trim(',');
                serverUrl += string.Format("]&");
            }

            // Only trailing '&' characters are removed. With no matched entries, the result is the
            // base address ending in '?'.
            return new Uri(serverUrl.TrimEnd('&'));
        }

        private SpeakerInfoPackage GetPackageFromMac(string mac, IEnumerable<SpeakerInfoPackage> packages)
        {
            if (!string.IsNullOrEmpty(mac))
            {
                // A null or empty MAC never matches; otherwise the first package whose MatchesMAC
                // returns true is used.
                return packages.FirstOrDefault(package => package.MatchesMAC(mac));
            }
            return null;
        }

        private void InvokeProfileComplete(bool success)
        {
            // Handlers run on the calling thread before this returns; with no subscribers the
            // result is dropped.
            if (ProfileComplete != null)
            {
                ProfileComplete(this, new SpeakerProfilingEventArgs(success));
            }
        }

        private void InvokeProfileSentUp(bool success)
        {
            if (ProfileSentUp != null)
            {
                ProfileSentUp(this, new SpeakerProfilingEventArgs(success));
            }
        }
    }
}
