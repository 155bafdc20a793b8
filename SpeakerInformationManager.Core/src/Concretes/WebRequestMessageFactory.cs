/*
 * Creates WebRequestMessage wrappers around new HttpRequestMessages. The string overload parses
 * with new Uri, which throws on malformed or relative input, and both overloads default to GET.
 */
using System;
using System.Net.Http;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Concretes
{
    public class WebRequestMessageFactory : IWebRequestMessageFactory
    {
        public IWebRequestMessage Create(string uri, string method = "GET")
        {
            return Create(new Uri(uri), method);
        }

        public IWebRequestMessage Create(Uri uri, string method = "GET")
        {
            return new WebRequestMessage(new HttpRequestMessage { Method = new HttpMethod(method), RequestUri = uri });
        }
    }
}
