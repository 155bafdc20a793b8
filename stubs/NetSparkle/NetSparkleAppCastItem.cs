// Part of the NetSparkle replacement (see Sparkle.cs): one release of an appcast.
using System;
using System.Xml.Linq;

namespace NetSparkle
{
    /// <summary>
    /// A release offered by the appcast: its version and installer download URL.
    /// </summary>
    public class NetSparkleAppCastItem
    {
        public Version Version { get; private set; }

        public string DownloadLink { get; private set; }

        /// <summary>
        /// Reads an appcast &lt;item&gt;; null when it has no enclosure URL or no readable sparkle:version.
        /// </summary>
        internal static NetSparkleAppCastItem FromItem(XElement item)
        {
            var enclosure = item.Element("enclosure");
            var url = (string)enclosure?.Attribute("url");
            Version version;

            if (string.IsNullOrEmpty(url) || !Version.TryParse((string)enclosure.Attribute(Sparkle.VersionAttribute), out version))
            {
                return null;
            }

            return new NetSparkleAppCastItem
            {
                Version = Sparkle.Normalise(version),
                DownloadLink = url
            };
        }
    }
}
