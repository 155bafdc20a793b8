/*
 * Plain holder for a Bluetooth device's name and MAC address, both null until assigned.
 */
using DeviceLibrary.Core;

namespace DeviceLibrary.Core.Models
{
    public class BluetoothModel
    {
        public string BluetoothDeviceName;
        public string BluetoothMacAddress;
    }
}
