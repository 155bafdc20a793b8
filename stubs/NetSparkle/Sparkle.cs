// Replacement for NetSparkle (the app-update library; no registry serves the version used): the members the
// program's NetSparkleHandler calls. It fetches a Sparkle appcast (RSS 2.0, one <item> per release with an
// <enclosure url="..." sparkle:version="..."/>) through the request the caller builds, compares the newest
// release with the running version and downloads that release's installer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace NetSparkle
{
    /// <summary>
    /// Checks an appcast for a release newer than the running one and downloads it.
    /// </summary>
    public class Sparkle
    {
        private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        private readonly Func<HttpWebRequest> _appcastRequest;
        private readonly Version _runningVersion;

        /// <param name="appcastRequest">Builds a fresh request for the appcast on every check.</param>
        /// <param name="runningVersion">The version of the program that is running.</param>
        public Sparkle(Func<HttpWebRequest> appcastRequest, Version runningVersion)
        {
            _appcastRequest = appcastRequest;
            _runningVersion = runningVersion;
        }

        /// <summary>
        /// Fetches the appcast and returns its newest release when that is newer than the running version, else
        /// null. Network and HTTP failures come out as <see cref="WebException"/>.
        /// </summary>
        public NetSparkleAppCastItem GetUpdate()
        {
            XDocument appcast;

            using (var response = _appcastRequest().GetResponse())
            using (var stream = response.GetResponseStream())
            {
                appcast = XDocument.Load(stream);
            }

            var newest = appcast.Descendants("item")
                .Select(NetSparkleAppCastItem.FromItem)
                .Where(item => item != null)
                .OrderByDescending(item => item.Version)
                .FirstOrDefault();

            return newest != null && newest.Version > Normalise(_runningVersion) ? newest : null;
        }

        /// <summary>
        /// Downloads the release's installer into the folder, under the file name of its URL, and returns its path.
        /// </summary>
        public string DownloadUpdate(NetSparkleAppCastItem item, string folder)
        {
            var path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(new Uri(item.DownloadLink).AbsolutePath)));

            using (var client = new WebClient())
            {
                client.DownloadFile(item.DownloadLink, path);
            }

            return path;
        }

        /// <summary>
        /// Missing version parts count as 0, so "3.2" and "3.2.0.0" are the same version.
        /// </summary>
        internal static Version Normalise(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        internal static XName VersionAttribute
        {
            get { return SparkleNamespace + "version"; }
        }
    }
}
