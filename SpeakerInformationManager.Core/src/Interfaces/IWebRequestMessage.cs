/*
 * Disposable request contract wrapping an HttpRequestMessage, with a string method, a target URI,
 * and get and set access to named headers.
 */
using System;
using System.Net.Http;

namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IWebRequestMessage : IDisposable
    {

        HttpRequestMessage RequestMessage { get; set; }

        string Method { get; set; }

        Uri RequestUri { get; set; }

        void SetHeader(string header, string headerValue);

        string GetHeader(string header);
    }
}
