/*
 * Carries an integer EepromVersion for a successful firmware update, settable after construction.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class FirmwareUpdateSucceededEventArgs : EventArgs
    {
        public int EepromVersion { get; set; }
    }
}
