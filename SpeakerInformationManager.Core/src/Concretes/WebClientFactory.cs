/*
 * Each Create call returns a new WebClient that owns a fresh HttpClient, released by its Dispose.
 */
using System.Net.Http;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Concretes
{
    class WebClientFactory : IWebClientFactory
    {
        public IWebClient Create()
        {
            return new WebClient(new HttpClient());
        }
    }
}
