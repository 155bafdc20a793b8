/*
 * Carries download progress to event handlers as two integers fixed at construction.
 */
using System;

namespace SpeakerInformationManager.Core
{
    /// <summary>
    /// Prgoress for info download on client.
    /// </summary>
    public class SpeakerInfoDownloadProgressEventArgs : EventArgs
    {
        #region Properties
        public int Progress { get; private set; }
        public int FileSize { get; private set; }
        #endregion

        #region Methods
        public SpeakerInfoDownloadProgressEventArgs(int progress, int fileSize)
            : base()
        {
            // Both values are stored as given, with no range or order check between them.
            Progress = progress;
            FileSize = fileSize;
        }
        #endregion
    }

}
