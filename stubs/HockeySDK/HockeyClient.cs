// Replacement for HockeyApp's HockeySDK (crash-report service; no registry serves it): a plain stand-in
// with the members the program calls. It keeps the app id it is configured with and, storing no crash
// reports, has none to send.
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
        /// The app id given to <see cref="Configure"/>; null until then.
        /// </summary>
        public string AppIdentifier { get; private set; }

        public void Configure(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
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
