using System;
using System.Runtime.InteropServices;
using RenlaVia.Utils;

namespace RenlaVia.Hook
{
    /// <summary>
    /// Global low-level mouse hook (WH_MOUSE_LL). Install it on a thread with a message loop.
    /// </summary>
    internal class MouseHook
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int x;
            public int y;
        }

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

        // Kept in a field so the collector does not free the callback while Windows holds it.
        private NativeMethods.HookProc proc;
        private IntPtr hook = IntPtr.Zero;

        internal void Install()
        {
            if (hook != IntPtr.Zero)
                return;
            proc = HookCallback;
            hook = NativeMethods.SetWindowsHookEx(WH_MOUSE_LL, proc, NativeMethods.GetModuleHandle("user32"), 0);
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var mouseStruct = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                int msg = wParam.ToInt32();
                if (msg == WM_MOUSEMOVE)
                    MouseMove?.Invoke(mouseStruct);
                else if (msg == WM_LBUTTONDOWN)
                    LeftButtonDown?.Invoke(mouseStruct);
            }
            return NativeMethods.CallNextHookEx(hook, nCode, wParam, lParam);
        }
    }
}
