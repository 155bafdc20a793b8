/*
 * Factory contract that creates disposable IWebClient instances for sending requests.
 */
namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IWebClientFactory
    {
        IWebClient Create();
    }
}
