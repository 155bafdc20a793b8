/*
 * Contract for a device reached through a COM port and identified by vendor and product IDs. Open
 * takes a callback, and Close ends the session. Commands switch hospitality mode and Bluetooth and
 * manage the maximum volume. SerialCommandExecuted is the event for executed commands.
 */
using System;
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Win.Serial
{
    interface ISerialInteraction
    {
        event EventHandler<SerialCommandEventArgs> SerialCommandExecuted;

        short VendorId { get; set; }

        short ProductId { get; set; }

        string ComPort { get; set; }

        bool Open(Action<ISerialInteraction> callback);

        void Close();

        void EnterHospitalityMode();

        void ExitHospitalityMode();

        void SetMaxVolume();

        void SetMaxVolume(int value);

        int GetMaxVolume();

        void ResetMaxVolume();

        void EnableBluetooth();

        void DisableBluetooth();
    }
}
