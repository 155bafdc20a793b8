/*
 * Contract for looking up configuration values by key, typed or as strings.
 */
namespace SpeakerInformationManager.Core.Interfaces
{
    public interface IConfiguration
    {
        T GetKey<T>(string key);

        string GetKey(string key);

        bool HasKey(string key);
    }
}
