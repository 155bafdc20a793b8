using System;

namespace DeviceLibrary.Win.Hid
{
    /// <summary>
    /// The path overloads: each opens a handle on the path, calls the handle overload and closes the
    /// handle again.
    /// </summary>
    internal partial class HidInteraction
    {
        private T WithHandle<T>(string path, Func<IHidInteraction, IntPtr, T> action)
        {
            var hidInteraction = (IHidInteraction) this;
            var handle = hidInteraction.CreateDeviceHandle(path);
            try
            {
                return action(hidInteraction, handle);
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    _nativeMethods.CloseHandle(handle);
                }
            }
        }

        void IHidInteraction.SendFeatureReport(string path, byte reportId, byte report)
        {
            WithHandle(path, (hid, handle) =>
            {
                hid.SendFeatureReport(handle, reportId, report);
                return true;
            });
        }

        bool IHidInteraction.SendCommand(string path, string command, uint inputReportLength, byte descriptorByte)
        {
            return WithHandle(path, (hid, handle) => hid.SendCommand(handle, command, inputReportLength, descriptorByte));
        }

        string IHidInteraction.ReadCommand(string path, uint outputReportLength)
        {
            return WithHandle(path, (hid, handle) => hid.ReadCommand(handle, outputReportLength));
        }

        string IHidInteraction.GetDataForCommand(string path, string command, uint inputReportLength, uint outputReportLength)
        {
            return WithHandle(path, (hid, handle) => hid.GetDataForCommand(handle, command, inputReportLength, outputReportLength));
        }
    }
}
