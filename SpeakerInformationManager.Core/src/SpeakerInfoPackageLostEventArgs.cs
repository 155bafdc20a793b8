/*
 * Tells handlers which speaker info package was lost; the property has a public setter, so
 * handlers may replace it.
 */
using System;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core
{
    public class SpeakerInfoPackageLostEventArgs : EventArgs
    {
        public ISpeakerInfoPackage LostPackage { get; set; }

        public SpeakerInfoPackageLostEventArgs(ISpeakerInfoPackage package)
        {
            LostPackage = package;
        }
    }
}
