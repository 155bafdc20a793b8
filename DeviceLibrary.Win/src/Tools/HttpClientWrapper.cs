/*
 * Holds one HttpClient for its lifetime behind IHttpClient, forwarding GetAsync and disposing the
 * client along with the wrapper.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.Tasks;

namespace DeviceLibrary.Win.Tools
{
    [ExcludeFromCodeCoverage]
    internal class HttpClientWrapper : IHttpClient
    {
        private readonly HttpClient _client;

        internal HttpClientWrapper()
        {
            _client = new HttpClient();
        }

        /// <summary>
        /// The task is returned unawaited, so failures surface when the caller awaits it.
        /// </summary>
        public Task<HttpResponseMessage> GetAsync(string requestUri)
        {
            return _client.GetAsync(requestUri);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
