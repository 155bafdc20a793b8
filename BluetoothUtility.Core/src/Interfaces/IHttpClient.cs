using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// A simple interface to perform the task of getting data from a URL
    /// </summary>
    public interface IHttpClient : IDisposable
    {
        /// <summary>
        /// Callers must dispose the returned response and also this client, since it is
        /// IDisposable.
        /// </summary>
        Task<HttpResponseMessage> GetAsync(string requestUri);
    }
}
