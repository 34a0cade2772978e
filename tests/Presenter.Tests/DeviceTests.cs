using System;
using System.Collections.Generic;
using RenlaVia.Device;
using RenlaVia.Device.Scsi;
using Xunit;

namespace Presenter.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void UsbHidSendsACountdownAsReportBA()
        {
            var hid = new UsbHid(new UsbDevice());
            var sent = new List<(byte, byte[])>();
            hid.SetReport += (id, data) => { sent.Add((id, (byte[])data.Clone())); return true; };

            Assert.True(hid.SetCountdown(HidDeviceType.Remote, 3, 2, 1, 0, 300, 60));
            Assert.True(hid.SetCountdown(HidDeviceType.Dongle, 0x12, 0, 0, 1, 0, 0));

            Assert.Equal(0xBA, sent[0].Item1);
            Assert.Equal(new byte[] { Command.CMD_COUNTDOWN | 0x80, 0x63, 0x2C, 0x01, 60, 0 }, sent[0].Item2);
            Assert.Equal(new byte[] { Command.CMD_COUNTDOWN, 0x82, 0, 0, 0, 0 }, sent[1].Item2);
        }

        [Fact]
        public void UsbDeviceThatIsNotOpenWritesNothing()
        {
            var device = new UsbDevice();
            Assert.False(device.IsConnected);
            Assert.False(device.SetReport(0xBA, new byte[] { 1, 2 }));
            Assert.True(new UsbHid(device).WriteReport(0xBA, new byte[] { 1, 2 }));
        }

        [Theory]
        [InlineData("0000af00-0000-1000-8000-00805f9b34fb", 0xAF00)]
        [InlineData("0000aee0-0000-1000-8000-00805f9b34fb", 0xAEE0)]
        [InlineData("0001af00-0000-1000-8000-00805f9b34fb", 0)]
        [InlineData("0000af00-0000-1000-8000-00805f9b34fc", 0)]
        public void BleCoreTakesTheShortIdOfBaseUuidsOnly(string uuid, int id)
        {
            Assert.Equal(id, new BleCore().ConvertUuidToShortId(new Guid(uuid)));
        }

        private class Cdrom : ScsiDevice
        {
            internal byte[] Read10Cdb(uint lba, uint sectors)
            {
                Read10.SetBounds(lba, sectors);
                return Commands[ScsiCommandCode.Read10].Sptw.Cdb;
            }

            internal byte CdbLength(ScsiCommandCode code)
            {
                return Commands[code].Sptw.Buffered.Spt.CommandDescriptorBlockLength;
            }

            internal float CapacityOf(byte[] reply)
            {
                Array.Copy(reply, ReadCapacity.Sptw.GetDataBuffer(), reply.Length);
                return ReadCapacity.Capacity();
            }
        }

        [Fact]
        public void ScsiCommandsCarryBigEndianBoundsAndCapacity()
        {
            var cdrom = new Cdrom();
            var cdb = cdrom.Read10Cdb(0x01020304, 64);
            Assert.Equal(new byte[] { 0x28, 0, 1, 2, 3, 4, 0, 0, 64, 0 }, cdb[..10]);
            Assert.Equal(6, cdrom.CdbLength(ScsiCommandCode.Inquiry));
            Assert.Equal(10, cdrom.CdbLength(ScsiCommandCode.ReadCapacity));
            // 2048 blocks (last block 2047) of 512 bytes: 1 MiB.
            Assert.Equal(1f, cdrom.CapacityOf(new byte[] { 0, 0, 0x07, 0xFF, 0, 0, 0x02, 0 }));
        }
    }
}
