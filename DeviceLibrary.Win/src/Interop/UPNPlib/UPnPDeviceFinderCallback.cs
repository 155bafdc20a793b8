using System.Runtime.InteropServices;

namespace Interop.UPNPlib
{
    /// <summary>
    /// Receives the results of an asynchronous find started with IUPnPDeviceFinder.CreateAsyncFind.
    /// </summary>
    [ComImport]
    [Guid("415A984A-88B3-49F3-92AF-0508BEDF0D6C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded([In] int lFindData, [In][MarshalAs(UnmanagedType.Interface)] UPnPDevice pDevice);

        void DeviceRemoved([In] int lFindData, [In][MarshalAs(UnmanagedType.BStr)] string bstrUDN);

        void SearchComplete([In] int lFindData);
    }

    /// <summary>
    /// The device coclass interface handed out by the finder.
    /// </summary>
    [ComImport]
    [Guid("3D44D0D1-98C9-4889-ACD1-F9D674BF2221")]
    public interface UPnPDevice : IUPnPDevice
    {
    }

    /// <summary>
    /// The finder coclass interface (class id E2085F28-FEB7-404A-B8E7-E659BDEAAA02).
    /// </summary>
    [ComImport]
    [Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10")]
    public interface UPnPDeviceFinder : IUPnPDeviceFinder
    {
    }
}
