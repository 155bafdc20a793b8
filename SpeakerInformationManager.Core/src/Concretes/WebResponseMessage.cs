/*
 * Wraps an HttpResponseMessage and reads its body synchronously as bytes, a stream or a string.
 * Each public getter blocks on the matching internal async reader, which awaits the HttpContent
 * read without resuming on the caller's context. Dispose releases the wrapped response and clears
 * the reference.
 */
using System;
using System.IO;
using System.Net.Http;

using SpeakerInformationManager.Core.Interfaces;
using System.Threading.Tasks;

namespace SpeakerInformationManager.Core.Concretes
{
    public class WebResponseMessage : IWebResponseMessage, IDisposable
    {
        public HttpResponseMessage ResponseMessage { get; set; }

        #region Constructor(s)
        public WebResponseMessage()
        {
        }

        public WebResponseMessage(HttpResponseMessage responseMessage)
        {
            this.ResponseMessage = responseMessage;
        }

        #endregion

        #region Public interface

        public byte[] GetAsBytes()
        {
            // Blocking on Result wraps any read failure in an AggregateException. ResponseMessage
            // must be set first, because the reader uses it without a null check.
            return this._GetAsBytes().Result;
        }

        public Stream GetAsStream()
        {
            return this._GetAsStream().Result;
        }

        public string GetAsString()
        {
            return this._GetAsString().Result;
        }

        public void Dispose()
        {
            // This check, together with clearing the reference below, makes a second Dispose call
            // return without touching the already disposed response.
            if (this.ResponseMessage == null)
            {
                return;
            }

            this.ResponseMessage.Dispose();
            this.ResponseMessage = null;
        }

        #endregion

        #region Private helpers
        internal async Task<byte[]> _GetAsBytes()
        {
            // ConfigureAwait(false) lets the continuation run off the caller's synchronization
            // context, so the public getters that block on Result do not deadlock waiting for it.
            return await this.ResponseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        internal async Task<Stream> _GetAsStream()
        {
            return await this.ResponseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        internal async Task<string> _GetAsString()
        {
            return await this.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        #endregion
    }
}
