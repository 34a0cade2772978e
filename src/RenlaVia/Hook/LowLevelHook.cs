using System;
using RenlaVia.Utils;

namespace RenlaVia.Hook
{
    /// <summary>
    /// A global low-level Windows hook. Install it on a thread with a message loop.
    /// </summary>
    internal abstract class LowLevelHook
    {
        private readonly int hookId;
        // Kept in a field so the collector does not free the callback while Windows holds it.
        private NativeMethods.HookProc proc;
        private IntPtr hook = IntPtr.Zero;

        protected LowLevelHook(int hookId)
        {
            this.hookId = hookId;
        }

        internal void Install()
        {
            if (hook != IntPtr.Zero)
                return;
            proc = HookCallback;
            hook = NativeMethods.SetWindowsHookEx(hookId, proc, NativeMethods.GetModuleHandle("user32"), 0);
        }

        /// <summary>
        /// Handles one message of the hook; true keeps it from the other applications.
        /// </summary>
        protected abstract bool OnMessage(int message, IntPtr lParam);

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && OnMessage(wParam.ToInt32(), lParam))
                return (IntPtr)1;
            return NativeMethods.CallNextHookEx(hook, nCode, wParam, lParam);
        }
    }
}
