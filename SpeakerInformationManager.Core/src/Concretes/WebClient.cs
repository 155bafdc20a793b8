using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Concretes
{
    public class WebClient : IWebClient
    {
        public HttpClient HttpClient { get; set; }

        public WebClient()
        {
            HttpClient = new HttpClient();
        }

        public WebClient(HttpClient httpClient)
        {
            HttpClient = httpClient;
        }

        public int Timeout
        {
            get { return (int)HttpClient.Timeout.TotalMilliseconds; }
            // The value is in milliseconds, e.g. 20000 gives 20 seconds.
            set { HttpClient.Timeout = new TimeSpan(0, 0, 0, 0, value); }
        }

        /// <summary>
        /// Blocks on the async send. When no response came back, HttpClient fails with an
        /// HttpRequestException (around a WebException on .NET Framework, a SocketException on
        /// mono); it is thrown as a WebException, which the callers catch. Other failures stay an
        /// AggregateException.
        /// </summary>
        public IWebResponseMessage Send(IWebRequestMessage request)
        {
            try
            {
                return _Send(request).Result;
            }
            catch (AggregateException e)
            {
                var failure = e.InnerException as HttpRequestException;
                if (failure == null)
                {
                    throw;
                }
                throw failure.InnerException as WebException ?? new WebException(failure.Message, failure);
            }
        }

        private async Task<IWebResponseMessage> _Send(IWebRequestMessage request)
        {
            // Send blocks on this task, so the continuation must not need the caller's context.
            var response = await HttpClient.SendAsync(request.RequestMessage).ConfigureAwait(false);
            return new WebResponseMessage(response);
        }

        /// <summary>
        /// Sets HttpClient to null after disposing, so repeated Dispose calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (HttpClient == null)
            {
                return;
            }
            HttpClient.Dispose();
            HttpClient = null;
        }
    }
}
