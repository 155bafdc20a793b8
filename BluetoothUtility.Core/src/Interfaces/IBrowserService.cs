using BluetoothUtility.Core.Models;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines a service for launching an external browser
    /// </summary>
    public interface IBrowserService
    {
        /// <summary>
        /// The argument is the address to open in the external browser.
        /// </summary>
        void LaunchCommand(string launchUrl);
    }
}
