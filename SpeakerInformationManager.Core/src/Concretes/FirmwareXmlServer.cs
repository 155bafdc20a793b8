/*
 * Supplies the firmware XML endpoint to DdsBase. Both request methods pass ServerUrl, or the
 * caller's URL, with the DDSFwXmlOverride key, so a configured override for that key replaces
 * either one.
 */
using System;
using SpeakerInformationManager.Core.Interfaces;
using SpeakerInformationManager.Core.Models;

namespace SpeakerInformationManager.Core.Concretes
{
    /// <summary>
    /// See DDSBase abstract
    /// </summary>
    class FirmwareXmlServer : DdsBase
    {
        internal Uri ServerUrl = new Uri("http://dds.speakerupdates.example/sparkle/getFirmwareXML.php");
        private const string OverrideKey = "DDSFwXmlOverride";

        public FirmwareXmlServer(IWebClientFactory clientFactory, IWebRequestMessageFactory requestFactory, VersionInformationModel versionInformation = null) : base(clientFactory, requestFactory, versionInformation) { }

        /// <summary>
        /// Builds a new URL string for the FWXMLServer using the old serverurl and the new serverurl.
        /// </summary>
        /// <param name="newServerUrl"></param>
        public void SetUrlParam(string newServerUrl)
        {
            if (string.IsNullOrEmpty(newServerUrl))
            {
                return;
            }
            string currentUrl = ServerUrl.AbsoluteUri;
            // Changes build up on this instance. The first call adds '?' and later calls add '&',
            // so 'a=1' then 'b=2' gives getFirmwareXML.php?a=1&b=2. Blank input leaves the URL
            // unchanged.
            ServerUrl = new Uri(string.Format("{0}{1}{2}", currentUrl, string.IsNullOrEmpty(ServerUrl.Query) ? "?" : "&", newServerUrl));
        }

        public override IWebRequestMessage GetWebRequestMessage()
        {
            return CreateWebRequestMessage(ServerUrl, OverrideKey);
        }

        public override IWebRequestMessage GetWebRequestMessage(Uri customOverrideUrl)
        {
            // A null URL falls back to ServerUrl.
            if (customOverrideUrl == null)
            {
                return GetWebRequestMessage();
            }
            return CreateWebRequestMessage(customOverrideUrl, OverrideKey);
        }
    }
}
