/*
 * Read-only USB identity; vendor and product IDs are signed 16-bit, so IDs above 32767 can only be
 * held as negative numbers.
 */
using System;
using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IUsbDeviceInterface : IDeviceInterface, INotifyPropertyChanged
    {
        Int16 VendorId { get; }
        Int16 ProductId { get; }
        string LocationId { get; }
        string ProductString { get; }
    }
}
