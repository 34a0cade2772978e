/*
 * Tests the device layer from outside by checking the bytes it hands to a report handler, the
 * values it returns and the messages it raises. Most tests drive the static DeviceHid calls, which
 * act on whichever device the private static AllDevices and ActivatePath fields point at.
 * ActivateUsbDevice sets both by reflection, so every test using it replaces the "usb" entry left
 * by an earlier one. The SCSI test reaches protected command members through a small ScsiDevice
 * subclass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using RenlaVia.Device;
using RenlaVia.Device.Scsi;
using RenlaVia.Hook;
using RenlaVia.Model.HotKey;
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
            // Each array is cloned so the recorded bytes are those present at send time, whatever
            // later happens to the buffer.
            hid.SetReport += (id, data) => { sent.Add((id, (byte[])data.Clone())); return true; };

            // 300 shows up as 0x2C, 0x01 in the expected report, low byte first, and 60 as a
            // single byte; the Remote report also carries the command with its 0x80 bit set, the
            // Dongle one without it.
            Assert.True(hid.SetCountdown(HidDeviceType.Remote, 3, 2, 1, 0, 300, 60));
            Assert.True(hid.SetCountdown(HidDeviceType.Dongle, 0x12, 0, 0, 1, 0, 0));

            Assert.Equal(0xBA, sent[0].Item1);
            Assert.Equal(new byte[] { Command.CMD_COUNTDOWN | 0x80, 0x63, 0x2C, 0x01, 60, 0 }, sent[0].Item2);
            Assert.Equal(new byte[] { Command.CMD_COUNTDOWN, 0x82, 0, 0, 0, 0 }, sent[1].Item2);
        }

        /// <summary>
        /// Makes a USB device the active one, as DeviceHid.ChangeTo does, and collects the reports
        /// that the device layer writes to it.
        /// </summary>
        private static List<byte[]> ActivateUsbDevice(out UsbHid hid)
        {
            var device = new DeviceVirtual(new UsbDevice());
            hid = device.HidUsb;
            var sent = new List<byte[]>();
            device.HidUsb.SetReport += (id, data) => { Assert.Equal(0xBA, id); sent.Add((byte[])data.Clone()); return true; };
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            ((ConcurrentDictionary<string, DeviceVirtual>)typeof(DeviceHid).GetField("AllDevices", flags).GetValue(null))["usb"] = device;
            typeof(DeviceHid).GetField("ActivatePath", flags).SetValue(null, "usb");
            return sent;
        }

        private static readonly Dictionary<string, Action> Settings = new Dictionary<string, Action>
        {
            ["alias"] = () => DeviceHid.SetAlias(HidDeviceType.Remote, Encoding.UTF8.GetBytes("Talk 1")),
            ["key map"] = () => DeviceHid.SetKeymap(new HotKey(3, HotKeyType.Keyboard, new HotKeyEvent(HotKeyEvent.CLICK), new HotKeyCode("PageDown", HotKeyType.Keyboard, 0x4E))),
            ["pointer speed"] = () => DeviceHid.SetSpeed(HidDeviceType.Remote, 40),
            ["optical laser on"] = () => DeviceHid.SetOpticalLaser(HidDeviceType.NotDongle, true, 200),
            ["optical laser off"] = () => DeviceHid.SetOpticalLaser(HidDeviceType.NotDongle, false, 200),
            ["calibration"] = () => DeviceHid.SetCalibrate(HidDeviceType.NotDongle, 0),
            ["clear pairing"] = () => DeviceHid.RestoreDefault(HidDeviceType.Dongle, 1),
            ["scene map"] = () => DeviceHid.SetSceneMap(HidDeviceType.Remote, 0x05),
            ["slide show"] = () => DeviceHid.AppSlideName("PPT"),
            ["slide show of a longer name"] = () => DeviceHid.AppSlideName("Keynote"),
            ["slide show ends"] = () => DeviceHid.AppSlideQuitShow(),
        };

        /// <summary>
        /// Each case lists the hex of every report sent, joined by "|"; an empty string means no
        /// report was written, as for "Keynote". Worked values: speed 40 is 0x28, laser 200 is
        /// 0xC8, on and off differ only in the low bit (09 against 08), and "PPT" travels as ASCII
        /// 50 50 54. Alias is the one case that sends two reports.
        /// </summary>
        [Theory]
        [InlineData("alias", "9A 86 54 61 6C 6B 20|9A 01 31")]
        [InlineData("key map", "88 03 05 02 4E 00")]
        [InlineData("pointer speed", "97 28")]
        [InlineData("optical laser on", "A7 09 C8")]
        [InlineData("optical laser off", "A7 08 C8")]
        [InlineData("calibration", "9C 00")]
        [InlineData("clear pairing", "0D 01")]
        [InlineData("scene map", "96 05")]
        [InlineData("slide show", "A1 00 50 50 54 00")]
        [InlineData("slide show of a longer name", "")]
        [InlineData("slide show ends", "A1 01")]
        public void SettingsReachTheActiveDeviceAsReports(string setting, string reports)
        {
            var sent = ActivateUsbDevice(out _);
            Settings[setting]();
            Assert.Equal(reports, string.Join("|", sent.Select(r => BitConverter.ToString(r).Replace('-', ' '))));
        }

        [Fact]
        public void APluggedInReceiverCountsAsInsertedAndKeepsTheSimulatedDeviceAway()
        {
            ActivateUsbDevice(out var hid);
            Assert.False(DeviceHid.IsDeviceInsert());
            // The insertion is simulated by calling the private OnInserted handler directly.
            typeof(UsbHid).GetMethod("OnInserted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hid, null);

            Assert.True(DeviceHid.IsDeviceInsert());
            Assert.False(DeviceHid.IsDeviceOpen());
            // Once a receiver counts as inserted, F3 and F4 are not taken as simulated remote keys
            // and GetDevices lists a single device.
            Assert.False(DeviceHid.EvalKeyDown(KeyboardHook.VKeys.F3, false));
            Assert.False(DeviceHid.EvalKeyDown(KeyboardHook.VKeys.F4, false));
            Assert.Single(DeviceHid.GetDevices(out _));
        }

        [Fact]
        public void SwitchingScenesOnTheSimulatedRemoteClosesTheOpenOne()
        {
            var eval = new EvalHid();
            var messages = new List<string>();
            eval.NotifyMessage += (dev, msg, data) => messages.Add(msg + " " + data);
            // F3 and F4 are sent first to bring the simulated remote into play; their messages are
            // then cleared so only the scene keys are checked.
            eval.EvalKeyDown(KeyboardHook.VKeys.F3, false);
            eval.EvalKeyDown(KeyboardHook.VKeys.F4, false);
            messages.Clear();

            // Pressing KEY_2 while the KEY_1 scene is open must close that scene before opening
            // the new one, giving three messages in that order.
            eval.EvalKeyDown(KeyboardHook.VKeys.KEY_1, true);
            eval.EvalKeyDown(KeyboardHook.VKeys.KEY_2, true);
            Assert.Equal(new[] { "SCENE_OPEN Laser", "SCENE_CLOSE Laser", "SCENE_OPEN Spotlight" }, messages);
        }

        [Fact]
        public void UsbDeviceThatIsNotOpenWritesNothing()
        {
            var device = new UsbDevice();
            Assert.False(device.IsConnected);
            // The device itself refuses the write while unconnected, yet UsbHid.WriteReport still
            // returns true.
            Assert.False(device.SetReport(0xBA, new byte[] { 1, 2 }));
            Assert.True(new UsbHid(device).WriteReport(0xBA, new byte[] { 1, 2 }));
        }

        [Fact]
        public void ACdromThatFailsACommandReportsTheFailure()
        {
            var cdrom = new UsbCdrom();
            // With no drive behind it, the failed read yields null and the failed writes yield
            // false.
            Assert.Null(cdrom.Read(0, 2));
            Assert.False(cdrom.Write(0, 2, new byte[1024]));
            Assert.False(cdrom.Program(0, 2, new byte[1024]));
        }

        [Theory]
        [InlineData("0000af00-0000-1000-8000-00805f9b34fb", 0xAF00)]
        [InlineData("0000aee0-0000-1000-8000-00805f9b34fb", 0xAEE0)]
        [InlineData("0001af00-0000-1000-8000-00805f9b34fb", 0)]
        [InlineData("0000af00-0000-1000-8000-00805f9b34fc", 0)]
        public void BleCoreTakesTheShortIdOfBaseUuidsOnly(string uuid, int id)
        {
            // A short id comes only from the Bluetooth base UUID
            // 0000xxxx-0000-1000-8000-00805f9b34fb; a nonzero top 16 bits or a different tail
            // gives 0.
            Assert.Equal(id, new BleCore().ConvertUuidToShortId(new Guid(uuid)));
        }

        /// <summary>
        /// Subclass that exposes the protected command table, Read10 and ReadCapacity so their
        /// buffers can be inspected.
        /// </summary>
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

            internal byte Direction(ScsiCommandCode code)
            {
                return Commands[code].Sptw.Buffered.Spt.DataIn;
            }

            internal float CapacityOf(byte[] reply)
            {
                // The reply is copied into the command's own data buffer, where Capacity reads it.
                Array.Copy(reply, ReadCapacity.Sptw.GetDataBuffer(), reply.Length);
                return ReadCapacity.Capacity();
            }
        }

        [Fact]
        public void ScsiCommandsCarryBigEndianBoundsAndCapacity()
        {
            var cdrom = new Cdrom();
            // READ(10) layout: opcode 0x28, the LBA 0x01020304 big-endian in bytes 2 to 5, byte 6
            // zero, and the 64-sector count big-endian in bytes 7 and 8.
            var cdb = cdrom.Read10Cdb(0x01020304, 64);
            Assert.Equal(new byte[] { 0x28, 0, 1, 2, 3, 4, 0, 0, 64, 0 }, cdb[..10]);
            // INQUIRY uses a 6-byte CDB, READ CAPACITY a 10-byte one.
            Assert.Equal(6, cdrom.CdbLength(ScsiCommandCode.Inquiry));
            Assert.Equal(10, cdrom.CdbLength(ScsiCommandCode.ReadCapacity));
            // The system's codes: 0 out, 1 in, 2 unspecified.
            Assert.Equal(1, cdrom.Direction(ScsiCommandCode.Read10));
            Assert.Equal(2, cdrom.Direction(ScsiCommandCode.CdromErase));
            // 2048 blocks (last block 2047) of 512 bytes: 1 MiB.
            Assert.Equal(1f, cdrom.CapacityOf(new byte[] { 0, 0, 0x07, 0xFF, 0, 0, 0x02, 0 }));
        }
    }
}
