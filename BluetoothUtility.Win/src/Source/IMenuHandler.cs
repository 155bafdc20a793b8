/*
 * Contract that takes a window handle, then sets up menu options.
 */
using System;

namespace BluetoothUtility.Win.Source
{
    internal interface IMenuHandler
    {
        IntPtr WindowHandle { set; }

        void SetupMenuOptions();
    }
}
