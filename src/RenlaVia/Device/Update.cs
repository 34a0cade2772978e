/*
 * Builds 63-byte update packets (erase, write, verify), each padded with 0xFF, and sends them
 * through SendPacket, which hands them to DeviceHid.UpdateReport. The three builders are
 * independent, so the caller decides their order.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace RenlaVia.Device
{
    internal class Update
    {
        internal const byte CFG_UPDATE_ERASE = 1;
        internal const byte CFG_UPDATE_WRITE = 2;
        internal const byte CFG_UPDATE_VERIFY = 3;

        /// <summary>
        /// For device 1, the high bit of byte 0 is set in the caller's array, turning erase command
        /// 1 into 0x81. After a successful send, it waits 10 ms before returning true.
        /// </summary>
        internal static bool SendPacket(byte device, byte[] data)
        {
            if (data == null)
            {
                return false;
            }

            if (device == 1)
            {
                data[0] |= 0x80;
            }
            if (DeviceHid.UpdateReport(187, data) == false)
            {
                return false;
            }

            Thread.Sleep(10);

            return true;
        }

        internal static bool Erase(byte dev, uint offset, uint size, bool boot, bool profile)
        {
            var ePacket = new byte[63];
            for (int i = 0; i < ePacket.Length; i++)
                ePacket[i] = 0xFF;

            byte bProfile = 0;
            // Flags byte: bit 0 is boot and bit 1 is profile.
            bProfile |= (byte)(boot ? 1 : 0);
            bProfile |= (byte)(profile ? 2 : 0);

            ePacket[0] = CFG_UPDATE_ERASE;
            // Offset and size are stored little-endian, so offset 0x00012345 becomes 45 23 01 00.
            ePacket[1] = (byte)(offset & 0xFF);
            ePacket[2] = (byte)((offset >> 8) & 0xFF);
            ePacket[3] = (byte)((offset >> 16) & 0xFF);
            ePacket[4] = (byte)((offset >> 24) & 0xFF);
            ePacket[5] = (byte)(size & 0xFF);
            ePacket[6] = (byte)((size >> 8) & 0xFF);
            ePacket[7] = (byte)((size >> 16) & 0xFF);
            ePacket[8] = (byte)((size >> 24) & 0xFF);
            ePacket[9] = bProfile;

            return SendPacket(dev, ePacket);
        }

        internal static bool Write(byte dev, uint offset, byte[] content)
        {
            // Data must be a multiple of four bytes, at most 56 (7 header bytes + 56 = 63), and
            // end below 128 KiB minus 0x80; for example, 10 bytes fail because 10 & 3 = 2.
            if (offset + content.Length >= (1024 * 128 - 0x80) || content.Length > 56 || (content.Length & 3) != 0)
            {
                Trace.WriteLine("升级数据写入错误");
                return false;
            }

            var wPacket = new byte[63];
            for (int i = 0; i < wPacket.Length; i++)
                wPacket[i] = 0xFF;

            wPacket[0] = CFG_UPDATE_WRITE;
            wPacket[1] = (byte)content.Length;
            wPacket[2] = (byte)(offset & 0xFF);
            wPacket[3] = (byte)((offset >> 8) & 0xFF);
            wPacket[4] = (byte)((offset >> 16) & 0xFF);
            wPacket[5] = (byte)((offset >> 24) & 0xFF);
            wPacket[6] = 0x00;
            Array.Copy(content, 0, wPacket, 7, content.Length);

            return SendPacket(dev, wPacket);
        }

        internal static bool Verify(byte dev)
        {
            var verPacket = new byte[63];
            for (int i = 0; i < verPacket.Length; i++)
                verPacket[i] = 0xFF;

            verPacket[0] = CFG_UPDATE_VERIFY;

            return SendPacket(dev, verPacket);
        }
    }
}
