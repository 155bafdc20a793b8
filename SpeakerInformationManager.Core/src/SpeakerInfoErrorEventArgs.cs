/*
 * Defines the numeric error codes shared by the speaker info error events and turns a code plus
 * optional detail text into a readable message. Subclasses set ErrorCode in their constructors and
 * then call FormatErrorDescription, which fills ErrorDescription by switching on that code; until
 * that call the description stays null.
 */
using System;
using System.Globalization;

namespace SpeakerInformationManager.Core
{
    /// <summary>
    ///  Event args for speaker info error messages
    /// </summary>
    public class SpeakerInfoErrorEventArgs : EventArgs
    {
        #region Properties

        // Error codes
        public const int Unknown = 100;
        /// <summary>
        /// Codes are grouped by their hundreds digit: 1xx general, 2xx server, 3xx download, 4xx IO
        /// and 5xx XML.
        /// </summary>
        public const int NoDownloadParameters = 101;

        #region Server const

        public const int ServerError = 200;
        public const int ServerUnreachable = 201;
        #endregion

        #region Download const
        public const int DownloadInterrupted = 300;
        public const int DownloadChecksumFailure = 301;
        #endregion

        #region IO const

        public const int IOReadError = 400;
        public const int IOWriteError = 401;
        public const int IOOutOfSpaceError = 402;
        public const int IOExtractFailed = 403;
        public const int IODeleteError = 404;
        #endregion

        #region Xml Const
        public const int XmlParseError = 501;
        #endregion 

        /// <summary>
        /// The protected setter lets derived event args assign the code before formatting; code
        /// outside the hierarchy can only read it.
        /// </summary>
        public int ErrorCode { get; protected set; }
        public string ErrorDescription { get; private set; }

        /// <summary>
        /// Formats the error description. 
        /// 
        /// Different messages are formatted depend on the type of error
        /// and the extra details.
        /// </summary>
        /// <param name="descriptionDetails"></param>
        protected void FormatErrorDescription(string descriptionDetails)
        {
            // Codes that name a file or URL put descriptionDetails after " - "; an empty detail,
            // which is the constructors' default, leaves the message ending in that separator.
            // Example: code 403 with "pack.zip" gives "Error in extracting file - pack.zip".
            switch (ErrorCode)
            {
                case NoDownloadParameters:
                    ErrorDescription = "No download parameters found";
                    break;
                case ServerError:
                    ErrorDescription = "Server error has occured";
                    break;
                case ServerUnreachable:
                    // InvariantCulture keeps the formatting independent of the current thread
                    // culture.
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "Server is currently unreachable at URL - {0}", descriptionDetails);
                    break;
                case DownloadInterrupted:
                    ErrorDescription = "The download has been interrupted";
                    break;
                case DownloadChecksumFailure:
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "The file checksum has failed on file - {0}", descriptionDetails);
                    break;
                case IOReadError:
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "IO read error occured at file - {0}", descriptionDetails);
                    break;
                case IOWriteError:
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "IO write error occured at file - {0}", descriptionDetails);
                    break;
                case IOOutOfSpaceError:
                    // This message has no placeholder, so descriptionDetails is ignored here.
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "IO out of space error has occured");
                    break;
                case IOExtractFailed:
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "Error in extracting file - {0}", descriptionDetails);
                    break;
                case IODeleteError:
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "Error in deleting file - {0}", descriptionDetails);
                    break;
                case XmlParseError:
                    ErrorDescription = String.Format(CultureInfo.InvariantCulture, "Error in parsing XML file - {0}", descriptionDetails);
                    break;
                // Unknown and every code not listed above, such as 500 or a negative value, fall
                // through to the same generic message.
                case Unknown:
                default:
                    ErrorDescription = "Unknown error has occured";
                    break;
            }

        }
        #endregion

    }
}
