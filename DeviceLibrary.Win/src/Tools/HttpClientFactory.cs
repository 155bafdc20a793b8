/*
 * Hands out a new HttpClientWrapper on every call, each with its own HttpClient.
 */
using System.Diagnostics.CodeAnalysis;

namespace DeviceLibrary.Win.Tools
{
    [ExcludeFromCodeCoverage]
    internal class HttpClientFactory : IHttpClientFactory
    {
        public IHttpClient GetHttpClient()
        {
            return new HttpClientWrapper();
        }
    }
}
