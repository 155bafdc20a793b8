/*
 * Holds the app name, version, revision and OS version that DdsBase writes into User-Agent.
 * Defaults are empty strings and 0.0.
 */
namespace SpeakerInformationManager.Core.Models
{
    public class VersionInformationModel
    {
        public System.Version OsVersion = new System.Version(0,0);
        public string AppName = "";
        public string AppVersion = "";
        public string Revision = "";
    }
}
