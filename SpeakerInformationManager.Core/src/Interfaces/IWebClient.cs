/*
 * Disposable client contract that sends a request message and returns a response wrapper, exposing
 * its HttpClient and an integer timeout.
 */
using System;
using System.Net.Http;

using SpeakerInformationManager.Core.Concretes;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IWebClient : IDisposable
    {
        HttpClient HttpClient { get; set; }

        int Timeout { get; set; }

        IWebResponseMessage Send(IWebRequestMessage request);
    }
}
