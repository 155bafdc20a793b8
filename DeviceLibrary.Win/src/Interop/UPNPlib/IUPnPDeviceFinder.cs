/*
 * COM binding for the UPnP device finder. CreateAsyncFind registers a callback object for a device
 * type URI and returns an int that identifies the search. StartAsyncFind and CancelAsyncFind take
 * that int to start or stop the search. FindByUDN looks up a single device by its unique device
 * name without a callback.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Interop.UPNPlib
{
    [ComImport]
    [Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10")]
    [TypeIdentifier]
    public interface IUPnPDeviceFinder
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610744812)]
        int CreateAsyncFind([In][MarshalAs(UnmanagedType.BStr)] string bstrTypeURI, [In] uint dwFlags, [In][MarshalAs(UnmanagedType.IUnknown)] object punkDeviceFinderCallback);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610744813)]
        void StartAsyncFind([In] int lFindData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610744814)]
        void CancelAsyncFind([In] int lFindData);

        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610744811)]
        UPnPDevice FindByUDN([In][MarshalAs(UnmanagedType.BStr)] string bstrUDN);
    }
}
