/*
 * Reports a failed download; the base class builds the description from the code, and ErrorStatus
 * can carry an HTTP status.
 */
using System.Net;

namespace SpeakerInformationManager.Core
{
    /// <summary>
    ///  Event args for speaker info errors. 
    /// </summary>
    public class SpeakerInfoDownloadErrorEventArgs : SpeakerInfoErrorEventArgs
    {
        #region Properties
        #endregion

        #region Methods
        public SpeakerInfoDownloadErrorEventArgs(int errorCode , string descriptionDetails = "") 
            : base() 
        {
            // Set the code first, because the description switch reads it.
            this.ErrorCode = errorCode;
            FormatErrorDescription(descriptionDetails);
        }
        #endregion


        public HttpStatusCode ErrorStatus;

    }
}
