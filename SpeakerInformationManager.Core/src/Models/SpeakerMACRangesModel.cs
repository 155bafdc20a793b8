using System.Runtime.Serialization;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core.Models
{
    /// <summary>
    /// DataContract lets ranges be serialized; the parameterless constructor serves the serializer
    /// and internal callers.
    /// </summary>
    [DataContract]
    class SpeakerMACRangesModel : ISpeakerMACRangesModel
    {
        /// <summary>
        /// Start address with mask.
        /// </summary>
        [DataMember]
        public string StartRange {get; set; }

        /// <summary>
        /// End address with mask.
        /// </summary>
        [DataMember]
        public string EndRange { get; set; }

        internal SpeakerMACRangesModel() { }

        /// <summary>
        /// Wrapper constructor.
        /// </summary>
        /// <param name="newStart">Start address with mask.</param>
        /// <param name="newEnd">End address with mask.</param>
        internal SpeakerMACRangesModel(string newStart, string newEnd)
        {
            StartRange = newStart;
            EndRange = newEnd;
        }
    }
}
