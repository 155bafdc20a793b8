using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    /// <summary>
    /// Carries the ejected path and whether the device is expected to return.
    /// </summary>
    public class DeviceEjectEventArgs : EventArgs
    {
        public string Path { get; private set; }
        public bool ExpectedReturn { get; private set; }

        public DeviceEjectEventArgs(string path, bool expected)
        {
            Path = path;
            ExpectedReturn = expected;
        }
    }
}
