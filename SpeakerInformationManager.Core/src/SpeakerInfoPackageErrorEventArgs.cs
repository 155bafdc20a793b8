/*
 * Event args for package errors; carries no data beyond EventArgs.
 */
using System;

namespace SpeakerInformationManager.Core
{
    public class SpeakerInfoPackageErrorEventArgs : EventArgs
    {
    }
}
