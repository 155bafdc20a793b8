/*
 * Declares the Win32 constants, flags, power status struct and user32/kernel32 imports used by the
 * window menu and power code. The members here add no logic of their own.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BluetoothUtility.Win.Source
{
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:FieldNamesMustNotContainUnderscore",
        Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1311:StaticReadonlyFieldsMustBeginWithUpperCaseLetter",
        Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1300:ElementMustBeginWithUpperCaseLetter",
        Justification = "Reviewed. Suppression is OK here.")]
    internal static class NativeMethods
    {
        // System menu constants
        internal const int WmSysCommand = 0x112;
        /// <summary>
        /// MfEnabled, MfString and MfUnchecked are zero, so OR-ing them into flags changes nothing;
        /// they only name the default.
        /// </summary>
        internal const int MfEnabled = 0x00000000;
        internal const int MfGrayed = 0x00000001;
        internal const int MfSeparator = 0x00000800;
        /// <summary>
        /// With MfByPosition, the position argument is a zero-based index rather than a command id.
        /// </summary>
        internal const int MfByPosition = 0x00000400;
        internal const int MfString = 0x00000000;
        internal const int MfChecked = 0x00000008;
        internal const int MfUnchecked = 0x00000000;

        // ShowWindow constants
        internal const int SwHide = 0;
        internal const int SwShowNormal = 1;
        internal const int SwShowMinimized = 2;
        internal const int SwShowMaximized = 3;
        internal const int SwShowNoActivate = 4;
        internal const int SwRestore = 9;
        internal const int SwShowDefault = 10;

        /// <summary>
        /// The values match the ES_* flags of SetThreadExecutionState, so they can be OR-ed
        /// together in one call.
        /// </summary>
        [Flags]
        internal enum ExecutionState : uint
        {
            EsAwaymodeRequired = 0x00000040,
            EsContinuous = 0x80000000,
            EsDisplayRequired = 0x00000002,
            EsSystemRequired = 0x00000001
        }

        /// <summary>
        /// Field order and sizes mirror SYSTEM_POWER_STATUS, four bytes and then two 32-bit ints,
        /// and sequential layout keeps that order so kernel32 fills the fields correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SystemPowerStatus
        {
            public readonly byte ACLineStatus;
            public readonly byte BatteryFlag;
            public readonly byte BatteryLifePercent;
            public readonly byte Reserved1;
            /// <summary>
            /// Seconds of battery left, or -1 when unknown.
            /// </summary>
            public readonly int BatteryLifeTime;
            public readonly int BatteryFullLifeTime;
        }

        /// <summary>
        /// With bRevert false, this returns a handle to a copy of the window menu that can be
        /// changed; with true, it resets the menu to the default.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, int wIdNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool ModifyMenu(IntPtr hMenu, int wPosition, int wFlags, int wIdNewItem, string lpNewItem);

        [DllImport("user32.dll", EntryPoint = "RemoveMenu")]
        internal static extern bool RemoveMenu(IntPtr hMenu, int wPosition, int wFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        internal static extern bool GetSystemPowerStatus([In, Out] ref SystemPowerStatus systemPowerStatus);        

        /// <summary>
        /// The reason text appears on the shutdown screen for the given window. The call fails
        /// unless that window belongs to the calling thread.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] string reason);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

        /// <summary>
        /// Returns the previous state, or zero when the call fails.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);
    }
}
