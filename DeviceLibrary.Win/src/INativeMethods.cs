using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DeviceLibrary.Win
{
    /// <summary>
    /// Abstraction over the Win32 SetupAPI, HID, file, window and library calls, so callers can
    /// substitute another implementation.
    /// </summary>
    public interface INativeMethods
    {
        /// <summary>
        /// Registers to receive the specified notifications for any of the interfaces classes specified in the 
        /// DEV_BROADCAST_DEVICEINTERFACE buffer.
        /// </summary>
        /// <param name="hwnd">Handle to the window or service that will receive device events for the devices specified in 
        /// the NotificationFilter parameter.</param>
        /// <param name="lpInterface">Pointer to a block of memory that contains the notification filter.</param>
        /// <param name="nFlags">Specifies whether hRecipient is a window or service handle.</param>
        /// <returns>If the function succeeds, it returns a device notification handle.</returns>
        IntPtr RegisterDeviceNotification(IntPtr hwnd, IntPtr lpInterface, int nFlags);

        /// <summary>
        /// Closes the specified device notification handle.
        /// </summary>
        /// <param name="hHandle">Device notification handle returned by the RegisterDeviceNotification function.</param>
        /// <returns>If the function succeeds, the return value is true.</returns>
        bool UnregisterDeviceNotification(IntPtr hHandle);

        /// <summary>
        /// Returns a device information set that contains all installed devices that match the specified criteria
        /// as were specified in the parameters.
        /// </summary>
        /// <param name="pClassGuid">GUID for a device setup class or a device interface class. These are user-defined values.</param>
        /// <param name="strEnumerator">Pointer to a NULL-terminated string that specifies:<br></br> A Plug and Play (PnP) 
        /// enumerator. It can contain just an enumerator name; for example, "PCI" or "USB".<br></br> A PnP device instance ID. 
        /// If you specify a device instance ID, Flags must include DIGCF_DEVICEINTERFACE.<br></br> If ClassGuid is a device 
        /// interface class, the operating system uses this value to select a subset of the interface class's members to return.</param>
        /// <param name="hParent">Handle of the top-level window to be used for a user interface that is associated with installing
        /// a device instance in the device information set. </param>
        /// <param name="nFlags">Flags that control the creation of the device information set.</param>
        IntPtr SetupDiGetClassDevs(ref Guid gClass, IntPtr strEnumerator, IntPtr hParent, int nFlags);

        /// <summary>
        /// Returns the device interface details element at the address specified by DeviceInterfaceDetailData.
        /// </summary>
        /// <param name="lpDeviceInfoSet">Handle to the device information set that contains the interface and its 
        /// underlying device. </param>
        /// <param name="oInterfaceData">Pointer to an SP_DEVICE_INTERFACE_DATA structure for the device interface 
        /// that will be queried.</param>
        /// <param name="lpDeviceInterfaceDetail">Pointer to a block of memory to get the returned SP_DEVICE_INTERFACE_DETAIL_DATA 
        /// structure. This parameter can be NULL when simply setting DeviceInterfaceDetailSize to zero to dynamically determine 
        /// the buffer size required for the interface details.</param>
        /// <param name="nDeviceInterfaceDetailDataSize">Specifies the size, in bytes, of the DeviceInterfaceDetailData buffer.</param>
        /// <param name="nRequiredSize">Optional. Receives the required size of the DeviceInterfaceDetailData buffer.</param>
        /// <param name="lpDeviceInfoData">Optional. Receives information about the device and its supporting device CoInstaller.</param>
        bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterfaceData,
                                                    IntPtr lpDeviceInterfaceDetailData, uint nDeviceInterfaceDetailDataSize,
                                                    ref uint nRequiredSize, IntPtr lpDeviceInfoData);

        // Overload.
        bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterfaceData,
                                            ref NativeMethods.DeviceInterfaceDetailData oDetailData, uint nDeviceInterfaceDetailDataSize,
                                            ref uint nRequiredSize, IntPtr lpDeviceInfoData);

        /// <summary>
        /// Returns a SP_DEVICE_INTERFACE_DATA structure that defines a device interface in a device information set.
        /// </summary>
        /// <param name="lpDeviceInfoSet">Handle to the device information set for which to return an SP_DEVICE_INTERFACE_DATA 
        /// structure.</param>
        /// <param name="nDeviceInfoData">Optional. Pointer to an SP_DEVINFO_DATA structure that specifies a device information 
        /// element in DeviceInfoSet. Use of this parameter causes the search for a matching interface to be limited to that device, 
        /// allowing multiple devices to exist with each supporting a common device interface class.</param>
        /// <param name="gClass">Pointer to a GUID that specifies the device interface class of the device interface to return. 
        /// This GUID can either be one of the system-defined device interface classes or a user-defined GUID.</param>
        /// <param name="nIndex">Index to the interface in DeviceInfoSet for which an SP_DEVICE_INTERFACE_DATA structure is to 
        /// be returned. To retrieve information on multiple device interfaces, first call SetupDiEnumDeviceInterfaces() 
        /// with MemberIndex = 0. Repeatedly call SetupDiEnumDeviceInterfaces() and increment the index to retrieve 
        /// information on all the interfaces. The function fails when no more interfaces are available, 
        /// and GetLastError() returns ERROR_NO_MORE_ITEMS.</param>
        /// <param name="oInterfaceData">Pointer to a caller-allocated buffer that contains, on successful return, an SP_DEVICE_ 
        /// INTERFACE_DATA structure that identifies an interface that meets the search parameters.</param>
        bool SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet, IntPtr nDeviceInfoData, ref Guid gClass,
                                         int nIndex, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterfaceData);

        /// <summary>
        /// Deletes a device information set and frees all associated memory.
        /// </summary>
        /// <param name="lpInfoSet">Handle to the device information set to delete.</param>
        /// <returns>Returns TRUE if the function succeeds, FALSE if otherwise.</returns>
        int SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

        /// <summary>
        /// Creates or opens a file, file stream, directory, physical disk, volume, console buffer, tape drive, 
        /// communications resource, mailslot, or named pipe. More information: MSDN Documentation
        /// </summary>
        /// <param name="strName">The name of the file or device to be created or opened.</param>
        /// <param name="nAccess">The requested access to the file or device, which can be summarized as read, 
        /// write, both or neither (zero).</param>
        /// <param name="nShareMode">The requested sharing mode of the file or device, which can be read, write, 
        /// both, delete, all of these, or none (refer to the following table). Access requests to attributes or 
        /// extended attributes are not affected by this flag.</param>
        /// <param name="lpSecurity">Pointer to a SECURITY_ATTRIBUTES structure that contains two separate but 
        /// related data members: an optional security descriptor, and a Boolean value that determines whether 
        /// the returned handle can be inherited by child processes. This parameter can be null.</param>
        /// <param name="nCreationFlags">An action to take on a file or device that exists or does not exist.</param>
        /// <param name="nAttributes">The file or device attributes and flags, FILE_ATTRIBUTE_NORMAL being the most 
        /// common default value for files.</param>
        /// <param name="lpTemplate">A valid handle to a template file with the GENERIC_READ access right. 
        /// The template file supplies file attributes and extended attributes for the file that is being created.</param>
        /// <returns>If the function succeeds, the return value is an open handle to the specified file, device, 
        /// named pipe, or mail slot. If the function fails, the return value is INVALID_HANDLE_VALUE.</returns>
        IntPtr CreateFile([MarshalAs(UnmanagedType.LPStr)]string strName, uint nAccess, uint nShareMode, IntPtr lpSecurity,
                             uint nCreationFlags, uint nAttributes, IntPtr lpTemplate);

        /// <summary>
        /// Writes data to the specified file or input/output (I/O) device. More information: MSDN Documentation
        /// </summary>
        /// <param name="hFile">A handle to the file or I/O device (for example, a file, file stream, physical disk, volume,
        /// console buffer, tape drive, socket, communications resource, mailslot, or 
        ///pipe).</param>
        /// <param name="lpBuffer">A pointer to the buffer containing the data to be written to the file or device.</param>
        /// <param name="nNumberOfBytesToWrite">The number of bytes to be written to the file or device.</param>
        /// <param name="lpNumberOfBytesWritten">A pointer to the variable that receives the number of bytes written when 
        /// using a synchronous hFile parameter.</param>
        /// <param name="ol">A pointer to an OVERLAPPED structure is required if the hFile parameter was opened with 
        /// FILE_FLAG_OVERLAPPED, otherwise it can be null.</param>
        /// <returns>If the function succeeds, the return value is TRUE.</returns>
        bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr ol);

        /// <summary>
        /// Reads data from the specified file or input/output (I/O) device. Reads occur at the position 
        /// specified by the file pointer if supported by the device.This function is designed for both 
        /// synchronous and asynchronous operation. More information: MSDN Documentation
        /// </summary>
        /// <param name="hFile">A handle to the device (for example, a file, file stream, physical disk, volume, console 
        /// buffer, tape drive, socket, communications resource, mailslot, or pipe).</param>
        /// <param name="lpBuffer">A pointer to the buffer that receives the data read from a file or device.</param>
        /// <param name="nNumberOfBytesToRead">The maximum number of bytes to be read.</param>
        /// <param name="lpNumberOfBytesRead">A pointer to the variable that receives the number of bytes read when 
        /// using a synchronous hFile parameter.</param>
        /// <param name="ol">A pointer to an OVERLAPPED structure is required if the hFile parameter was 
        /// opened with FILE_FLAG_OVERLAPPED, otherwise it can be null.</param>
        bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr ol);

        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        /// <param name="hFile">A valid handle to an open object.</param>
        /// <returns>If the function succeeds, the return value is nonzero.</returns>
        int CloseHandle(IntPtr hFile);

        /// <summary>
        /// Retrieves a pointer to the specified PHIDP_PREPARSED_DATA structure. The parsed form of the data can be used at a
        /// later time to retrieve the top-level collection's HidP_Caps and individual value capabilities.
        /// </summary>
        /// <param name="hFile">Indicates an opaque handle to a top-level collection that the caller can obtain from a SetupApi 
        /// call by calling SetupDiGetDeviceInterfaceDetail.</param>
        bool HidD_GetPreparsedData(IntPtr hFile, ref IntPtr lpData);

        /// <summary>
        /// Releases the resources that are associated with the specified PHIDP_PREPARSED_DATA structure.
        /// </summary>
        /// <param name="pData">Indicates a pointer to a caller-allocated buffer that the system returns as a PHIDP_PREPARSED_DATA 
        /// structure.</param>
        /// <returns>If the function succeeds, the return value is true.</returns>
        bool HidD_FreePreparsedData(ref IntPtr pData);

        /// <summary>
        /// Obtains HID device capabilities.
        /// </summary>
        /// <param name="lpData">Specifies a buffer allocated by the caller to contain the information that the HidD_GetPreparsedData function returns as a 
        /// PHIDP_PREPARSED_DATA structure.</param>
        /// <param name="oCaps">Specifies a pointer to a caller-allocated HIDP_CAPS structure to contain the information listed in HIDP_CAPS. 
        /// The caller must limit its access to this buffer, as described in Remarks.*</param>
        int HidP_GetCaps(IntPtr lpData, ref NativeMethods.HidCaps oCaps);

        /// <summary>
        /// Gets the attributes of a specified top-level collection.
        /// </summary>
        /// <param name="hidDeviceObject">Specifies an open handle to the top-level collection. To retrieve this handle, 
        /// call CreateFile or SetupDiGetDeviceInterfaceDetail.</param>
        /// <param name="attributes">Specifies a caller-allocated buffer that the routine returns the HIDD_ATTRIBUTES structure
        /// in.</param>
        /// <returns>If the function succeeds, the return value is true.</returns>
        bool HidD_GetAttributes(IntPtr hidDeviceObject, ref NativeMethods.HIDD_ATTRIBUTES attributes);

        /// <summary>
        /// Returns a top-level collection's embedded string.
        /// </summary>
        /// <param name="hidDeviceObject">Specifies an open handle to a top-level collection. The caller can retrieve this handle 
        /// by calling SetupDiGetDeviceInterfaceDetail or CreateFile.</param>
        string HidD_GetProductString(IntPtr hidDeviceObject);

        /// <summary>
        /// Sends the specified buffer to the top-level collection for the HID device that the hidDeviceObject handle 
        /// accesses and returns true if the device supports the specified feature report.
        /// </summary>
        /// <param name="hidDeviceObject">Indicates an open handle to a top-level collection. To retrieve this value, call 
        /// SetupDiGetDeviceInterfaceDetail or CreateFile.</param>
        /// <param name="lpReportBuffer">Specifies a pointer to the buffer that contains the report to send to the device.</param>
        /// <param name="reportBufferLength">Specifies the length, in bytes, of the report that the routine writes to the buffer.</param>
        /// <returns>If the device supports the report, the return value is true.</returns>
        bool HidD_SetFeature(IntPtr hidDeviceObject, byte[] lpReportBuffer, int reportBufferLength);

        /// <summary>
        /// Cancels all pending input and output (I/O) operations that are issued by the calling thread for 
        /// the specified file handle. The function does not cancel I/O operations that other threads 
        /// issue for a file handle.
        /// </summary>
        /// <param name="hFile">A handle to the file.</param>
        /// <param name="lpOverlapped">A pointer to an OVERLAPPED structure. If this parameter is NULL,
        /// all I/O requests are canceled for the calling thread.
        /// </param>
        bool CancelIoEx(IntPtr hFile, IntPtr lpOverlapped);


        /// <summary>
        /// The returned class atom is zero on failure.
        /// </summary>
        ushort RegisterClassW([In] ref NativeMethods.WNDCLASS lpWndClass);

        /// <summary>
        /// The class name must refer to a class already registered with RegisterClassW.
        /// </summary>
        IntPtr CreateWindowExW(uint dwExStyle, [MarshalAs(UnmanagedType.LPWStr)] string lpClassName,
            [MarshalAs(UnmanagedType.LPWStr)] string lpWindowName, uint dwStyle, int x, int y, int nWidth,
            int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        bool DestroyWindow(IntPtr hWnd);

        /// <summary>
        /// Each successful load should be balanced by FreeLibrary.
        /// </summary>
        IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Returns IntPtr.Zero when the procedure is not exported.
        /// </summary>
        IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        bool FreeLibrary(IntPtr hModule);

    }
}
