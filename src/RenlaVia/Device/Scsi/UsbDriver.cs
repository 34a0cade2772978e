using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RenlaVia.Utils;

namespace RenlaVia.Device.Scsi
{
    /// <summary>
    /// Sends SCSI pass-through requests to a drive (e.g. "E:") through DeviceIoControl.
    /// </summary>
    internal class UsbDriver
    {
        private SafeFileHandle handle;
        private int error;

        internal bool Connect(string drive)
        {
            // Any earlier handle is closed first, so a failed Connect leaves only the invalid
            // handle.
            Disconnect();
            // TrimEnd lets "E:" and "E:\" open the same volume path.
            handle = NativeMethods.CreateFile(@"\\.\" + drive.TrimEnd('\\'), NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, 0x3,
                IntPtr.Zero, 0x3, 0, IntPtr.Zero);
            // Read straight after CreateFile so the error belongs to that call.
            error = Marshal.GetLastWin32Error();
            return !handle.IsInvalid;
        }

        internal void Disconnect()
        {
            handle?.Dispose();
            handle = null;
        }

        internal void Eject()
        {
            Control(IoctlCodes.IOCTL_STORAGE_EJECT_MEDIA, IntPtr.Zero, 0);
        }

        internal bool Ioctl(Sptw sptw)
        {
            // The same block serves as input and output, so the driver's results land where the
            // request was.
            int size = Marshal.SizeOf<ScsiPassThroughBuffered>();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // False because the block fresh from AllocHGlobal holds nothing to free.
                Marshal.StructureToPtr(sptw.Buffered, buffer, false);
                if (!Control(IoctlCodes.IOCTL_SCSI_PASS_THROUGH, buffer, size))
                    return false;
                // Copied back only on success; after a failure Buffered still holds the request as
                // sent.
                sptw.Buffered = Marshal.PtrToStructure<ScsiPassThroughBuffered>(buffer);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private bool Control(IoctlCodes code, IntPtr buffer, int size)
        {
            // Without a connected handle this fails without touching the error code.
            if (handle == null || handle.IsInvalid)
                return false;
            bool done = NativeMethods.DeviceIoControl(handle, (uint)code, buffer, (uint)size, buffer, (uint)size, out _, IntPtr.Zero);
            error = done ? 0 : Marshal.GetLastWin32Error();
            return done;
        }

        /// <summary>
        /// The Win32 error of the last failed call, 0 after a success.
        /// </summary>
        internal int GetError()
        {
            return error;
        }
    }
}
