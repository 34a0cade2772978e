/*
 * Pairs an enum of target operating systems, numbered 0 to 5 with 0xFF for None, with the shell's
 * SHFILEINFO layout. Its two strings marshal as fixed 260-character and 80-character buffers.
 */
using System.Runtime.InteropServices;
using System;

namespace RenlaVia.Model
{
    internal enum AdaptOS
    {
        Windows = 0x00,
        MacOS = 0x01,
        Linux = 0x02,
        Android = 0x03,
        IOS = 0x04,
        Harmony = 0x05,
        None = 0xFF,
    }
    internal struct SHFILEINFO
    {
        internal IntPtr hIcon;
        internal IntPtr iIcon;
        internal uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        internal string szTypeName;
    }
}
