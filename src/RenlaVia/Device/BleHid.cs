/*
 * Turns one Bluetooth LE device into a controller that sends and receives 8-byte reports. BleCore
 * finds the device's services and characteristics and raises notifications. Each notification is
 * padded to an 8-byte report and routed by its command byte to a parser, which stores device
 * properties and raises NotifyMessage. Commands built by the Command base class reach the device
 * through WriteReport, which the constructor hooks to SetReport. Init must be called first: it
 * resets state, starts matching and service discovery, and starts a thread that sends a heartbeat
 * and checks the countdown alarm every 100 ms. Input parsing, the timer tick, insertion, removal
 * and SetAlarm all take m_Mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using System.Threading;
using System.Windows;
using RenlaVia.Device.Spot;
using RenlaVia.Utils;
using RenlaVia.Model;
using RenlaVia.Model.HotKey;

namespace RenlaVia.Device
{
    /// <summary>
    /// One instance per BLE device. The constructor sets devType to Ring, and discovery switches it
    /// to Remote when a service or characteristic with short id 0xaf00, 0xaf01 or 0xaf02 is seen.
    /// </summary>
    internal class BleHid : Command
    {
        /// <summary>
        /// The device this instance wraps. Connection and pairing state are read from it directly
        /// each time, not cached.
        /// </summary>
        internal BluetoothLEDevice BleDev;
        /// <summary>
        /// Owns the GATT session. Its events are wired to this class in the constructor, and it is
        /// disposed in OnRemoved when the device is no longer paired.
        /// </summary>
        private BleCore bleCore = new BleCore();

        /// <summary>
        /// Raised for every parsed report and for connect, disconnect and alarm changes. The data
        /// argument's type depends on the message, for example a string for DEV_MODEL, a uint for
        /// POWER_VOLTAGE, and a RefreshArg for SCENE_MOVING.
        /// </summary>
        internal event HidMessageEvent NotifyMessage;
        internal event HidRemoveEvent NotifyRemove;
        internal event HidConnectEvent NotifyConnect;

        /// <summary>
        /// Filled by the chunked alias report. Name() prefers it over RemoteModel and over the BLE
        /// name.
        /// </summary>
        internal string RemoteAlias = "";
        internal string RemoteModel = "";
        /// <summary>
        /// 48-bit id assembled from a CMD_DEVID report. GetDeviceId falls back to it when no
        /// 16-byte UUID has been received.
        /// </summary>
        private ulong remoteId;
        /// <summary>
        /// Buffers filled chunk by chunk across several reports. A header chunk allocates them, and
        /// later chunks write into them at their chunk offset.
        /// </summary>
        private byte[] remoteUuid;
        private byte[] remoteAlias;
        private string RemoteVender = "";
        private Feature RemoteFeature;
        internal string RemoteChip = "";
        internal string RemotePid = "";
        internal string RemoteVid = "";

        /// <summary>
        /// Lock shared by the timer thread, BLE notification callbacks, OnInserted, OnRemoved and
        /// SetAlarm. It keeps report parsing and alarm updates from interleaving.
        /// </summary>
        private object m_Mutex = new object();
        /// <summary>
        /// Set when a scene opens, so that the first attitude sample afterwards re-seeds spotFilter
        /// instead of continuing from the old position.
        /// </summary>
        private bool m_bAttitudeReset = false;
        private bool m_bTaskExit = false;
        /// <summary>
        /// True once the device is known to be powered and connected. While it is false, every
        /// incoming report triggers another status request.
        /// </summary>
        private bool m_bDeviceOpened = false;
        /// <summary>
        /// Tracks whether a scene is open, so that duplicate open or close events from the device
        /// do not raise duplicate SCENE_OPEN or SCENE_CLOSE messages.
        /// </summary>
        private bool m_bSceneOpen = false;
        private SpotScene spotFilter = new SpotScene();
        private Scene curScene;
        private InnerApp curApp;
        private HidDeviceType devType;

        /// <summary>
        /// Local countdown state. alarmStartTime and alarmDuration are compared against
        /// StaticMethods.GetTimeStamp values, with the duration in seconds.
        /// </summary>
        private bool isAlarmOpen = false;
        private uint alarmDuration = 0;
        private ulong alarmStartTime = 0;

        /// <summary>
        /// Last timestamp at which a heartbeat was sent. OnTimer sends a new one whenever
        /// GetTimeStamp returns a different value.
        /// </summary>
        private ulong heartbeat = 0;

        /// <summary>
        /// Only wires events. No BLE work starts until Init is called.
        /// </summary>
        internal BleHid(BluetoothLEDevice device)
        {
            this.BleDev = device;

            bleCore.ConnectionStatusChanged += new BleCore.ConnectionStatusChangedEvent(this.BleConnectionStatusChanged);
            bleCore.CharacteristicNotify += new BleCore.MessageChangedEvent(this.BleCoreCharacteristicNotify);
            bleCore.GattDeviceServiceAdded += new BleCore.GattDeviceServiceAddEvent(this.BleCoreGattDeviceServiceAdded);
            bleCore.CharacteristicAdded += new BleCore.CharacteristicAddedEvent(this.BleCoreCharacteristicAdded);

            this.devType = HidDeviceType.Ring;
            // Routes every report written by the Command base class through WriteReport, which
            // frames it and sends it over BLE.
            SetReport += new SetReportEvent(this.WriteReport);
        }

        /// <summary>
        /// Called for each discovered GATT service. Only services with short id 0xaf00 or 0xaf10
        /// are used. The one-second blocking wait holds the calling thread before characteristic
        /// discovery on that service begins.
        /// </summary>
        private void BleCoreGattDeviceServiceAdded(GattDeviceService service)
        {
            ushort shortId = bleCore.ConvertUuidToShortId(service.Uuid);
            if (shortId == 0xaf00 || shortId == 0xaf10)
            {
                // Only 0xaf00 marks the device as Remote. 0xaf10 leaves devType as it was, which
                // is Ring unless an earlier discovery changed it.
                if (shortId == 0xaf00)
                {
                    this.devType = HidDeviceType.Remote;
                }
                Task.Delay(1000).Wait();
                Trace.WriteLine("发现服务: " + bleCore.GetServiceInfo(service));

                bleCore.FindCharacteristic(service);
            }
        }

        private static void RunAsync(Action action)
        {
            // The action is queued on the thread pool and this returns at once; exceptions inside
            // the action are not observed.
            Task.Run(action);
        }

        /// <summary>
        /// Called for each characteristic of an accepted service. When BleCore accepts it as the
        /// operating characteristic, OnInserted runs on the thread pool one second later, so the
        /// discovery callback is not blocked by the connect handling.
        /// </summary>
        private void BleCoreCharacteristicAdded(GattDeviceService service, GattCharacteristic characteristic)
        {
            ushort shortId = bleCore.ConvertUuidToShortId(characteristic.Uuid);
            if (shortId == 0xaf01 || shortId == 0xaf02 || shortId == 0xaf11 || shortId == 0xaf12)
            {
                Trace.WriteLine("发现服务: " + bleCore.GetServiceInfo(service) + ", 特性: " + bleCore.GetCharacteristicInfo(characteristic));
                if (shortId == 0xaf01 || shortId == 0xaf02)
                {
                    this.devType = HidDeviceType.Remote;
                }
                if (bleCore.SetOperator(characteristic))
                {
                    RunAsync(new Action(() =>
                    {
                        Task.Delay(1000).Wait();
                        OnInserted();
                    }));

                }
            }
        }

        /// <summary>
        /// Notification payloads are copied into a zero-filled 8-byte buffer. Short packets are
        /// therefore padded, so the parsers can read up to index 7 safely, and bytes beyond 8 are
        /// dropped. Packets of one byte or less carry no command byte and are ignored.
        /// </summary>
        private void BleCoreCharacteristicNotify(byte[] packet = null)
        {
            if(packet == null || packet.Length <= 1)
            {
                return;
            }
            byte[] stackReport = new byte[8];
            Array.Copy(packet, 0, stackReport, 0, Math.Min(packet.Length, stackReport.Length));
            OnInputReportSafe(stackReport);
        }

        /// <summary>
        /// On a disconnect the removal path runs. On any other status change, service discovery is
        /// restarted, but only for a paired device.
        /// </summary>
        private void BleConnectionStatusChanged()
        {
            if (BleDev.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                OnRemoved();
            }
            else
            {
                if (BleDev.DeviceInformation.Pairing.IsPaired)
                {
                    bleCore.FindService();
                }
            }
        }

        /// <summary>
        /// Chooses the display name in this order: alias, then model, then the BLE advertised name,
        /// then a fixed fallback string when all are empty.
        /// </summary>
        internal string Name()
        {
            if (RemoteAlias != null && RemoteAlias.Length > 0)
            {
                return RemoteAlias;
            }
            else if(RemoteModel != null && RemoteModel.Length > 0)
            {
                return RemoteModel;
            }
            else if(BleDev.Name.Length > 0)
            {
                return BleDev.Name;
            }
            else
            {
                return "未知设备";
            }
        }

        /// <summary>
        /// Maps pairing state and connection state to one of four fixed status strings.
        /// </summary>
        internal string Status()
        {
            if(BleDev.DeviceInformation.Pairing.IsPaired)
            {
                if(BleDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    return "已配对连接";
                }
                else
                {
                    return "已配对,未连接";
                }
            }
            else
            {
                if(BleDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    return "已连接";
                }
                else
                {
                    return "未连接";
                }
            }
        }

        /// <summary>
        /// Body of the thread started by Init. It loops until Exit sets m_bTaskExit, so it stops
        /// within about 100 ms of Exit. Each tick runs OnTimer under m_Mutex, so the tick never
        /// overlaps report parsing. An exception ends the loop, and with it the heartbeat and the
        /// alarm checks, until Init starts a new thread.
        /// </summary>
        private void BleHidTask()
        {
            try
            {
                while (!m_bTaskExit)
                {
                    Thread.Sleep(100);

                    lock (m_Mutex)
                    {
                        OnTimer();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("打开设备异常：" + ex.Message);
            }
            finally
            {
                Trace.WriteLine("设备关闭");
            }
        }

        /// <summary>
        /// Entry point for notification reports. It takes m_Mutex so parsers and OnTimer do not
        /// modify state at the same time.
        /// </summary>
        private void OnInputReportSafe(byte[] report)
        {
            if (report == null) return;
            lock (m_Mutex)
            {
                OnInputReport(report);
            }
        }

        /// <summary>
        /// Byte 1 holds the command, with its top bit cleared before dispatch, so 0x85 and 0x05
        /// both select command 0x05. Payload bytes start at index 2. Unknown commands are ignored.
        /// </summary>
        private void OnInputReport(byte[] report)
        {
            byte cmd = (byte)(report[1] & ~0x80);

            // The device type is read once, so every handler for this report sees the same value
            // even if Activate changes devType meanwhile.
            HidDeviceType dev = devType;

            switch (cmd)
            {
                case CMD_STATUS:
                    OnInputReportStatus(dev, report); break;
                case CMD_FEATURE:
                    OnInputReportFeature(dev, report); break;
                case CMD_MODEL:
                    OnInputReportModel(dev, report); break;
                case CMD_VENDER:
                    OnInputReportVender(dev, report); break;
                case CMD_HARDWARE:
                    OnInputReportHardware(dev, report); break;
                case CMD_FIRMWARE:
                    OnInputReportFirmware(dev, report); break;
                case CMD_DEVID:
                    OnInputReportDevID(dev, report); break;
                case CMD_UUID:
                    OnInputReportUUID(dev, report); break;
                case CMD_REMOTE_MODEL:
                    OnInputReportRemoteModel(dev, report); break;
                case CMD_REMOTE_ALIAS:
                    OnInputReportRemoteAlias(dev, report); break;
                case CMD_ADDRESS:
                    OnInputReportAddress(dev, report); break;
                case CMD_EVENTS:
                    OnInputReportEvent(dev, report); break;
                case CMD_BATTERY:
                    OnInputReportBattery(dev, report); break;
                case CMD_MEMS:
                    OnInputReportMemsModel(dev, report); break;
                case CMD_PLATFORM:
                    OnInputReportPlatform(dev, report); break;
                case CMD_KEYMAP:
                    OnInputReportKeymap(dev, report); break;
                case CMD_SCENEMAP:
                    OnInputReportSceneMap(dev, report); break;
                case CMD_SPEED:
                    OnInputReportSpeed(dev, report); break;
                case CMD_MICROPHONE:
                    OnInputReportMicrophone(dev, report); break;
                case CMD_UPDATE:
                    OnInputReportUpdate(dev, report); break;
                case CMD_BOND:
                    OnInputReportBond(dev, report); break;
                case CMD_COUNTDOWN:
                    OnInputReportCountdown(dev, report); break;
                case CMD_RESOLUTION:
                    OnInputReportAdapt(dev, report); break;
                case CMD_CALIBRATE:
                    OnInputReportCalibrate(dev, report); break;
                case CMD_LASER:
                    OnInputReportLaser(dev, report); break;
                case CMD_QC:
                    OnInputReportQC(dev, report); break;
                case CMD_JL_CHIP:
                    OnInputReportJlChip(dev, report); break;
                case CMD_JL_PID0:
                    OnInputReportJlPid(dev, report, 0); break;
                case CMD_JL_PID1:
                    OnInputReportJlPid(dev, report, 1); break;
                case CMD_JL_VID:
                    OnInputReportJlVid(dev, report); break;
                default:
                    break;
            }

            // Until a status report or OnInserted marks the device open, every report of any kind
            // is answered with another status request.
            if (!m_bDeviceOpened)
            {
                RequestStatus(HidDeviceType.Dongle);
            }
        }

        /// <summary>
        /// Bit 2 of the flag byte means power-off and wins over bit 0. Bit 0 (power-on) acts only
        /// on the transition from not opened, so repeated power-on reports raise NotifyConnect and
        /// DEV_CONNECT just once.
        /// </summary>
        private void OnInputReportStatus(HidDeviceType dev, byte[] report)
        {
            byte flag = report[2];
            bool power = (flag & 0x1) == 0x1;
            if ((flag & 0x4) == 0x4)
            {
                m_bDeviceOpened = false;
                m_bSceneOpen = false;
                Trace.WriteLine("设备电源关闭");
                NotifyMessage?.Invoke(dev, HidMessage.DEV_DISCONNECT, null);
            }
            else if (power && !m_bDeviceOpened)
            {
                m_bDeviceOpened = true;
                m_bSceneOpen = false;
                NotifyConnect?.Invoke(BleDev.DeviceId);
                Trace.WriteLine("设备电源开启");
                NotifyMessage?.Invoke(dev, HidMessage.DEV_CONNECT, null);
            }
        }

        /// <summary>
        /// The dev argument does not affect the result. Log lines show the current RemoteModel in
        /// parentheses, which is "()" before a model report arrives.
        /// </summary>
        private string DeviceName(HidDeviceType dev)
        {
            return "(" + RemoteModel + ")";
        }

        /// <summary>
        /// Six payload bytes are passed to Feature as-is. The result is kept for GetDeviceFeature
        /// and also sent with DEV_FEATURE.
        /// </summary>
        private void OnInputReportFeature(HidDeviceType dev, byte[] report)
        {
            byte[] data = new byte[6];
            data[0] = report[2];
            data[1] = report[3];
            data[2] = report[4];
            data[3] = report[5];
            data[4] = report[6];
            data[5] = report[7];
            RemoteFeature = new Feature(data);
            Trace.WriteLine(string.Format("功能形态{0}: {1}", DeviceName(dev), RemoteFeature.FeatureInfo()));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_FEATURE, RemoteFeature);
        }

        /// <summary>
        /// Builds the model code from three characters, with zero bytes read as blanks. If any
        /// character remains after trimming, the code gets a little-endian 16-bit number in decimal
        /// and one more character, and then all spaces are removed. For example 'A','B','
        /// ',0x2C,0x01,'X' gives "AB300X". Three zero bytes give an empty model.
        /// </summary>
        private void OnInputReportModel(HidDeviceType dev, byte[] report)
        {
            string sz = "";
            sz += report[2] == 0 ? ' ' : (char)report[2];
            sz += report[3] == 0 ? ' ' : (char)report[3];
            sz += report[4] == 0 ? ' ' : (char)report[4];
            sz = sz.Trim();

            if (sz.Length > 0)
            {
                uint value = report[5];
                value += ((uint)report[6] << 8);
                sz += value.ToString();
                sz += (char)report[7];
                sz = sz.Replace(" ", "");
            }

            RemoteModel = sz;

            Trace.WriteLine(string.Format("设备连接{0}: 蓝牙", DeviceName(dev)));
            // A model report is also taken as the sign that the link runs over BLE, so
            // DEV_DUALMODE_BLE is raised first.
            NotifyMessage?.Invoke(dev, HidMessage.DEV_DUALMODE_BLE, true);
            Trace.WriteLine(string.Format("设备型号{0}: {1}", DeviceName(dev), sz));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_MODEL, sz);
        }

        /// <summary>
        /// Same decoding as OnInputReportModel and also stored in RemoteModel. It raises
        /// REMOTE_MODEL and does not raise the BLE-mode message.
        /// </summary>
        private void OnInputReportRemoteModel(HidDeviceType dev, byte[] report)
        {
            string sz = "";
            sz += report[2] == 0 ? ' ' : (char)report[2];
            sz += report[3] == 0 ? ' ' : (char)report[3];
            sz += report[4] == 0 ? ' ' : (char)report[4];
            sz = sz.Trim();

            if (sz.Length > 0)
            {
                uint value = report[5];
                value += ((uint)report[6] << 8);
                sz += value.ToString();
                sz += (char)report[7];
                sz = sz.Replace(" ", "");
            }

            RemoteModel = sz;

            Trace.WriteLine(string.Format("绑定型号{0}: {1}", DeviceName(dev), sz));
            NotifyMessage?.Invoke(dev, HidMessage.REMOTE_MODEL, sz);
        }

        /// <summary>
        /// Unlike the model parser, zero bytes are not turned into blanks and nothing is trimmed.
        /// Spaces are removed before the comparison, so a trailing space byte at index 7
        /// disappears. A few exact codes are swapped for display names, and any other code is
        /// passed on unchanged.
        /// </summary>
        private void OnInputReportMemsModel(HidDeviceType dev, byte[] report)
        {
            string sz = "";
            sz += (char)report[2];
            sz += (char)report[3];
            sz += (char)report[4];
            uint value = report[5];
            value += ((uint)report[6] << 8);
            sz += value.ToString();
            sz += (char)report[7];
            sz = sz.Replace(" ", "");
            if (sz == "LSM63")
            {
                sz = "LSM6DS3";
            }
            else if (sz == "LSM60")
            {
                sz = "LSM6DS0";
            }
            else if (sz == "Non0")
            {
                sz = "不支持";
            }
            else if (sz == "TBD0")
            {
                sz = "未找到";
            }

            Trace.WriteLine(string.Format("陀螺仪型号{0}: {1}", DeviceName(dev), sz));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_MEMS, sz);
        }

        /// <summary>
        /// Same layout as the MEMS report: three characters, a little-endian 16-bit decimal number
        /// and one more character, with spaces removed and no lookup.
        /// </summary>
        private void OnInputReportPlatform(HidDeviceType dev, byte[] report)
        {
            string sz = "";
            sz += (char)report[2];
            sz += (char)report[3];
            sz += (char)report[4];
            uint value = report[5];
            value += ((uint)report[6] << 8);
            sz += value.ToString();
            sz += (char)report[7];
            sz = sz.Replace(" ", "");

            Trace.WriteLine(string.Format("主芯片型号{0}: {1}", DeviceName(dev), sz));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_PLATFORM, sz);
        }

        /// <summary>
        /// Reads up to five characters from bytes 2 to 6 and stops at the first space or zero byte.
        /// For example 'A','B',0,'C' gives "AB".
        /// </summary>
        private void OnInputReportVender(HidDeviceType dev, byte[] report)
        {
            string sz = "";
            for (int i = 2; i < 7; i++)
            {
                if (report[i] == 0x20 || report[i] == 0)
                {
                    break;
                }
                else
                {
                    sz += (char)report[i];
                }
            }
            RemoteVender = sz;
            Trace.WriteLine(string.Format("厂商编码{0}: {1}", DeviceName(dev), sz));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_VENDER, sz);
        }

        /// <summary>
        /// Returns the version text and the build date. The third version byte is shown only when
        /// it is non-zero, so 1,2,0 gives "1.2" and 1,2,3 gives "1.2.3". The date is a
        /// little-endian 24-bit decimal value d, giving year 2000 + d/10000, month (d%10000)/100
        /// and day d%100. For example 123456 splits into 12, 34 and 56.
        /// </summary>
        private string[] ParserVersionInfo(byte[] data, int offset)
        {
            string[] version = new string[2];
            if (data[offset + 2] == 0)
            {
                version[0] = string.Format("{0}.{1}", (uint)data[offset + 0], (uint)data[offset + 1]);
            }
            else
            {
                version[0] = string.Format("{0}.{1}.{2}", (uint)data[offset + 0], (uint)data[offset + 1], (uint)data[offset + 2]);
            }

            uint date = data[offset + 3] + ((uint)data[offset + 4] << 8) + ((uint)data[offset + 5] << 16);
            uint year = date / 10000;
            uint month = (date % 10000) / 100;
            uint day = (date % 100);
            version[1] = string.Format("{0}/{1}/{2}", year + 2000, month, day);

            return version;
        }

        /// <summary>
        /// Firmware and hardware reports share the same six-byte layout, so both use
        /// ParserVersionInfo with an offset of 2.
        /// </summary>
        private void OnInputReportFirmware(HidDeviceType dev, byte[] report)
        {
            string[] version = ParserVersionInfo(report, 2);
            Trace.WriteLine(string.Format("固件版本{0}: {1} {2}", DeviceName(dev), version[0], version[1]));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_FIRMWARE, version);
        }

        private void OnInputReportHardware(HidDeviceType dev, byte[] report)
        {
            string[] version = ParserVersionInfo(report, 2);
            Trace.WriteLine(string.Format("硬件版本{0}: {1} {2}", DeviceName(dev), version[0], version[1]));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_HARDWARE, version);
        }

        /// <summary>
        /// Assembles six little-endian bytes into a 48-bit value. Bit 15 selects the D or P prefix,
        /// bits 32 to 37 are the group, and the low 32 bits are the id. For example
        /// 0x39,0x30,0,0,0x05,0 gives id 12345 and group 5, with bit 15 clear, so the result is
        /// "P000512345". Bit 15 also sits inside the id, so it changes the printed number. An id of
        /// zero is ignored.
        /// </summary>
        private void OnInputReportDevID(HidDeviceType dev, byte[] report)
        {
            ulong value = 0;
            value = (ulong)report[2] << 0;
            value |= (ulong)report[3] << 8;
            value |= (ulong)report[4] << 16;
            value |= (ulong)report[5] << 24;
            value |= (ulong)report[6] << 32;
            value |= (ulong)report[7] << 40;

            bool dongle = ((value & 0x8000) == 0x8000);
            uint group = (uint)(value >> 32) & 0x3F;
            uint id = (uint)(value & 0xFFFFFFFF);
            if (id != 0)
            {
                string sz = "";
                if (dongle)
                {
                    sz = string.Format("D{0:d4}{1}", group, id);
                }
                else
                {
                    sz = string.Format("P{0:d4}{1}", group, id);
                }

                Trace.WriteLine(string.Format("设备ID: {0}({1:X})", sz, value));

                // The raw 48-bit value, not the formatted string, is stored and saved to
                // LocalConfig. GetDeviceId later returns it as a decimal string.
                remoteId = value;
                LocalConfig.SetDeviceId(remoteId.ToString());

                NotifyMessage?.Invoke(dev, HidMessage.DEV_IDINFO, sz);
            }
        }

        /// <summary>
        /// Reassembles a value sent in 5-byte chunks. If the flag's top bit is set, the low seven
        /// bits give the total size, a new buffer is allocated and the flag is treated as chunk 0.
        /// Otherwise the flag is the chunk index. Chunks that arrive before any header are dropped.
        /// The value is complete only when a chunk runs past the end of the buffer. For 16 bytes,
        /// chunk 3 writes byte 15 and then stops, so it completes. A size that is a multiple of
        /// five completes only on a further chunk.
        /// </summary>
        private void OnInputReportDeviceUuid(HidDeviceType dev, byte[] report, ref byte[] deviceUuid)
        {
            byte flag = report[2];

            if ((flag & 0x80) != 0)
            {
                int size = flag & 0x7F;
                flag = 0;
                deviceUuid = new byte[size];
            }

            if (deviceUuid != null)
            {
                int index = flag * 5;
                bool finished = false;
                for (int i = 0; i < 5; i++)
                {
                    if (index < deviceUuid.Length)
                    {
                        deviceUuid[index++] = report[3 + i];
                    }
                    else
                    {
                        finished = true;
                        break;
                    }
                }
                // Only a 16-byte result can form a Guid. Other sizes are stored in the field but
                // raise nothing. The Guid text has its dashes removed and any run of "ffffffff"
                // dropped.
                if (finished && deviceUuid.Length == 16)
                {
                    Guid uuid = new Guid(deviceUuid);
                    string sz = uuid.ToString();
                    sz = sz.Replace("-", "").Replace("ffffffff", "");

                    Trace.WriteLine(string.Format("设备UUID: {0}", sz));
                    LocalConfig.SetDeviceId(sz);
                    NotifyMessage?.Invoke(dev, HidMessage.DEV_IDINFO, sz);
                }
            }
        }

        /// <summary>
        /// Passes the remoteUuid field by ref, so a header chunk's new buffer replaces the field
        /// and GetDeviceId can read the finished bytes later.
        /// </summary>
        private void OnInputReportUUID(HidDeviceType dev, byte[] report)
        {
            OnInputReportDeviceUuid(dev, report, ref remoteUuid);
        }

        /// <summary>
        /// Uses the same chunk scheme as OnInputReportDeviceUuid, but has no length requirement. On
        /// completion the whole buffer is decoded as UTF-8 and replaces RemoteAlias, which Name()
        /// then prefers.
        /// </summary>
        private void OnInputReportRemoteAlias(HidDeviceType dev, byte[] report)
        {
            byte flag = report[2];

            if ((flag & 0x80) != 0)
            {
                int size = flag & 0x7F;
                flag = 0;
                remoteAlias = new byte[size];
            }

            if (remoteAlias != null)
            {
                int index = flag * 5;
                bool finished = false;
                for (int i = 0; i < 5; i++)
                {
                    if (index < remoteAlias.Length)
                    {
                        remoteAlias[index++] = report[3 + i];
                    }
                    else
                    {
                        finished = true;
                        break;
                    }
                }
                if (finished)
                {
                    RemoteAlias = Encoding.UTF8.GetString(remoteAlias);

                    Trace.WriteLine(string.Format("设备别名{0}: {1}", DeviceName(dev), RemoteAlias));
                    NotifyMessage?.Invoke(dev, HidMessage.REMOTE_ALIAS, RemoteAlias);
                }
            }
        }

        /// <summary>
        /// Formats six bytes as a colon-separated hex address with the byte order reversed. For
        /// example 01 02 03 04 05 06 gives "06:05:04:03:02:01". If all bytes are zero, the address
        /// is replaced with a dash placeholder.
        /// </summary>
        private void OnInputReportAddress(HidDeviceType dev, byte[] report)
        {
            bool valid = false;
            List<string> list = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                list.Insert(0, string.Format("{0:X2}", report[2 + i]));
                if (report[2 + i] != 0)
                {
                    valid = true;
                }
            }
            string sz = String.Join(":", list.ToArray());
            if (!valid)
            {
                sz = "----------";
            }

            Trace.WriteLine(string.Format("连接地址{0}: {1}", DeviceName(dev), sz));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_ADDRESS, sz);
        }

        /// <summary>
        /// Byte 2 is the charge level, byte 3 holds status flags, and bytes 4 and 5 are the voltage
        /// in mV, little-endian. Bit 0 means charging, and bit 1 within it means full. When not
        /// charging, bit 2 means low. One of four status messages is raised, and POWER_VOLTAGE is
        /// raised after it every time.
        /// </summary>
        private void OnInputReportBattery(HidDeviceType dev, byte[] report)
        {
            byte power = report[2];
            byte flag = report[3];
            uint voltage = ((uint)report[5] << 8) + report[4];
            string stat = "电量正常";
            if ((flag & 0x1) == 0x1)
            {
                if ((flag & 0x2) == 0x2)
                {
                    stat = "已经充满";
                    NotifyMessage?.Invoke(dev, HidMessage.POWER_FULL, null);
                }
                else
                {
                    stat = "正在充电";
                    NotifyMessage?.Invoke(dev, HidMessage.POWER_CHARGING, (uint)power);
                }
            }
            else if ((flag & 0x4) == 0x4)
            {
                stat = "电量过低";
                NotifyMessage?.Invoke(dev, HidMessage.POWER_LOW, null);
            }
            else
            {
                NotifyMessage?.Invoke(dev, HidMessage.POWER_NORMAL, (uint)power);
            }

            Trace.WriteLine(string.Format("电池电量: {0}, 电池电压: {1}mV, 电池状态: {2}", power, voltage, stat));
            NotifyMessage?.Invoke(dev, HidMessage.POWER_VOLTAGE, voltage);
        }

        /// <summary>
        /// Builds a HotKey from byte 2 (the handle) and bytes 3 to 6 (event, type and two code
        /// bytes), and passes it on with KEY_MAP without logging.
        /// </summary>
        private void OnInputReportKeymap(HidDeviceType dev, byte[] report)
        {
            byte handle = report[2];
            HotKeyEvent evt = new HotKeyEvent(report[3]);
            HotKeyType type = new HotKeyType(report[4]);
            HotKeyCode code = new HotKeyCode(evt, type, report[5], report[6]);

            HotKey hotKey = new HotKey(handle, type, evt, code);
            NotifyMessage?.Invoke(dev, HidMessage.KEY_MAP, hotKey);
        }

        private void OnInputReportSceneMap(HidDeviceType dev, byte[] report)
        {
            byte map = report[2];

            Trace.WriteLine(string.Format("允许场景{0}: {1:x}", DeviceName(dev), map));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_SCENEMAP, map);
        }

        /// <summary>
        /// Each speed report also re-syncs the countdown from LocalConfig through InitAlarm. That
        /// runs while m_Mutex is already held, which is why the lock-free variant is used there.
        /// </summary>
        private void OnInputReportSpeed(HidDeviceType dev, byte[] report)
        {
            byte speed = report[2];

            Trace.WriteLine(string.Format("移动速度{0}: {1}", DeviceName(dev), speed));
            InitAlarm();
            NotifyMessage?.Invoke(dev, HidMessage.DEV_SPEED, speed);
        }

        /// <summary>
        /// Packs the enable flags into the high byte and the brightness into the low byte. For
        /// example flags 1 and power 80 give 0x150, or 336.
        /// </summary>
        private void OnInputReportLaser(HidDeviceType dev, byte[] report)
        {
            byte flags = report[2];
            byte power = report[3];

            Trace.WriteLine(string.Format("激光状态{0}: {1}, 亮度: {2}", DeviceName(dev), flags == 0 ? "禁用" : "启用", power));

            uint stat = (uint)(flags << 8) | power;
            NotifyMessage?.Invoke(dev, HidMessage.DEV_LASER, stat);
        }

        /// <summary>
        /// Any non-zero byte 2 counts as open.
        /// </summary>
        private void OnInputReportMicrophone(HidDeviceType dev, byte[] report)
        {
            bool open = (report[2] == 0) ? false : true;

            Trace.WriteLine(string.Format("麦克风  {0}: {1}", DeviceName(dev), open ? "开启" : "关闭"));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_MICROPHONE, open);
        }

        /// <summary>
        /// Same formatting as OnInputReportAddress, including the reversed byte order and the
        /// placeholder for all zeros. It raises DEV_BOND instead.
        /// </summary>
        private void OnInputReportBond(HidDeviceType dev, byte[] report)
        {
            bool valid = false;
            List<string> list = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                list.Insert(0, string.Format("{0:X2}", report[2 + i]));
                if(report[2 + i] != 0)
                {
                    valid = true;
                }
            }
            string sz = String.Join(":", list.ToArray());
            if(!valid)
            {
                sz = "----------";
            }

            Trace.WriteLine(string.Format("绑定地址{0}: {1}", DeviceName(dev), sz));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_BOND, sz);
        }

        /// <summary>
        /// The handle in byte 2 is only logged. The message always carries 0.
        /// </summary>
        private void OnInputReportCountdown(HidDeviceType dev, byte[] report)
        {
            Trace.WriteLine(string.Format("定时到期{0}：句柄{1}", DeviceName(dev), report[2]));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_COUNTDOWN, 0);
        }

        /// <summary>
        /// Byte 2 is cast to AdaptOS, and bytes 3-4 and 5-6 are the width and height,
        /// little-endian. For example 0x80,0x07 gives a width of 1920.
        /// </summary>
        private void OnInputReportAdapt(HidDeviceType dev, byte[] report)
        {
            AdaptOS os = (AdaptOS)report[2];
            ushort width = (ushort)(report[3] + (report[4] << 8));
            ushort height = (ushort)(report[5] + (report[6] << 8));

            Adapt adapt = new Adapt(os, width, height);
            Trace.WriteLine(string.Format("适配信息{0}: {1} {2}*{3}", DeviceName(dev), adapt.OsName(), width, height));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_ADAPT, adapt);
        }

        /// <summary>
        /// A state of zero is ignored. States 1 to 4 get log text, and other non-zero states are
        /// logged as unknown. The raw byte is passed on in every non-zero case.
        /// </summary>
        private void OnInputReportCalibrate(HidDeviceType dev, byte[] report)
        {
            if (report[2] != 0)
            {
                string stat = "";
                switch (report[2])
                {
                    case 1: stat = "正在校准"; break;
                    case 2: stat = "校准完成"; break;
                    case 3: stat = "校准错误"; break;
                    case 4: stat = "校准扰动"; break;
                    default: stat = "未知"; break;
                }
                Trace.WriteLine(string.Format("校准状态{0}: {1}", DeviceName(dev), stat));
                NotifyMessage?.Invoke(dev, HidMessage.DEV_CALIBRATE, (uint)report[2]);
            }
        }

        /// <summary>
        /// Only logs the pressed key bits and the wheel direction, and raises no message. Bit 0 of
        /// byte 3 means up, and any other non-zero value means down.
        /// </summary>
        private void OnInputReportQC(HidDeviceType dev, byte[] report)
        {
            if (report[2] != 0)
            {
                string sz = "";
                for (int i = 0; i < 8; i++)
                {
                    if ((report[2] & (1 << i)) != 0)
                    {
                        sz += string.Format("K{0} ", i);
                    }
                }
                Trace.WriteLine(string.Format("按下按键{0}: {1}", DeviceName(dev), sz));
            }
            if (report[3] != 0)
            {
                if ((report[3] & 0x01) != 0)
                {
                    Trace.WriteLine(string.Format("滚轮滚动{0}: 上", DeviceName(dev)));
                }
                else
                {
                    Trace.WriteLine(string.Format("滚轮滚动{0}: 下", DeviceName(dev)));
                }
            }
        }

        private void OnInputReportUpdate(HidDeviceType dev, byte[] report)
        {
        }

        /// <summary>
        /// Bytes 2 to 7 are decoded as ASCII, trimmed and stored in RemoteChip. Nothing is raised.
        /// </summary>
        private void OnInputReportJlChip(HidDeviceType dev, byte[] report)
        {
            List<byte> list = new List<byte>();
            list.Add(report[2]);
            list.Add(report[3]);
            list.Add(report[4]);
            list.Add(report[5]);
            list.Add(report[6]);
            list.Add(report[7]);

            RemoteChip = ASCIIEncoding.ASCII.GetString(list.ToArray()).Trim();

            Trace.WriteLine(string.Format("杰理芯片{0}: {1}", DeviceName(dev), RemoteChip));
        }

        /// <summary>
        /// The identifier comes in two 6-byte halves. Group 0 replaces RemotePid and group 1
        /// appends to it, so the full value is only right when part 0 arrives before part 1.
        /// </summary>
        private void OnInputReportJlPid(HidDeviceType dev, byte[] report, int group)
        {
            List<byte> list = new List<byte>();
            list.Add(report[2]);
            list.Add(report[3]);
            list.Add(report[4]);
            list.Add(report[5]);
            list.Add(report[6]);
            list.Add(report[7]);

            string sz = ASCIIEncoding.ASCII.GetString(list.ToArray());
            if (group == 0)
            {
                RemotePid = sz.Trim();
            }
            else
            {
                RemotePid += sz.Trim();
            }
            Trace.WriteLine(string.Format("杰理PID {0}: {1}", DeviceName(dev), RemotePid));
        }
        private void OnInputReportJlVid(HidDeviceType dev, byte[] report)
        {
            List<byte> list = new List<byte>();
            list.Add(report[2]);
            list.Add(report[3]);
            list.Add(report[4]);
            list.Add(report[5]);
            list.Add(report[6]);
            list.Add(report[7]);

            RemoteVid = ASCIIEncoding.ASCII.GetString(list.ToArray()).Trim();

            Trace.WriteLine(string.Format("杰理VID {0}: {1}", DeviceName(dev), RemoteVid));
        }

        private string AppName(InnerApp app)
        {
            switch (app)
            {
                case InnerApp.Annotation: return "无痕标注";
                case InnerApp.Writeboard: return "电子白板";
                default: return "未知";
            }
        }

        /// <summary>
        /// Byte 2 holds event bits and byte 3 holds status flags. The low four bits of byte 3 are
        /// an app number or a scene number, depending on the app flag. Events are checked in a
        /// fixed order inside one report, and attitude bytes 4 to 7 are handled afterwards for
        /// either mode.
        /// </summary>
        private void OnInputReportEvent(HidDeviceType dev, byte[] report)
        {
            byte cmd = report[2];
            byte flag = report[3];
            bool app = (flag & CMD_STATUS_INNERAPP) == CMD_STATUS_INNERAPP;
            bool attitude = (flag & CMD_STATUS_MOVING) == CMD_STATUS_MOVING;
            bool drawing = (flag & CMD_STATUS_DRAWING) == CMD_STATUS_DRAWING;
            if (app)
            {
                InnerApp value = (InnerApp)(flag & 0x0F);
                // Close wins over open when both bits are set. Opening a new app while another is
                // open first raises APP_CLOSE for the old one, so listeners always see a close
                // before the next open.
                if ((cmd & CMD_EVENTS_APP_CLOSE) == CMD_EVENTS_APP_CLOSE)
                {
                    Trace.WriteLine(string.Format("应用关闭: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_CLOSE, curApp);
                    curApp = InnerApp.None;
                }
                else if ((cmd & CMD_EVENTS_APP_OPEN) == CMD_EVENTS_APP_OPEN)
                {
                    if (curApp != InnerApp.None)
                    {
                        Trace.WriteLine(string.Format("应用关闭: {0}", AppName(curApp)));
                        NotifyMessage?.Invoke(dev, HidMessage.APP_CLOSE, curApp);
                    }
                    Trace.WriteLine(string.Format("应用打开: {0}", AppName(value)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_OPEN, value);
                    curApp = value;
                }

                if ((cmd & CMD_EVENTS_APP_START) == CMD_EVENTS_APP_START)
                {
                    Trace.WriteLine(string.Format("应用绘制开始: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_DRAW, true);
                }
                else if ((cmd & CMD_EVENTS_APP_STOP) == CMD_EVENTS_APP_STOP)
                {
                    Trace.WriteLine(string.Format("应用绘制结束: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_DRAW, false);
                }

                if ((cmd & CMD_EVENTS_APP_CLICK) == CMD_EVENTS_APP_CLICK)
                {
                    Trace.WriteLine(string.Format("应用点击{0:d}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_CLICK, curApp);
                }

                if ((cmd & CMD_EVENTS_APP_CLEAR) == CMD_EVENTS_APP_CLEAR)
                {
                    Trace.WriteLine(string.Format("应用清屏擦{0:d}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_CLEAR, curApp);
                }
                else if ((cmd & CMD_EVENTS_APP_RUBBER) == CMD_EVENTS_APP_RUBBER)
                {
                    Trace.WriteLine(string.Format("应用橡皮擦{0:d}", AppName(curApp)));
                    // Rubber and ink messages carry the app number from this report, while the
                    // click and clear messages carry curApp.
                    NotifyMessage?.Invoke(dev, HidMessage.APP_RUBBER, value);
                }
                else if ((cmd & CMD_EVENTS_APP_INK) == CMD_EVENTS_APP_INK)
                {
                    Trace.WriteLine(string.Format("应用墨迹擦{0:d}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_INK, value);
                }
            }
            else
            {
                Scene value = (Scene)(flag & 0x0F);
                // Close, switch and open are checked in that order. Because of m_bSceneOpen, a
                // report that has both switch and open set raises SCENE_OPEN only once. A close
                // also stores the reported scene in curScene.
                if ((cmd & CMD_EVENTS_SCENCE_CLOSE) == CMD_EVENTS_SCENCE_CLOSE)
                {
                    if (m_bSceneOpen)
                    {
                        m_bSceneOpen = false;
                        curScene = value;
                        Trace.WriteLine(string.Format("场景关闭{0:d}", curScene));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_CLOSE, curScene);
                    }
                }
                if ((cmd & CMD_EVENTS_SCENCE_SWITCH) == CMD_EVENTS_SCENCE_SWITCH)
                {
                    if (m_bSceneOpen)
                    {
                        m_bSceneOpen = false;
                        Trace.WriteLine(string.Format("场景关闭{0:d}", curScene));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_CLOSE, curScene);
                    }
                    m_bSceneOpen = true;
                    m_bAttitudeReset = true;
                    Trace.WriteLine(string.Format("场景切换{0:d}", value));
                    NotifyMessage?.Invoke(dev, HidMessage.SCENE_OPEN, value);
                    curScene = value;
                }
                if ((cmd & CMD_EVENTS_SCENCE_OPEN) == CMD_EVENTS_SCENCE_OPEN)
                {
                    if (!m_bSceneOpen)
                    {
                        m_bSceneOpen = true;
                        m_bAttitudeReset = true;
                        Trace.WriteLine(string.Format("场景打开{0:d}", value));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_OPEN, value);
                        curScene = value;
                    }
                }
                if ((cmd & CMD_EVENTS_SCENCE_START) == CMD_EVENTS_SCENCE_START)
                {
                    Trace.WriteLine(string.Format("场景开始{0:d}", value));
                    NotifyMessage?.Invoke(dev, HidMessage.SCENE_START, value);
                }
                else if ((cmd & CMD_EVENTS_SCENCE_CLEAR) == CMD_EVENTS_SCENCE_CLEAR)
                {
                    Trace.WriteLine(string.Format("场景重置{0:d}", value));
                    NotifyMessage?.Invoke(dev, HidMessage.SCENE_CLEAR, value);
                }
                if ((cmd & CMD_EVENTS_SCENCE_ZOOMIN) == CMD_EVENTS_SCENCE_ZOOMIN)
                {
                    Trace.WriteLine(string.Format("光圈放大"));
                    NotifyMessage?.Invoke(dev, HidMessage.SCENE_ZOOMIN, value);
                }
                else if ((cmd & CMD_EVENTS_SCENCE_ZOOMOUT) == CMD_EVENTS_SCENCE_ZOOMOUT)
                {
                    Trace.WriteLine(string.Format("光圈缩小"));
                    NotifyMessage?.Invoke(dev, HidMessage.SCENE_ZOOMOUT, value);
                }
            }

            // Pointer motion is forwarded for a Ring at any time, and for other devices only while
            // a scene or app is open. The angles are signed 16-bit radians with 12 fractional
            // bits, converted to degrees. For example 2048 / 4096 = 0.5 rad, which is about 28.65
            // degrees.
            if ((dev == HidDeviceType.Ring || m_bSceneOpen || curApp != InnerApp.None) && attitude)
            {
                double y = (short)(report[4] | (report[5] << 8)) / 4096.0 * 57.29578;
                double z = (short)(report[6] | (report[7] << 8)) / 4096.0 * 57.29578;

                if (m_bAttitudeReset)
                {
                    m_bAttitudeReset = false;
                    spotFilter.Init(y, z);
                }
                spotFilter.SpotUpdate(y, z, true);

                // The position itself stays in spotFilter. Listeners read it through SpotPosition,
                // and the message carries only the drawing flag.
                RefreshArg arg = new RefreshArg();
                arg.Drawing = drawing;
                arg.Reset = false;
                NotifyMessage?.Invoke(dev, HidMessage.SCENE_MOVING, arg);
            }
        }

        /// <summary>
        /// Runs every 100 ms under m_Mutex and does nothing while disconnected. It sends the
        /// heartbeat once per new timestamp value. When a running alarm's duration has passed, it
        /// raises ALARM and then restarts the alarm in cycle mode or clears it otherwise.
        /// </summary>
        private void OnTimer()
        {
            if (BleDev.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                return;
            }

            ulong timestamp = StaticMethods.GetTimeStamp();
            if(heartbeat != timestamp)
            {
                if(!SetMaster(HidDeviceType.NotDongle, 0xff, 0xff))
                {
                    Trace.WriteLine("发送心跳错误");
                }
                heartbeat = timestamp;
            }

            if(!isAlarmOpen || alarmDuration == 0)
            {
                return;
            }

            ulong current = StaticMethods.GetTimeStamp();
            // For example a start of 1000 with a duration of 600 fires on the first tick at 1600
            // or later. In cycle mode the next start becomes that tick's timestamp, so any
            // lateness is not carried over.
            if (current >= (alarmStartTime + alarmDuration))
            {
                DateTime date = StaticMethods.ConvertTimeStampToDateTime(alarmStartTime);
                uint type = LocalConfig.GetTimerMode();
                Trace.WriteLine(string.Format("{0}定时时间到. 开始时间: {1}. 时长: {2}", type == 0 ? "单次" : "间隔", date.ToShortTimeString(), alarmDuration));

                NotifyMessage?.Invoke(this.devType, HidMessage.ALARM, null);

                if (LocalConfig.GetTimerMode() == TimerSettings.ModeCycle)
                {
                    alarmStartTime = current;
                }
                else
                {
                    isAlarmOpen = false;
                    alarmDuration = 0;
                    alarmStartTime = 0;
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool after the operating characteristic is set. It marks the device
        /// open before notifying, so the next report does not trigger a status request, and then
        /// claims master through the base class.
        /// </summary>
        private void OnInserted()
        {
            lock (m_Mutex)
            {
                m_bDeviceOpened = true;
                m_bSceneOpen = false;

                NotifyConnect?.Invoke(BleDev.DeviceId);
                if(BleDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    Trace.WriteLine("蓝牙已连接");
                    NotifyMessage?.Invoke(this.devType, HidMessage.DEV_CONNECT, null);
                }
                else
                {
                    Trace.WriteLine("蓝牙未连接");
                    NotifyMessage?.Invoke(this.devType, HidMessage.DEV_DISCONNECT, null);
                }
                MasterClaim(HidDeviceType.NotDongle);
            }
        }

        /// <summary>
        /// A disconnect notification is sent only if the device was open. When the device is not
        /// paired any more, listeners get NotifyRemove and BleCore is disposed. A paired device
        /// keeps its session so it can reconnect through BleConnectionStatusChanged.
        /// </summary>
        private void OnRemoved()
        {
            lock (m_Mutex)
            {
                if (m_bDeviceOpened)
                {
                    m_bDeviceOpened = false;
                    Trace.WriteLine("蓝牙连接断开");
                    NotifyMessage?.Invoke(this.devType, HidMessage.DEV_DISCONNECT, null);
                }
                m_bSceneOpen = false;

                if(!BleDev.DeviceInformation.Pairing.IsPaired)
                {
                    Trace.WriteLine("蓝牙设备关闭");
                    NotifyRemove?.Invoke(BleDev.DeviceId);

                    bleCore.Dispose();
                }
            }
        }

        private ushort ReportRestTime(ulong secs)
        {
            if(secs % 60 == 0)
            {
                return (ushort)(secs / 60);
            }
            else
            {
                return (ushort)((secs / 60) + 1);
            }
        }

        /// <summary>
        /// Frames the payload with a leading byte of 0x40 plus the payload length, so a 5-byte
        /// buffer starts with 0x45. The write is skipped while disconnected, and true is returned
        /// in both cases.
        /// </summary>
        internal bool WriteReport(byte reportId, byte[] buf)
        {
            if (BleDev != null && BleDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                byte[] data = new byte[buf.Length + 1];
                data[0] = (byte)(0x40 + buf.Length);
                Array.Copy(buf, 0, data, 1, buf.Length);
                bleCore.Write(data);
            }
            return true;
        }

        /// <summary>
        /// Sends the buffer unframed, without the length byte that WriteReport adds.
        /// </summary>
        internal bool UpdateReport(byte reportId, byte[] buf)
        {
            if (BleDev != null && BleDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                bleCore.Write(buf);
            }
            return true;
        }

        /// <summary>
        /// Must be called once before use. It resets open, scene and alarm state, restores the last
        /// scene from LocalConfig (using Laser when it is None), starts matching, starts service
        /// discovery at once if already connected, and launches the timer thread. Every call starts
        /// a new thread.
        /// </summary>
        internal bool Init()
        {
            m_bTaskExit = false;
            isAlarmOpen = false;
            alarmDuration = 0;
            m_bDeviceOpened = false;
            m_bSceneOpen = false;
            this.RemoteFeature = null;
            this.curScene = (Scene)(int)LocalConfig.LastScene;
            if(this.curScene == Scene.None)
            {
                this.curScene = Scene.Laser;
            }
            this.curApp = InnerApp.None;

            bleCore.StartMatching(BleDev);
            if(BleDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                Trace.WriteLine("蓝牙设备已经连接，获取服务信息");
                this.bleCore.FindService();
            }

            Thread task = new Thread(new ThreadStart(BleHidTask));
            task.Start();

            return true;
        }
        /// <summary>
        /// Only sets the exit flag. The timer thread ends on its next loop check, within about 100
        /// ms.
        /// </summary>
        internal void Exit()
        {
            m_bTaskExit = true;
        }

        /// <summary>
        /// For a paired device it sets the type used in messages, and claims master and reports
        /// connected when a link exists. For an unpaired device it restarts matching and service
        /// discovery.
        /// </summary>
        internal void Activate(HidDeviceType devType)
        {
            if (BleDev.DeviceInformation.Pairing.IsPaired)
            {
                this.devType = devType;
                if(BleDev.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    MasterClaim(HidDeviceType.NotDongle);
                    NotifyMessage?.Invoke(devType, HidMessage.DEV_CONNECT, null);
                }
                else
                {
                    NotifyMessage?.Invoke(devType, HidMessage.DEV_DISCONNECT, null);
                }
            }
            else
            {
                bleCore.StartMatching(BleDev);
                bleCore.FindService();
            }
        }

        /// <summary>
        /// Pass-throughs to spotFilter. They run without m_Mutex, in parallel with the attitude
        /// updates made under the lock.
        /// </summary>
        internal void SpotReset(Rect screen, List<Rect> rects, System.Windows.Point point, double factor)
        {
            spotFilter.Reset(screen, rects, point, factor);
        }

        internal System.Windows.Point SpotPosition(ref double factor)
        {
            return spotFilter.SpotPosition(ref factor);
        }

        /// <summary>
        /// Sends SetMaster with arguments 3 and 0, while the heartbeat in OnTimer sends 0xff and
        /// 0xff.
        /// </summary>
        internal void MasterClaim(HidDeviceType dev)
        {
            Trace.WriteLine("主机声明");

            SetMaster(dev, 3, 0);
        }

        internal void KeymapStart(HidDeviceType dev = HidDeviceType.Dongle)
        {
        }

        internal bool IsDeviceOpen()
        {
            return m_bDeviceOpened;
        }

        /// <summary>
        /// Restores a configured alarm only if the current time falls inside its window. For
        /// example a start of 1000, 600 seconds and a current time of 1200 re-arm it with 400
        /// seconds left. In every other case, including timers that are turned off, a disable is
        /// sent to the device.
        /// </summary>
        private void InitAlarm()
        {
            if (LocalConfig.GetTimerEnable(true))
            {
                uint secs = (uint)LocalConfig.GetTimerDuration(UInt32.MaxValue);
                uint remind = (uint)LocalConfig.GetTimerRemind(UInt32.MaxValue);
                ulong start = LocalConfig.GetTimerStart(UInt32.MaxValue);

                ulong current = StaticMethods.GetTimeStamp();
                byte handle = LocalConfig.GetTimerHandle();

                if ((current >= start) && (current - start < secs))
                {
                    SetAlarmNolock(handle, true, start, secs, remind);
                    return;
                }
            }
            SetAlarmNolock(0, false, 0, 0, 0);
        }

        /// <summary>
        /// Assumes m_Mutex is held or not needed. A start of 0 means now. The fields are set before
        /// GetAlarmResTime runs, because that method reads them. A zero duration or zero remaining
        /// time turns an enable into a disable. The remaining seconds are narrowed to ushort for
        /// SetCountdown.
        /// </summary>
        private bool SetAlarmNolock(byte handle, bool enable, ulong start, uint secs, uint remind)
        {
            if(start == 0)
            {
                start = StaticMethods.GetTimeStamp();
            }

            alarmStartTime = start;
            alarmDuration = secs;

            uint rest = GetAlarmResTime();
            if(secs == 0 || rest == 0)
            {
                enable = false;
            }

            if (enable)
            {
                DateTime date = StaticMethods.ConvertTimeStampToDateTime(start);
                Trace.WriteLine(string.Format("开启定时器. 开始时间: {0}. 时长: {1}", date.ToString(), secs));

                byte mode = (byte)LocalConfig.GetTimerMode();
                byte shock = 1;

                byte music = 0;
                SetCountdown(HidDeviceType.NotDongle, handle, mode, shock, music, (ushort)rest, (ushort)remind);
            }
            else
            {
                Trace.WriteLine("关闭定时器");

                alarmStartTime = 0;
                alarmDuration = 0;

                byte mode = (byte)LocalConfig.GetTimerMode();
                SetCountdown(HidDeviceType.NotDongle, handle, mode, 0, 0, 0, 0);
            }
            isAlarmOpen = enable; 
            return true;
        }

        /// <summary>
        /// Public entry point that takes m_Mutex around SetAlarmNolock. It returns true in every
        /// case.
        /// </summary>
        internal bool SetAlarm(byte handle, bool enable, ulong start, uint secs, uint remind)
        {
            lock (m_Mutex)
            {
                SetAlarmNolock(handle, enable, start, secs, remind);
            }
            return true;
        }

        /// <summary>
        /// Gives the seconds left, or 0 when no alarm is set or it has expired. For example start
        /// 1000, duration 600 and now 1300 give 300.
        /// </summary>
        internal uint GetAlarmResTime()
        {
            if(alarmStartTime == 0 || alarmDuration == 0)
            {
                return 0;
            }

            ulong timestamp = StaticMethods.GetTimeStamp();
            if(timestamp >= (alarmStartTime + alarmDuration))
            {
                return 0;
            }
            return (uint)(alarmDuration - (timestamp - alarmStartTime));
        }

        internal uint GetAlarmTime()
        {
            return alarmDuration;
        }

        /// <summary>
        /// Prefers the complete 16-byte UUID, formatted as in the UUID report. Otherwise it returns
        /// the 48-bit id in decimal, which is "0" before any id report.
        /// </summary>
        internal string GetDeviceId()
        {
            if (remoteUuid != null && remoteUuid.Length == 16)
            {
                Guid uuid = new Guid(remoteUuid);
                return uuid.ToString().Replace("-", "").Replace("ffffffff", "");
            }
            else
            {
                return remoteId.ToString();
            }
        }

        internal string GetDeviceVender()
        {
            return RemoteVender.ToString();
        }

        internal Feature GetDeviceFeature()
        {
            return RemoteFeature;
        }

        internal string GetDeviceModel()
        {
            return RemoteModel.ToString();
        }

        internal void SceneClose()
        {
        }

        /// <summary>
        /// Signatures for the three events. The path arguments are the BluetoothLEDevice DeviceId
        /// strings.
        /// </summary>
        internal delegate void HidMessageEvent(HidDeviceType dev, HidMessage msg, object data);
        internal delegate void HidRemoveEvent(string path);

        internal delegate void HidConnectEvent(string path);
    }

}
