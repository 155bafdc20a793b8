namespace BluetoothUtility.ResourceLibrary
{
    /// <summary>
    /// Messenger tokens.
    /// </summary>
    public enum MessengerTokens
    {
        /// <summary>
        /// The device found.
        /// </summary>
        DeviceFound,

        /// <summary>
        /// The device lost.
        /// </summary>
        DeviceLost,

        /// <summary>
        /// The device updated.
        /// </summary>
        DeviceUpdated,

        /// <summary>
        /// The manual mode switch request.
        /// </summary>
        ManualModeSwitchRequest,

        /// <summary>
        /// The eject device.
        /// </summary>
        EjectDevice,

        /// <summary>
        /// The check firmware available.
        /// </summary>
        CheckFirmwareAvailable,

        /// <summary>
        /// The close message box.
        /// </summary>
        CloseMessageBox,

        /// <summary>
        /// The force lost device.
        /// </summary>
        ForceLostDevice,

        /// <summary>
        /// The change menu state.
        /// </summary>
        ChangeMenuState,

        /// <summary>
        /// The clear paired list.
        /// </summary>
        ClearPairedList,

        /// <summary>
        /// The firmware update failed.
        /// </summary>
        FirmwareUpdateFailed,

        /// <summary>
        /// The update device state without refreshing the view.
        /// </summary>
        UpdateDeviceStateDontRefresh
    }
}
