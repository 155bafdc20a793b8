/*
 * Carries the values for one download: a URL, two file names, a firmware flag and an optional
 * object-to-object delegate.
 */
using System;

namespace SpeakerInformationManager.Core.Models
{
    class SpeakerDownloadDataModel
    {
        internal string DestinationFile { get; set; }
        internal string DownloadFile { get; set; }
        internal string DownloadUrl { get; set; }
        internal bool Firmware { get; set; }
        internal Func<object, object> OptionalMethod { get; set; }
    }
}
