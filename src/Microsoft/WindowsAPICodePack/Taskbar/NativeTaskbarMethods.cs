/*
 * Interop definitions for taskbar thumbnail buttons: a sequential struct laid out like the native
 * button record, and flag enums for its mask, its options and tab properties.
 */
using System;
using System.Runtime.InteropServices;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    #region Structs

    /// <summary>
    /// CharSet.Auto marshals Tip as a wide string on Windows NT-based systems, so the struct
    /// matches the Unicode layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct ThumbButton
    {
        internal const int Clicked = 0x1800;

        /// <summary>
        /// U4 fixes the enum as a 4-byte unsigned field in the native layout; Flags below is
        /// marshalled the same way.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        internal ThumbButtonMask Mask;
        internal uint Id;
        internal uint Bitmap;
        internal IntPtr Icon;

        // 260 = max length of tooltip before truncated
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string Tip;

        [MarshalAs(UnmanagedType.U4)]
        internal ThumbButtonOptions Flags;
    }

    #endregion

    #region Enums

    [Flags]
    internal enum SetTabPropertiesOption
    {
        None = 0x0,
        UseAppThumbnailAlways = 0x1,
        UseAppThumbnailWhenActive = 0x2,
        UseAppPeekAlways = 0x4,
        UseAppPeekWhenActive = 0x8
    }

    internal enum ThumbButtonMask
    {
        Bitmap = 0x0001,
        Icon = 0x0002,
        Tooltip = 0x0004,
        THB_FLAGS = 0x0008
    }

    [Flags]
    internal enum ThumbButtonOptions
    {
        /// <summary>
        /// Enabled is zero, so it means the absence of the other flags rather than a bit to test.
        /// </summary>
        Enabled = 0x0000,
        Disabled = 0x0001,
        DismissOnClick = 0x0002,
        NoBackground = 0x0004,
        Hidden = 0x0008,
        NonInteractive = 0x0010
    }

    #endregion
}
