using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenlaVia.Device.Scsi
{
    /// <summary>
    /// A SCSI pass-through request with its data buffer, in the layout IOCTL_SCSI_PASS_THROUGH
    /// takes.
    /// </summary>
    internal class Sptw
    {
        internal ScsiPassThroughBuffered Buffered;

        internal Sptw(ScsiCommandCode code, DataDirection direction, uint length)
        {
            Buffered.Spt.Length = (ushort)Marshal.SizeOf<ScsiPassThrough>();
            // The opcode's group (its top three bits) sets the CDB length: group 0 takes 6 bytes,
            // the others used here (READ CAPACITY, READ/WRITE (10), the vendor commands) take 10.
            Buffered.Spt.CommandDescriptorBlockLength = ((byte)code >> 5) == 0 ? (byte)6 : (byte)10;
            Buffered.Spt.DataIn = (byte)direction;
            Buffered.Spt.DataTransferLength = length;
            Buffered.Spt.TimeOutValue = 10;
            Buffered.Spt.DataBufferOffset = Marshal.OffsetOf<ScsiPassThroughBuffered>(nameof(ScsiPassThroughBuffered.Buffer));
            Buffered.Spt.Cdb = new byte[16];
            Buffered.Spt.Cdb[0] = (byte)code;
            Buffered.Buffer = new byte[64 * 1024];
        }

        internal byte[] Cdb => Buffered.Spt.Cdb;

        internal byte[] GetDataBuffer()
        {
            return Buffered.Buffer;
        }
    }

    internal class ScsiCommand
    {
        internal Sptw Sptw;

        internal ScsiCommand(ScsiCommandCode code, DataDirection direction, uint length)
        {
            Sptw = new Sptw(code, direction, length);
        }
    }

    /// <summary>
    /// A 10-byte read or write CDB: the logical block address in bytes 2-5 and the block count in
    /// bytes 7-8, big-endian, for blocks of 512 bytes.
    /// </summary>
    internal class ScsiBlockCommand : ScsiCommand
    {
        internal ScsiBlockCommand(ScsiCommandCode code, DataDirection direction) : base(code, direction, 0)
        {
        }

        internal void SetBounds(uint lba, uint sectors)
        {
            var cdb = Sptw.Cdb;
            cdb[2] = (byte)(lba >> 24);
            cdb[3] = (byte)(lba >> 16);
            cdb[4] = (byte)(lba >> 8);
            cdb[5] = (byte)lba;
            cdb[7] = (byte)(sectors >> 8);
            cdb[8] = (byte)sectors;
            Sptw.Buffered.Spt.DataTransferLength = sectors * 512;
        }
    }

    /// <summary>
    /// READ CAPACITY (10): the last block address and the block length, both big-endian.
    /// </summary>
    internal class ScsiCapacityCommand : ScsiCommand
    {
        internal ScsiCapacityCommand() : base(ScsiCommandCode.ReadCapacity, DataDirection.SCSI_IOCTL_IN, 8)
        {
        }

        /// <summary>
        /// The medium's size in MiB.
        /// </summary>
        internal float Capacity()
        {
            var data = Sptw.GetDataBuffer();
            ulong lastBlock = (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
            ulong blockLength = (uint)(data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7]);
            return (lastBlock + 1) * blockLength / (1024f * 1024f);
        }
    }

    /// <summary>
    /// The prepared commands of a SCSI device, one for each ScsiCommandCode.
    /// </summary>
    internal class ScsiDevice
    {
        protected readonly ScsiCommand Inquiry = new ScsiCommand(ScsiCommandCode.Inquiry, DataDirection.SCSI_IOCTL_IN, 64);
        protected readonly ScsiCapacityCommand ReadCapacity = new ScsiCapacityCommand();
        protected readonly ScsiBlockCommand Read10 = new ScsiBlockCommand(ScsiCommandCode.Read10, DataDirection.SCSI_IOCTL_IN);
        protected readonly ScsiBlockCommand Write10 = new ScsiBlockCommand(ScsiCommandCode.Write10, DataDirection.SCSI_IOCTL_OUT);
        protected readonly ScsiCommand CdromIdentify = new ScsiCommand(ScsiCommandCode.CdromIdentify, DataDirection.SCSI_IOCTL_IN, 64);
        protected readonly ScsiBlockCommand CdromProgram = new ScsiBlockCommand(ScsiCommandCode.CdromProgram, DataDirection.SCSI_IOCTL_OUT);
        protected readonly Dictionary<ScsiCommandCode, ScsiCommand> Commands;

        internal ScsiDevice()
        {
            Commands = new Dictionary<ScsiCommandCode, ScsiCommand>
            {
                { ScsiCommandCode.Inquiry, Inquiry },
                { ScsiCommandCode.ReadCapacity, ReadCapacity },
                { ScsiCommandCode.Read10, Read10 },
                { ScsiCommandCode.Write10, Write10 },
                { ScsiCommandCode.CdromIdentify, CdromIdentify },
                { ScsiCommandCode.CdromErase, new ScsiCommand(ScsiCommandCode.CdromErase, DataDirection.SCSI_IOCTL_DATA_UNSPECIFIED, 0) },
                { ScsiCommandCode.CdromProgram, CdromProgram },
                { ScsiCommandCode.CdromReload, new ScsiCommand(ScsiCommandCode.CdromReload, DataDirection.SCSI_IOCTL_DATA_UNSPECIFIED, 0) },
            };
        }
    }
}
