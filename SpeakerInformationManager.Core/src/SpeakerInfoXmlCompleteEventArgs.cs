/*
 * Signals finished XML processing; carries no data beyond EventArgs.
 */
using System;

namespace SpeakerInformationManager.Core
{
    public class SpeakerInfoXmlCompleteEventArgs : EventArgs  
    {
    }
}
