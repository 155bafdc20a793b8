/*
 * Carries one integer firmware progress value, which only the constructor can set because the
 * setter is private.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DeviceLibrary.Core.CustomEventArgs
{
    [ExcludeFromCodeCoverage]
    public class FirmwareProgressEventArgs : EventArgs
    {
        public int CurrentProgress { get; private set; }

        public FirmwareProgressEventArgs(int currentProgress)
        {
            CurrentProgress = currentProgress;
        }
    }
}
