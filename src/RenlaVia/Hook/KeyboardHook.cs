using System;
using System.Runtime.InteropServices;
using RenlaVia.Utils;

namespace RenlaVia.Hook
{
    /// <summary>
    /// Global low-level keyboard hook (WH_KEYBOARD_LL). A handler that sets Handled keeps the key
    /// from the other applications.
    /// </summary>
    internal class KeyboardHook : LowLevelHook
    {
        /// <summary>
        /// Win32 virtual-key codes.
        /// </summary>
        internal enum VKeys
        {
            /// <summary>
            /// Only the keys the program reacts to are named here.
            /// </summary>
            KEY_1 = 0x31,
            KEY_2 = 0x32,
            KEY_3 = 0x33,
            KEY_4 = 0x34,
            KEY_6 = 0x36,
            KEY_7 = 0x37,
            KEY_E = 0x45,
            KEY_W = 0x57,
            F3 = 0x72,
            F4 = 0x73,
        }

        internal class HookEventArgs : EventArgs
        {
            internal VKeys Key { get; }
            internal bool Control { get; }
            internal bool Handled { get; set; }

            internal HookEventArgs(VKeys key, bool control)
            {
                Key = key;
                Control = control;
            }
        }

        internal delegate void KeyboardHookCallback(object sender, HookEventArgs e);

        internal event KeyboardHookCallback KeyDown;
        internal event KeyboardHookCallback KeyUp;

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_SYSKEYUP = 0x105;
        private const int VK_CONTROL = 0x11;

        internal KeyboardHook() : base(WH_KEYBOARD_LL)
        {
        }

        protected override bool OnMessage(int message, IntPtr lParam)
        {
            // The first field of KBDLLHOOKSTRUCT is the virtual-key code. Keys not listed in VKeys
            // still arrive, as unnamed values.
            var key = (VKeys)Marshal.ReadInt32(lParam);
            // The high bit of GetKeyState means the key is down at this point in the input stream.
            var args = new HookEventArgs(key, (NativeMethods.GetKeyState(VK_CONTROL) & 0x8000) != 0);
            if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
                KeyDown?.Invoke(this, args);
            else if (message == WM_KEYUP || message == WM_SYSKEYUP)
                KeyUp?.Invoke(this, args);
            // Handled can be set by a KeyDown or a KeyUp handler. Any other message gives false,
            // so it passes on.
            return args.Handled;
        }
    }
}
