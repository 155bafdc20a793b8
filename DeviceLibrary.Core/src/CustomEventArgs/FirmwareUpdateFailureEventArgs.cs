/*
 * Reports a failed firmware update with one reason code from a nested enum, fixed at construction.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DeviceLibrary.Core.CustomEventArgs
{
    [ExcludeFromCodeCoverage]
    public class FirmwareUpdateFailureEventArgs : EventArgs
    {
        public enum ErrorCodes
        {
            /// <summary>
            /// First member, so default(ErrorCodes) is Unknown.
            /// </summary>
            Unknown,
            CouldNotFindFile,
            FirmwareError,
            DeviceLost
        }

        public ErrorCodes ErrorCode { get; private set; }

        public FirmwareUpdateFailureEventArgs(ErrorCodes errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
