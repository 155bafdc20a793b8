/*
 * Disposable response contract wrapping an HttpResponseMessage whose body can be read as bytes, a
 * stream or a string.
 */
using System;
using System.Net.Http;
using System.IO;

namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IWebResponseMessage : IDisposable
    {
        HttpResponseMessage ResponseMessage { get; set; }

        byte[] GetAsBytes();

        Stream GetAsStream();

        string GetAsString();
    }
}
