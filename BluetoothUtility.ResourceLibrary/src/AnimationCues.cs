namespace BluetoothUtility.ResourceLibrary
{
    /// <summary>
    /// Animation Cues.
    /// </summary>
    public enum AnimationCues
    {
        /// <summary>
        /// The dashboard created.
        /// </summary>
        DashboardCreated,

        /// <summary>
        /// The dashboard animation begin.
        /// </summary>
        DashboardAnimationBegin,

        /// <summary>
        /// The dashboard animation complete.
        /// </summary>
        DashboardAnimationComplete,

        /// <summary>
        /// The dashboard ended.
        /// </summary>
        DashboardEnded,

        /// <summary>
        /// The kill dashboard.
        /// </summary>
        KillDashboard,

        /// <summary>
        /// Tab has been switched.
        /// </summary>
        TabSwitched,

        /// <summary>
        /// Display name has changed.
        /// </summary>
        DisplayNameAnimationBegin,

        /// <summary>
        /// MAC address has changed.
        /// </summary>
        MacAddressAnimationBegin,

        /// <summary>
        /// Paired list has changed.
        /// </summary>
        PairedDevicesAnimationBegin,

        /// <summary>
        /// Serial number has changed.
        /// </summary>
        SerialNumberAnimationBegin,

        /// <summary>
        /// Firmware progress enter.
        /// </summary>
        FirmwareProgressEnter,

        /// <summary>
        /// Firmware progress leave.
        /// </summary>
        FirmwareProgressLeave,

        /// <summary>
        /// Blink the faceplate.
        /// </summary>
        BlinkFaceplateAnimation,

        /// <summary>
        /// Stop blinking the faceplate.
        /// </summary>
        UnblinkFaceplateAnimation
    }
}
