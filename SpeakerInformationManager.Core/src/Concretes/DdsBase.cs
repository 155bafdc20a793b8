using System;
using System.Globalization;
using System.Text;
using Logger.Core;
using SpeakerInformationManager.Core.Interfaces;
using SpeakerInformationManager.Core.Models;

namespace SpeakerInformationManager.Core.Concretes
{
    /// <summary>
    /// Facilitates the DDS calls, formats and modifies push/pull URL and returns a WebResponseMessage.
    /// Note: These enable thread-safety if the ddsbase is initialized for each call to the api
    /// </summary>
    public abstract class DdsBase
    {
        private const string DDSBaseOverride = "DDSBase";
        private const string DefaultLocation = "speakerupdates";
        public const string Support = "Support";
        public const string Terms = "Terms";
        public const string RightNow = "RightNow";

        private readonly VersionInformationModel _versionInformation;
        protected IWebClientFactory _clientFactory;
        protected IWebRequestMessageFactory _requestFactory;

        /// <summary>
        /// Starts the ddsbase server URI call using the generation method call method.
        /// Once fully configured and a name space has been created, the user should then invoke the overriden getxml urlstring to get the XML file and setup the targets.
        /// </summary>
        /// <returns></returns>
        public abstract IWebRequestMessage GetWebRequestMessage();
        /// <summary>
        /// Allows the caller to put in a custom override URL instead of the URL set by the DDSBase class.
        /// </summary>
        /// <param name="customOverrideUrl">Custom URL override.</param>
        /// <returns></returns>
        public abstract IWebRequestMessage GetWebRequestMessage(Uri customOverrideUrl);

        public static IConfiguration Configuration { get; set; }

        /// <summary>
        /// A missing version model is replaced by an empty one so header formatting still works.
        /// </summary>
        protected DdsBase(IWebClientFactory clientFactory, IWebRequestMessageFactory requestFactory, VersionInformationModel versionInformation = null)
        {
            _versionInformation = versionInformation ?? new VersionInformationModel();
            _clientFactory = clientFactory;
            _requestFactory = requestFactory;
        }

        public string GetSupportUrl(string supportUrlType)
        {
            // The support host is built from the type and DefaultLocation, and the path carries
            // the current culture name, e.g. "en-US".
            return string.Format("http://{0}.{1}.example/{2}", supportUrlType, DefaultLocation, CultureInfo.CurrentCulture);
        }

        public string GetSupportUrl(string supportUrlType, string speakerModel)
        {
            return string.Format("http://{0}.{1}.example/{2}?model={3}", supportUrlType, DefaultLocation, CultureInfo.CurrentCulture, speakerModel);
        }

        public IWebClient CreateWebClient()
        {
            IWebClient client = _clientFactory.Create();
            // Timeout is given in milliseconds: 20 seconds.
            client.Timeout = 20000;
            return client;
        }

        #region IWebRequestMessage helper methods

