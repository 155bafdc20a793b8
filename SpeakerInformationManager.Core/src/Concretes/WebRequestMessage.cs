/*
 * Wraps an HttpRequestMessage so callers set the method, URI and headers through
 * IWebRequestMessage. The wrapper owns the message and disposes it.
 */
using System;
using System.Net.Http;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Concretes
{
    /// <summary>
    /// Wraps an outgoing HttpRequestMessage.
    /// </summary>
    public class WebRequestMessage : IWebRequestMessage
    {
        public HttpRequestMessage RequestMessage { get; set; }

        public String Method
        {
            get { return RequestMessage.Method.Method; }
            set { RequestMessage.Method = new HttpMethod(value); }
        }

        public Uri RequestUri
        {
            get { return RequestMessage.RequestUri; }
            set { RequestMessage.RequestUri = value; }
        }

        public WebRequestMessage() { }

        public WebRequestMessage(HttpRequestMessage requestMessage)
        {
            RequestMessage = requestMessage;
        }

        public void SetHeader(string header, string headerValue)
        {
            // Values are added without validation and the result is ignored. Setting the same
            // header twice adds a second value rather than replacing the first.
            RequestMessage.Headers.TryAddWithoutValidation(header, headerValue);
        }

        public string GetHeader(string header)
        {
            System.Collections.Generic.IEnumerable<string> values;
            // Multiple values come back joined with commas. An absent header yields an empty
            // string, not null.
            if (RequestMessage.Headers.TryGetValues(header, out values)) { return String.Join(",", values); }
            return String.Empty;
        }

        public void Dispose()
        {
            // After the first call clears RequestMessage, further Dispose calls do nothing.
            if (RequestMessage == null)
            {
                return;
            }
            RequestMessage.Dispose();
            RequestMessage = null;
        }
    }
}
