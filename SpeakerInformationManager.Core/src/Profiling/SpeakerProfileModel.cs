/*
 * Internal value type pairing a speaker's MAC address with its firmware version.
 */
namespace SpeakerInformationManager.Core.Profiling
{
    struct SpeakerProfileModel
    {
        internal string macAddress;
        internal string firmwareVersion;
    }
}