        private static ILog _logger = LogManager.GetLogger<DdsBase>();
        /// <summary>
        /// Method to create the IWebRequestMessage using the DdsBase Web Client and WebRequestMessageFactory
        /// </summary>
        /// <param name="input">Initial URL for the call</param>
        /// <param name="overrideKey">Key for the override URL stored in the Configuration</param>
        /// <param name="ddsKey"></param>
        /// <param name="method">Http method used in the IWebRequestMessage</param>
        /// <returns></returns>
        protected IWebRequestMessage CreateWebRequestMessage(Uri input, string overrideKey, string ddsKey = "", string method = "POST")
        {
            // Configuration must be set before any call, because its overrides are read here. The
            // method argument replaces the "GET" passed to the factory, and Basic credentials come
            // only from user info in the input URI.
            string username;
            string password;
            var requestMessage = _requestFactory.Create(
                CreateServerUrl(Configuration.GetKey(overrideKey) != null ? new Uri(Configuration.GetKey(overrideKey)) : input, overrideKey, out username, out password), "GET");
            if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
            {
                // Basic auth value is Base64 of "user:password" encoded in UTF-8.
                byte[] bytes = Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password));
                requestMessage.SetHeader("Authorization", string.Format("Basic {0}", Convert.ToBase64String(bytes)));
            }
            requestMessage.Method = method;
            requestMessage.SetHeader("Content-Type", "application/json; charset=utf-8");
            requestMessage.SetHeader("User-Agent", string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2} Windows/{3}", _versionInformation.AppName, _versionInformation.AppVersion, _versionInformation.Revision, _versionInformation.OsVersion));
            requestMessage.SetHeader("Accept-Language", string.Format(CultureInfo.InvariantCulture,"{0}", CultureInfo.CurrentCulture));
            requestMessage.SetHeader("X-DDS-Key", string.Format(CultureInfo.InvariantCulture, "{0}", ddsKey));
            return requestMessage;
        }

        /// <summary>
        /// Resolution order is the per-key override first, then the DDSBase domain override, then
        /// the input URI. Path and query always come from input, and the scheme is reused unless an
        /// override carries one.
        /// </summary>
        private Uri CreateServerUrl(Uri input, string overrideKey, out string username, out string password)
        {
            // First create the URL from the "official" potentially override URL
            // We want to save the original scheme and port. If the others are null we will also use them
            var authority = input.Authority;
            var scheme = input.Scheme;
            var port = input.Port;

            // If there is an entry in the override table, new a new URI from it
            var urlOverride = Configuration.GetKey(overrideKey);
            if (string.IsNullOrEmpty(urlOverride))
            {
                // If there is not any single-key override URL We also check for the DDSBase key so domain only can be overriden
                var domainUrlOverride = Configuration.GetKey(DDSBaseOverride);
                if (!string.IsNullOrEmpty(domainUrlOverride))
                {
                    // Check first for no more than 5 characters to support HTTP or HTTPS
                    // "://" index could be 4 or 5, so do the check here so we don't spin up IndexOf for illegal URLs too far
                    int indexOfSchemeToFirstForwardSlash = domainUrlOverride.IndexOf("://", StringComparison.Ordinal);
                    if (indexOfSchemeToFirstForwardSlash == 4 || indexOfSchemeToFirstForwardSlash == 5)
                    {
                        // Get the new scheme
                        scheme = domainUrlOverride.Substring(0, indexOfSchemeToFirstForwardSlash);
                        // Get the new authority. This is the host and any user/password up front
                        authority = domainUrlOverride.Substring(indexOfSchemeToFirstForwardSlash + 3);
                    }
                    else
                    {
                        // Out of 5 characters, doesn't have proper scheme. Just set up the authority
                        authority = domainUrlOverride;
                    }
                }
            }
            else
            {
                // override hit, make a new URI including any scheme/Path/Query if it exists
                authority = urlOverride;
            }
            // store off any username and password from the override
            string usernamePassword = input.UserInfo;
            username = string.IsNullOrEmpty(usernamePassword) ? "" : usernamePassword.Split(':')[0];
            // User info without a colon makes Split return a single element, and indexing [1] then
            // throws.
            password = string.IsNullOrEmpty(usernamePassword) ? "" : usernamePassword.Split(':')[1];
            // Build the new full URI; a per-key override is the whole URL (input is already that URL).
            string overrideUrl = urlOverride;
            if (string.IsNullOrEmpty(urlOverride))
            {
                overrideUrl = string.Format(CultureInfo.InvariantCulture, "{0}://{1}{2}", scheme, authority, input.PathAndQuery);
            }
            // Credentials are stripped from the logged URL.
            string loggedUrl = string.IsNullOrEmpty(usernamePassword) ? overrideUrl : overrideUrl.Replace(usernamePassword + "@", "");
            _logger.InfoFormat("DDSBase::CreateServerURL:: URL for key [{0}][{1}] - {2}", overrideKey, (urlOverride != null ? "Overridden" : "Not Overridden"), loggedUrl);
            // Return it
            return new Uri(overrideUrl);
        }

        #endregion
    }
}
