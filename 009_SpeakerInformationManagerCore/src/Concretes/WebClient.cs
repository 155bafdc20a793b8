using System;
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
        /// Blocks on the async send. A failure surfaces wrapped in an AggregateException, not as a
        /// WebException.
        /// </summary>
        public IWebResponseMessage Send(IWebRequestMessage request)
        {
            return _Send(request).Result;
        }

        private async Task<IWebResponseMessage> _Send(IWebRequestMessage request)
        {
            var response = await HttpClient.SendAsync(request.ResponseMessage);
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
