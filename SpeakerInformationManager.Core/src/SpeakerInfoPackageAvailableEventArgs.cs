/*
 * Tells handlers that a speaker info package has become available, holding that package in a
 * property set only by the constructor.
 */
using System;
using SpeakerInformationManager.Core.Interfaces;

namespace SpeakerInformationManager.Core
{
    public class SpeakerInfoPackageAvailableEventArgs : EventArgs
    {
        #region Properties
        public ISpeakerInfoPackage AvailablePackage { get; private set; }
        #endregion

        #region Methods
        public SpeakerInfoPackageAvailableEventArgs(ISpeakerInfoPackage newPackage)
        {
            AvailablePackage = newPackage;
        }
        #endregion
    }
}
