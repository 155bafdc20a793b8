// Replacement for HockeyApp's HockeySDK (crash-report service; no registry serves it): a plain stand-in
// with the members the program calls. It takes the app id it is configured with and does nothing with it;
// storing no crash reports, it has none to send.
using System.Threading.Tasks;

namespace HockeyApp
{
    /// <summary>
    /// The process-wide crash-report client.
    /// </summary>
    public sealed class HockeyClient
    {
        private static readonly HockeyClient Instance = new HockeyClient();

        private HockeyClient()
        {
        }

        public static HockeyClient Current
        {
            get { return Instance; }
        }

        /// <summary>
        /// Takes the app id; with no service to report to, nothing uses it.
        /// </summary>
        public void Configure(string appIdentifier)
        {
        }

        /// <summary>
        /// Sends the crash reports left from earlier runs: there are none, so it completes at once with false
        /// (nothing sent).
        /// </summary>
        public Task<bool> SendCrashesAsync(bool sendAutomatically)
        {
            return Task.FromResult(false);
        }
    }
}
