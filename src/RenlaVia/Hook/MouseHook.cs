using System;
using System.Runtime.InteropServices;

namespace RenlaVia.Hook
{
    /// <summary>
    /// Global low-level mouse hook (WH_MOUSE_LL).
    /// </summary>
    internal class MouseHook : LowLevelHook
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The field order must match the Win32 MSLLHOOKSTRUCT, because PtrToStructure copies by
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        internal delegate void MouseHookCallback(MSLLHOOKSTRUCT mouseStruct);

        internal event MouseHookCallback MouseMove;
        internal event MouseHookCallback LeftButtonDown;

        private const int WH_MOUSE_LL = 14;
        private const int WM_MOUSEMOVE = 0x200;
        private const int WM_LBUTTONDOWN = 0x201;

        internal MouseHook() : base(WH_MOUSE_LL)
        {
        }

        protected override bool OnMessage(int message, IntPtr lParam)
        {
            // Handlers get a copy of the struct, so changing it alters nothing that Windows sees.
            var mouseStruct = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            if (message == WM_MOUSEMOVE)
                MouseMove?.Invoke(mouseStruct);
            else if (message == WM_LBUTTONDOWN)
                LeftButtonDown?.Invoke(mouseStruct);
            // Mouse input is never swallowed; other applications always get it.
            return false;
        }
    }
}
