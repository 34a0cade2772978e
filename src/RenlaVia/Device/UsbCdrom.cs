/*
 * Wraps a single UsbDriver and runs SCSI commands from the base class's Commands table through its
 * Ioctl call. Reads, writes and programming move data in chunks: each chunk sets the bounds on its
 * command object and then executes it. Data passes through that command's own data buffer, so a
 * chunk must be copied out or in before the next one replaces it. Read also dumps every chunk to
 * the console as hex and ASCII.
 */
using RenlaVia.Device.Scsi;
using System;
using System.Diagnostics;

namespace RenlaVia.Device
{
  class UsbCdrom : ScsiDevice
  {
    /// <summary>
    /// Connect, Disconnect, Eject and every Execute act through this one driver instance.
    /// </summary>
    UsbDriver usb = new UsbDriver();

    internal bool Connect(string drive)
    {
      return usb.Connect(drive);
    }

    internal void Disconnect()
    {
      usb.Disconnect();
    }

    internal void Eject()
    {
      usb.Eject();
    }

    internal bool Execute(ScsiCommandCode code)
    {
      // Passes the Sptw of the command object stored under code in the Commands table to Ioctl,
      // and returns Ioctl's success flag.
      return usb.Ioctl(Commands[code].Sptw);
    }

    internal byte[] Read(uint lba, uint sectors)
    {
      // Requests are split into chunks of at most 64 sectors (32768 bytes); a 150-sector read
      // becomes 64, 64 and 22. A chunk that fails to read makes the whole read null.
      byte[] buffer = new byte[sectors * 512];
      // Byte position in the result buffer, which advances by 512 per sector, so chunk two of a
      // 150-sector read lands at 32768.
      uint offset = 0;
      while (sectors > 0)
      {
        uint sects = sectors >= 64 ? 64 : sectors;
        uint bytes = sects * 512;
        // SetBounds must come before Execute, because Execute sends this same Read10 object's
        // Sptw.
        Read10.SetBounds(lba, sects);
        if (Execute(ScsiCommandCode.Read10) == false)
        {
          Trace.WriteLine($"Error Ioctl: 0x{usb.GetError():X8}");
          return null;
        }
        // Taken straight after Execute, because the next chunk's Execute reuses this buffer.
        byte[] data = Read10.Sptw.GetDataBuffer();
        Array.Copy(data, 0, buffer, offset, bytes);
        PrintData(lba, sects, data);
        lba += sects;
        sectors -= sects;
        offset += bytes;
      }
      return buffer;
    }

    internal bool Write(uint lba, uint sectors, byte[] data)
    {
      uint offset = 0;
      byte[] buffer = Write10.Sptw.GetDataBuffer();
      while (sectors > 0)
      {
        uint sects = sectors >= 64 ? 64 : sectors;
        uint bytes = sects * 512;
        // Copies this chunk's slice of data into the shared Write10 buffer. For 100 sectors, chunk
        // one takes data[0..32768) at lba and chunk two takes 18432 bytes for 36 sectors at
        // lba+64.
        Array.Copy(data, offset, buffer, 0, bytes);
        Write10.SetBounds(lba, sects);
        // A failed chunk is traced and ends the write with false.
        if (Execute(ScsiCommandCode.Write10) == false)
        {
          Trace.WriteLine($"Error Ioctl: 0x{usb.GetError():X8}");
          return false;
        }
        lba += sects;
        sectors -= sects;
        offset += bytes;
      }
      return true;
    }
    internal byte[] DevInquiry()
    {
      byte[] buffer = new byte[64];
      Execute(ScsiCommandCode.Inquiry);
      // Execute's result is not checked, so the first 64 bytes of the Inquiry buffer are copied
      // either way.
      Array.Copy(Inquiry.Sptw.GetDataBuffer(), 0, buffer, 0, 64);
      return buffer;
    }

    internal float DevCapacity()
    {
      Execute(ScsiCommandCode.ReadCapacity);
      // The value is whatever ReadCapacity.Capacity() computes from the executed command.
      return ReadCapacity.Capacity();
    }

    internal byte[] Identify()
    {
      byte[] buffer = new byte[64];
      Execute(ScsiCommandCode.CdromIdentify);
      Array.Copy(CdromIdentify.Sptw.GetDataBuffer(), 0, buffer, 0, 64);
      return buffer;
    }

    internal void Erase()
    {
      Execute(ScsiCommandCode.CdromErase);
    }

    internal bool Program(uint lba, uint sectors, byte[] data)
    {
      uint offset = 0;
      // Uses the same chunked copy-then-execute loop as Write, with the CdromProgram command and
      // buffer.
      byte[] buffer = CdromProgram.Sptw.GetDataBuffer();
      while (sectors > 0)
      {
        uint sects = sectors >= 64 ? 64 : sectors;
        uint bytes = sects * 512;
        Array.Copy(data, offset, buffer, 0, bytes);
        CdromProgram.SetBounds(lba, sects);
        if (Execute(ScsiCommandCode.CdromProgram) == false)
        {
          Trace.WriteLine($"Error Ioctl: 0x{usb.GetError():X8}");
          return false;
        }
        lba += sects;
        sectors -= sects;
        offset += bytes;
      }
      return true;
    }

    internal void Reload()
    {
      Execute(ScsiCommandCode.CdromReload);
    }

    #region data print function

    private void PrintData(uint lba, uint sectors, byte[] data)
    {
      var bytes = 16;
      // Each printed line holds 16 bytes, so 64 sectors give 2048 lines.
      var lines = sectors * 512 / bytes;
      for (int l = 0; l < lines; l++)
      {
        Console.Write($"{Environment.NewLine}{lba * 512 + l * bytes:X8} | ");
        for (int b = 0; b < bytes; b++)
        {
          Console.Write($"{data[l * bytes + b]:X2} ");
        }
        Console.Write("| ");
        for (int b = 0; b < bytes; b++)
        {
          char c = (char)data[l * bytes + b];
          // Only characters above space and below 128 are shown as text; all other bytes print as
          // '.'.
          Console.Write(c > ' ' && c < 128 ? c : '.');
        }
      }
      Console.Write(Environment.NewLine);
    }

    #endregion
  }
}
