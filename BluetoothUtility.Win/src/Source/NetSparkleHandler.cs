using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.ResourceLibrary.Resources;
using Logger.Core;
using NetSparkle;
using MessageBoxResult = BluetoothUtility.Core.Interfaces.MessageBoxResult;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Checks the appcast for a newer version of the program, at start and on request, and offers
    /// it; an accepted update is downloaded and its installer started, and the program closes so
    /// the installer can replace it.
    /// </summary>
    internal class NetSparkleHandler : IManualUpdateService
    {
        /// <summary>
        /// The installer's switch for installing an update over the running version. Burn keeps its own
        /// switches (such as /update) and hands this one on to the bootstrapper, which reads it as install.
        /// </summary>
        internal const string UpdateSwitch = "/auto";

        private static readonly ILog Log = LogManager.GetLogger<NetSparkleHandler>();

        private readonly Sparkle _sparkle;
        private readonly IMessageBoxService _boxService;

        public NetSparkleHandler(ApplicationUpdateServer updateServer, IMessageBoxService boxService)
        {
            _boxService = boxService;
            _sparkle = new Sparkle(updateServer.GetHttpWebRequest,
                Version.Parse(FileVersionInfo.GetVersionInfo(typeof(NetSparkleHandler).GetTypeInfo().Assembly.Location).FileVersion));
        }

        /// <summary>
        /// The start-up check: in the background, and silent unless an update is found.
        /// </summary>
        public void CheckForAutoUpdate()
        {
            Task.Run(() => CheckForUpdate(false));
        }

        /// <summary>
        /// The check the user asked for: also reports that there is no update, or that the server
        /// could not be reached.
        /// </summary>
        void IManualUpdateService.PerformManualUpdateCheck()
        {
            CheckForUpdate(true);
        }

        private void CheckForUpdate(bool manual)
        {
            NetSparkleAppCastItem update;

            try
            {
                update = _sparkle.GetUpdate();
            }
            catch (Exception ex) when (ex is WebException || ex is System.Xml.XmlException)
            {
                Log.WarnFormat("Application update check failed - {0}", ex);

                if (manual)
                {
                    _boxService.Display(MainResource.MSG_06_T, MainResource.MSG_06_B, MainResource.BTN_06);
                }

                return;
            }

            if (update == null)
            {
                Log.Info("Application is up to date");

                if (manual)
                {
                    _boxService.Display(MainResource.MAC_01, MainResource.MSG_13_B, MainResource.BTN_06);
                }

                return;
            }

            Log.InfoFormat("Application update [{0}] available at [{1}]", update.Version, update.DownloadLink);

            if (_boxService.Display(MainResource.APP_01, MainResource.MAC_19, MainResource.BTN_02, MainResource.BTN_07) == MessageBoxResult.Confirm)
            {
                Install(update);
            }
        }

        private void Install(NetSparkleAppCastItem update)
        {
            string installer;

            try
            {
                installer = _sparkle.DownloadUpdate(update, Path.GetTempPath());
            }
            catch (WebException ex)
            {
                Log.WarnFormat("Application update download failed - {0}", ex);

                _boxService.Display(MainResource.MSG_06_T, MainResource.MSG_06_B, MainResource.BTN_06);

                return;
            }

            Log.InfoFormat("Starting installer [{0}]", installer);

            Process.Start(installer, UpdateSwitch);

            Shutdown();
        }

        private static void Shutdown()
        {
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }
}
