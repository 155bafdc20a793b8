/*
 * Reports whether speaker profiling succeeded; the type and its Success field are internal, so
 * only this assembly can see them.
 */
using System;

namespace SpeakerInformationManager.Core
{
    /// <summary>
    ///  Event for result of speaker profiling. 
    /// </summary>
    internal class SpeakerProfilingEventArgs : EventArgs
    {
        #region Properties
        internal bool Success;
        #endregion

        #region Methods
        public SpeakerProfilingEventArgs(bool successful)
            : base()
        {
            Success = successful;
        }
        #endregion
    }
}
