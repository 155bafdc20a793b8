using System.ServiceModel;

namespace SpeakerInformationManager.Core.Interfaces
{
    /// <summary>
    /// A range of mac address thats extracted from an associated SpeakerInfo Package.
    /// </summary>
    [ServiceContractAttribute()]
    public interface ISpeakerMACRangesModel
    {
        /// <summary>
        /// The first MAC address of the range.
        /// </summary>
        string StartRange { get; set; }
        /// <summary>
        /// The last MAC address of the range.
        /// </summary>
        string EndRange { get; set; }
    }
}
