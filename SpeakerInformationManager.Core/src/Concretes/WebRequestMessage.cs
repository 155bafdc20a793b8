using System;
using System.Net.Http;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Concretes
{
    /// <summary>
    /// Despite its name, ResponseMessage holds the outgoing HttpRequestMessage.
    /// </summary>
    public class WebRequestMessage : IWebRequestMessage
    {
        public HttpRequestMessage ResponseMessage { get; set; }

        public String Method
        {
            get { return ResponseMessage.Method.Method; }
            set { ResponseMessage.Method = new HttpMethod(value); }
        }

        public Uri RequestUri
        {
            get { return ResponseMessage.RequestUri; }
            set { ResponseMessage.RequestUri = value; }
        }

        public WebRequestMessage() { }

        public WebRequestMessage(HttpRequestMessage requestMessage)
        {
            ResponseMessage = requestMessage;
        }

        public void SetHeader(string header, string headerValue)
        {
            // Adding without validation means content headers such as Content-Type are attempted
            // on request headers and can be silently rejected. Adding a header again appends
            // another value.
            ResponseMessage.Headers.TryAddWithoutValidation(header, headerValue);
        }

        public string GetHeader(string header)
        {
            System.Collections.Generic.IEnumerable<string> values;
            // Multiple values are joined with commas; an absent header yields an empty string.
            if (ResponseMessage.Headers.TryGetValues(header, out values)) { return String.Join(",", values); }
            return String.Empty;
        }

        public void Dispose()
        {
            if (ResponseMessage == null)
            {
                return;
            }
            ResponseMessage.Dispose();
            ResponseMessage = null;
        }
    }
}
