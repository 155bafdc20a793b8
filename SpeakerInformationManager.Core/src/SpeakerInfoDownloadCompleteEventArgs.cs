/*
 * Carries the location of a finished speaker info download to event handlers; the location is set
 * once in the constructor and read-only afterwards.
 */
using System;

namespace SpeakerInformationManager.Core
{

    /// <summary>
    ///  Event args for speaker info messages. 
    /// </summary>
    public class SpeakerInfoDownloadCompleteEventArgs : EventArgs
    {
        #region Properties
        public string FileLocation { get; private set; }
        #endregion

        #region Methods
        public SpeakerInfoDownloadCompleteEventArgs(string fileLocation) : base()
        {
            FileLocation = fileLocation;
        }
        #endregion
    }
}
