/*
 * Builds request messages from a string or Uri target; the method defaults to GET.
 */
using System;

namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IWebRequestMessageFactory
    {
        IWebRequestMessage Create(string uri, string method = "GET");

        IWebRequestMessage Create(Uri uri, string method = "GET");
    }
}
