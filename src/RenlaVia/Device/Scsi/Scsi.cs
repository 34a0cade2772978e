/*
 * Defines the constants and marshalled layouts for sending SCSI commands through the Windows
 * IOCTL_SCSI_PASS_THROUGH control code. These are the transfer direction, two control codes,
 * command opcodes, and the pass-through header followed by a 64 KB data buffer.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace RenlaVia.Device.Scsi
{
    internal enum DataDirection
    {
        SCSI_IOCTL_OUT = 0,
        SCSI_IOCTL_IN = 1,
        SCSI_IOCTL_DATA_UNSPECIFIED = 2
    }
    internal enum IoctlCodes
    {
        IOCTL_SCSI_PASS_THROUGH = 0x04D004,
        IOCTL_STORAGE_EJECT_MEDIA = 0x2D4808
    }
    internal enum ScsiCommandCode : byte
    {
        Inquiry = 0x12,
        ReadCapacity = 0x25,
        Read6 = 0x08,
        Read10 = 0x28,
        Write10 = 0x2A,
        CdromIdentify = 0xF0,
        CdromErase  = 0xF1,
        CdromProgram = 0xF2,
        CdromReload = 0xF3
    }
    internal struct ScsiPassThrough
    {
        internal ushort Length;
        internal byte SCSIStatus;
        internal byte PathID;
        internal byte TargetID;
        internal byte LogicalUnitNumber;
        internal byte CommandDescriptorBlockLength;
        internal byte SenseInfoLength;
        internal byte DataIn;
        internal uint DataTransferLength;
        internal uint TimeOutValue;
        /// <summary>
        /// Pointer-sized, so the header's size and field offsets differ between 32-bit and 64-bit
        /// processes.
        /// </summary>
        internal IntPtr DataBufferOffset;
        internal uint SenseInfoOffset;
        /// <summary>
        /// The marshaller copies a fixed 16 bytes. CommandDescriptorBlockLength says how many of
        /// them form the command.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        internal byte[] Cdb;
    }
    internal struct ScsiPassThroughBuffered
    {
        internal ScsiPassThrough Spt;
        /// <summary>
        /// This is a pointer-sized gap between the header and Buffer, so any offset into this
        /// struct, such as DataBufferOffset, must count it.
        /// </summary>
        internal UIntPtr Filler;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64 * 1024)]
        internal byte[] Buffer;
    }
}
