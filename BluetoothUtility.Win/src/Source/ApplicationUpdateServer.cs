using System;
using System.Net;
using DdsBase.Portable;
using NetSparkle;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Update Server implementation to support DDS.
    /// </summary>
    internal class ApplicationUpdateServer
    {
        private const string OverrideKey = "DDSAppUpdateOverride";

        #region Fields

        readonly IDdsProvider _provider;

        readonly Uri _serverUrl;

        #endregion

        #region Initialization

        public ApplicationUpdateServer(IDdsProvider provider)
        {
            _provider = provider;
            _serverUrl = new Uri("https://dds.firmware.example/sparkle/getAppcast.php?app_string_id=win_bluetooth_utility_v1");
        }

        #endregion

        public HttpWebRequest GetHttpWebRequest()
        {
            // The override key lets configuration redirect the appcast request; the empty last
            // argument is passed through unchanged.
            return _provider.GetDdsBase().CreateRequest(_serverUrl, OverrideKey, string.Empty);
        }
    }
}
