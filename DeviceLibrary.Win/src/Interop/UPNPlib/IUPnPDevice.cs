using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Interop.UPNPlib
{
    /// <summary>
    /// This is the root IUPnPDevice interface for all UPnP Devices on the network.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("3D44D0D1-98C9-4889-ACD1-F9D674BF2221")]
    public interface IUPnPDevice
    {
        /// <summary>
        /// Each DispId must match the COM type library, since calls are dispatched by id and not by
        /// name.
        /// </summary>
        [DispId(1610747814)]
        string UniqueDeviceName { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1610747814)][return: MarshalAs(UnmanagedType.BStr)] get; }
        //
        // Summary:
        //     PresentationURL specifies the URL location where UPnP device exposes a web interface
        //     for accessing the device "remotely"
        [DispId(1610747817)]
        string PresentationURL { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1610747817)][return: MarshalAs(UnmanagedType.BStr)] get; }
        //
        // Summary:
        //     ModelNumber is the "number", defined by the vendor, which identifies this model
        //     of device
        [DispId(1610747821)]
        string ModelNumber { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1610747821)][return: MarshalAs(UnmanagedType.BStr)] get; }
        //
        // Summary:
        //     SerialNumber is a further identifier of the device. It is normally used if the
        //     ModelNumber does not uniquely identify the particular device, e.g. some types
        //     of computers. It is the combination of the model number and the serial number
        //     which should be considered to uniquely identify the device.
        [DispId(1610747825)]
        string SerialNumber { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1610747825)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
