/*
 * Reports an XML error using the shared codes and message formatting of the base error event args.
 */
namespace SpeakerInformationManager.Core
{
    public class SpeakerInfoXmlErrorEventArgs : SpeakerInfoErrorEventArgs
    {
        #region Methods
        public SpeakerInfoXmlErrorEventArgs(int errorCode , string descriptionDetails = "") 
            : base() 
        {
            this.ErrorCode = errorCode;
            FormatErrorDescription(descriptionDetails);
        }
        #endregion
    }
}
