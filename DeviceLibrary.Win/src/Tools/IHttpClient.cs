/*
 * Disposable HTTP client abstraction that exposes only an asynchronous GET.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DeviceLibrary.Win.Tools
{
    interface IHttpClient : IDisposable
    {
        Task<HttpResponseMessage> GetAsync(string requestUri);
    }
}
