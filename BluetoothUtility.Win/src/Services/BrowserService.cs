using System.Diagnostics;
using BluetoothUtility.Core.Interfaces;
using Logger.Core;

namespace BluetoothUtility.Win.Services
{
    /// <summary>
    /// Opens an address in the user's default browser.
    /// </summary>
    internal class BrowserService : IBrowserService
    {
        private static readonly ILog Log = LogManager.GetLogger<BrowserService>();

        public void LaunchCommand(string launchUrl)
        {
            Log.DebugFormat("Opening [{0}]", launchUrl);

            Process.Start(launchUrl);
        }
    }
}
