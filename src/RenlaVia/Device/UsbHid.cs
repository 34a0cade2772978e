/*
 * Bridges one USB HID receiver (the dongle) and the remote paired with it to the rest of the
 * program. Init starts a background thread that subscribes to the device's input and removal
 * events, announces the insert, and then runs OnTimer every 100 ms until the device disconnects or
 * Exit is called. Each input report is decoded into a command byte plus a dongle/remote flag and
 * sent to one handler per command. The handlers store identity fields, track connection, scene,
 * app and alarm state, and raise NotifyMessage so listeners can react. m_Mutex serializes report
 * handling, the timer tick and SetAlarm, because all three read and write the same state fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using RenlaVia.Utils;
using System.Runtime.InteropServices;

using RenlaVia.Model;
using RenlaVia.Model.HotKey;
using System.Text;
using RenlaVia.Device.Spot;

namespace RenlaVia.Device
{
    /// <summary>
    /// Outgoing commands come from the Command base class, whose SetReport event is routed to
    /// WriteReport. Incoming reports are parsed here into NotifyMessage events; NotifyConnect and
    /// NotifyRemove carry the device path.
    /// </summary>
    internal class UsbHid : Command
    {
        /// <summary>
        /// The underlying HID device that every report is read from and written to; UsbHidTask
        /// closes it when the worker loop ends.
        /// </summary>
        internal UsbDevice UsbDev;        

        /// <summary>
        /// Packed 48-bit identifiers built by OnInputReportDevID. GetDeviceId and GetDeviceInfo
        /// fall back to them when no UUID has been collected.
        /// </summary>
        private ulong dongleId;        
        private ulong remoteId;

        /// <summary>
        /// UUID byte buffers filled chunk by chunk in OnInputReportDeviceUuid. They stay null until
        /// a start chunk arrives.
        /// </summary>
        private byte[] dongleUuid;
        private byte[] remoteUuid;

        /// <summary>
        /// Raw alias bytes built with the same chunk scheme as the UUIDs, then decoded into
        /// RemoteAlias once full.
        /// </summary>
        private byte[] remoteAlias;

        internal string RemoteAlias = "";
        internal string RemoteVender = "";
        internal string RemoteModel = "";

        private string DongleVender = "";
        private string DongleModel = "";
        internal string DongleChip = "";
        internal string DonglePid = "";
        internal string DongleVid = "";
        internal string RemoteChip = "";
        internal string RemotePid = "";
        internal string RemoteVid = "";
        
        /// <summary>
        /// Last feature block the device reported; it stays null after Init until a feature report
        /// arrives.
        /// </summary>
        private Feature deviceFeature;

        /// <summary>
        /// Set whenever a scene opens so that the next motion sample re-seeds spotFilter before
        /// updating it, instead of moving on from stale angles.
        /// </summary>
        private bool m_bAttitudeReset;

        /// <summary>
        /// Polled once per loop pass by UsbHidTask, so after Exit the worker stops within about one
        /// 100 ms sleep.
        /// </summary>
        private bool m_bTaskExit;
        /// <summary>
        /// Held around OnInputReport, OnTimer, OnInserted, OnRemoved and SetAlarm so these never
        /// interleave on the shared fields below.
        /// </summary>
        private Object m_Mutex = new Object();

        /// <summary>
        /// Inserted means the dongle is present; opened means a status report has shown the remote
        /// powered on. Opened is cleared whenever the remote reports unplugged or the dongle is
        /// removed.
        /// </summary>
        private bool m_bDeviceInsert;
        private bool m_bDeviceOpened;

        /// <summary>
        /// curScene and curApp hold the last scene or inner app opened by event reports.
        /// m_bSceneOpen together with curApp decides whether motion samples are processed.
        /// </summary>
        private bool m_bSceneOpen;
        private Scene curScene;
        private InnerApp curApp;

        /// <summary>
        /// Alarm state, kept in the seconds timestamp from GetTimeStamp(false): OnTimer fires when
        /// now reaches alarmStartTime + alarmDuration, and zero duration means no alarm.
        /// </summary>
        private bool isAlarmOpen;
        private UInt32 alarmDuration;
        private UInt64 alarmStartTime;

        /// <summary>
        /// Nonzero while waiting for the dongle to answer the master claim. OnInserted sets it, and
        /// a DEVID or UUID report clears it to stop OnTimer's 2-second re-claims.
        /// </summary>
        private UInt64 claimCheckTime;

        /// <summary>
        /// Whole second of the last heartbeat sent, so OnTimer sends at most one heartbeat per
        /// second.
        /// </summary>
        private UInt64 heartbeat;

        /// <summary>
        /// Smoothing filter fed yaw and pitch from motion events; SpotReset and SpotPosition expose
        /// it to callers.
        /// </summary>
        private SpotScene spotFilter = new SpotScene();

        /// <summary>
        /// Single channel for decoded device information. The payload object's type depends on the
        /// message, for example string for model, UInt32 for battery power and RefreshArg for
        /// motion.
        /// </summary>
        internal delegate void HidMessageEvent(HidDeviceType dev, HidMessage msg, object data);
        internal event HidMessageEvent NotifyMessage;

        /// <summary>
        /// Raised with the device path when the dongle is removed.
        /// </summary>
        internal delegate void HidRemoveEvent(string path);
        internal event HidRemoveEvent NotifyRemove;

        /// <summary>
        /// Raised with the device path when a status report shows the remote powering on.
        /// </summary>
        internal delegate void HidConnectEvent(string path);
        internal event HidConnectEvent NotifyConnect;

        internal UsbHid(UsbDevice device)
        {
            UsbDev = device;

            // Routes every report that the Command base class builds through WriteReport to this
            // device.
            base.SetReport += WriteReport;

        }

        /// <summary>
        /// Picks the first non-empty of alias, remote model and dongle model, and falls back to a
        /// fixed placeholder text when none is known.
        /// </summary>
        internal string Name()
        {
            if (RemoteAlias != null && RemoteAlias.Length > 0)
            {
                return RemoteAlias;
            }
            if (RemoteModel != null && RemoteModel.Length > 0)
            {
                return RemoteModel;
            }
            if (DongleModel != null && DongleModel.Length > 0)
            {
                return DongleModel;
            }
            return "未知设备";
        }

        /// <summary>
        /// Returns one of three fixed texts: opened wins over inserted, and neither gives the
        /// not-inserted text.
        /// </summary>
        internal string Status()
        {
            if (m_bDeviceOpened)
            {
                return "已连接";
            }
            else if (m_bDeviceInsert)
            {
                return "未连接";
            }
            return "未插入";
        }

        /// <summary>
        /// Runs on the thread started by Init and owns the device for its lifetime. Any exception
        /// ends the loop, and the finally block closes the device in every case.
        /// </summary>
        private void UsbHidTask()
        {
            try
            {
                // The handlers are attached before OnInserted sends the master claim, so the
                // dongle's reply cannot arrive before anything is listening.
                UsbDev.deviceInputReport += OnInputReportSafe;
                UsbDev.deviceRemoved += OnRemoved;

                OnInserted();

                // Runs while the device reports connected; after a physical removal IsConnected
                // turns false and the loop ends on its own.
                while (UsbDev.IsConnected)
                {
                    if (m_bTaskExit)
                    {
                        break;
                    }

                    Thread.Sleep(100);
                    // The timer runs under the same lock as report handling, so alarm and claim
                    // fields are never changed halfway through a report.
                    lock (m_Mutex)
                    {
                        OnTimer();
                    }                    
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("打开设备异常：" + e.Message);
            }
            finally
            {
                Trace.WriteLine("设备关闭");
                // Closing here also covers the case where OnInserted or OnTimer threw.
                UsbDev.close();
            }
        }

        /// <summary>
        /// Null reports are dropped; every other report is handled under m_Mutex.
        /// </summary>
        private void OnInputReportSafe(Byte[] report)
        {
            if (report != null)
            {
                lock (m_Mutex)
                {
                    OnInputReport(report);
                }
            }
            
        }

        /// <summary>
        /// Decodes report[1] as command plus source and dispatches on the command. Unknown commands
        /// are ignored, but they still reach the status request at the end.
        /// </summary>
        private void OnInputReport(Byte[] report)
        {
            // Bit 7 marks the source and the low seven bits are the command. For example 0x8C
            // gives command 0x0C with source value 1, and 0x0C alone gives the same command with
            // source value 0.
            byte cmd = (byte)(report[1] & (~0x80));
            HidDeviceType dev = (HidDeviceType)((report[1]&0x80) == 0x80 ? 1 : 0);

            switch (cmd)
            {
                case CMD_STATUS:        //0x8C
                    OnInputReportStatus(dev, report);
                    break;
                case CMD_FEATURE:   //0x89
                    OnInputReportFeature(dev, report);
                    break;
                case CMD_MODEL:   //0x84
                    OnInputReportModel(dev, report);
                    break;
                case CMD_VENDER:   //0x82
                    OnInputReportVender(dev, report);
                    break;
                case CMD_HARDWARE:  //0x87
                    OnInputReportHardware(dev, report);
                    break;
                case CMD_FIRMWARE:  //0x86
                    OnInputReportFirmware(dev, report);
                    break;
                case CMD_DEVID:   //0x83
                    // An identity reply proves the dongle answered, so OnTimer stops re-sending
                    // the master claim.
                    claimCheckTime = 0;
                    OnInputReportDevID(dev, report);
                    break;
                case CMD_UUID:  //0x99
                    claimCheckTime = 0;
                    OnInputReportUUID(dev, report);
                    break;
                case CMD_REMOTE_MODEL:   //0x9a
                    OnInputReportRemoteModel(dev, report);
                    break;
                case CMD_REMOTE_ALIAS:   //0x9b
                    OnInputReportRemoteAlias(dev, report);
                    break;
                case CMD_ADDRESS: //0x85
                    OnInputReportAddress(dev, report);
                    break;
                case CMD_EVENTS:   //0x8a
                    OnInputReportEvent(dev, report);
                    break;
                case CMD_BATTERY://0x8B
                    OnInputReportBattery(dev, report);
                    break;
                case CMD_MEMS:     //0x94
                    OnInputReportMemsModel(dev, report);
                    break;
                case CMD_PLATFORM:     //0x95
                    OnInputReportPlatform(dev, report);
                    break;
                case CMD_KEYMAP:    //0x88
                    OnInputReportKeymap(dev, report);
                    break;

                case CMD_SCENEMAP:     //0x96
                    OnInputReportSceneMap(dev, report);
                    break;
                case CMD_SPEED:    //0x97
                    OnInputReportSpeed(dev, report);
                    break;

                case CMD_MICROPHONE:     //0x9d
                    OnInputReportMicrophone(dev, report);
                    break;
                case CMD_UPDATE: //0x98
                    OnInputReportUpdate(dev, report);
                    break;
                case CMD_BOND:    //0x92
                    OnInputReportBond(dev, report);
                    break;
                case CMD_COUNTDOWN:  //0x8e
                    OnInputReportCountdown(dev, report);
                    break;
                case CMD_CALIBRATE: //0x9c
                    OnInputReportCalibrate(dev, report);
                    break;
                case CMD_CDROM: //0xA6
                    OnInputReportCdrom(dev, report);
                    break;
                case CMD_LASER:    //0xa7
                    OnInputReportLaser(dev, report);
                    break;
                case CMD_JL_CHIP:    //0x31
                    OnInputReportJlChip(dev, report);
                    break;
                case CMD_JL_PID0:    //0x32
                    OnInputReportJlPid(dev, report, 0);
                    break;
                case CMD_JL_PID1:    //0x33
                    OnInputReportJlPid(dev, report, 1);
                    break;
                case CMD_JL_VID:    //0x34
                    OnInputReportJlVid(dev, report);
                    break;
            }

            // As long as the remote is not known to be opened, any report not from the dongle asks
            // the dongle for status, so a connection can be recognized from whichever report
            // arrives first.
            if ((dev != HidDeviceType.Dongle) && !m_bDeviceOpened)
            {
                RequestStatus(HidDeviceType.Dongle);
            }


        }

        /// <summary>
        /// Tracks the opened flag from report[2]: bit 0 means powered on and bit 2 means unplugged.
        /// </summary>
        private void OnInputReportStatus(HidDeviceType dev, Byte[] report)
        {
            byte basic = report[2];
            bool bPowerOn = ((basic & 0x01) == 0x01) ? true : false;
            // Bit 2 is checked first, so a report with both bits set counts as a disconnect. A
            // disconnect is announced only while the dongle is inserted, and it is not repeated on
            // power-on reports once already opened.
            if ((basic & 0x04) == 0x04)//拔出
            {
                m_bDeviceOpened = false;
                m_bSceneOpen = false;
                if (m_bDeviceInsert)
                {
                    Trace.WriteLine("设备电源关闭");
                    NotifyMessage?.Invoke(dev, HidMessage.DEV_DISCONNECT, null);
                }
            }
            else if (bPowerOn && !m_bDeviceOpened)
            {
                // The scene flag is reset so the next event report opens a scene afresh instead of
                // assuming the old one is still open.
                m_bDeviceOpened = true;
                m_bSceneOpen = false;
                NotifyConnect?.Invoke(this.UsbDev.DevicePath);
                Trace.WriteLine("设备电源开启");
                NotifyMessage?.Invoke(dev, HidMessage.DEV_CONNECT, null);
                // After connecting, the host claims master on the remote side as well as on the
                // dongle.
                MasterClaim(HidDeviceType.NotDongle);
            }
        }
        /// <summary>
        /// Log helper that wraps the dongle or remote model in parentheses, depending on the
        /// source.
        /// </summary>
        private string DeviceName(HidDeviceType dev)
        {
            return dev == HidDeviceType.Dongle ? "(" + DongleModel.ToString() + ")" : "(" + RemoteModel.ToString() + ")";
        }

        /// <summary>
        /// Copies the six payload bytes report[2..7] into a new Feature, replaces any earlier one,
        /// and forwards it.
        /// </summary>
        private void OnInputReportFeature(HidDeviceType dev, Byte[] report)
        {
            Byte[] data = new Byte[6];
            data[0] = report[2];
            data[1] = report[3];
            data[2] = report[4];
            data[3] = report[5];
            data[4] = report[6];
            data[5] = report[7];


            deviceFeature = new Feature(data);
            Trace.WriteLine(String.Format("功能形态{0}: {1}", DeviceName(dev), deviceFeature.FeatureInfo()));

            NotifyMessage?.Invoke(dev, HidMessage.DEV_FEATURE, deviceFeature);
        }

        /// <summary>
        /// Builds the model string from three characters, where zero bytes become spaces, followed
        /// by a 16-bit little-endian number and one suffix character.
        /// </summary>
        private void OnInputReportModel(HidDeviceType dev, Byte[] report)
        {
            string s = "";
            s += report[2] == 0 ? ' ' : (char)report[2];
            s += report[3] == 0 ? ' ' : (char)report[3];
            s += report[4] == 0 ? ' ' : (char)report[4];

            // The number and suffix are added only when the trimmed prefix is not empty. For
            // example 'A','B','C',0x2C,0x01,'X' gives "ABC" + 300 + "X" = "ABC300X", while an
            // all-zero prefix leaves an empty model.
            s = s.Trim();
            if (s.Length != 0)
            {
                int minor = report[5];
                minor += (report[6] << 8);
                s += minor.ToString();
                s += (char)report[7];
                s = s.Replace(" ", "");
            }
            if (dev == HidDeviceType.Dongle)
            {
                DongleModel = s;
            }
            else
            {
                this.RemoteModel = s;
                Trace.WriteLine(String.Format("设备连接{0}: 接收器", DeviceName(dev)));
                // A model report from the remote side also raises DEV_DUALMODE_BLE with false,
                // alongside the connection log.
                NotifyMessage?.Invoke(dev, HidMessage.DEV_DUALMODE_BLE, false);
            }
            Trace.WriteLine(String.Format("设备型号{0}: {1}", DeviceName(dev), s));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_MODEL, s);
        }

        /// <summary>
        /// Same encoding as OnInputReportModel, but the result always goes to RemoteModel whichever
        /// source sent it.
        /// </summary>
        private void OnInputReportRemoteModel(HidDeviceType dev, Byte[] report)
        {
            
            string s = "";
            s += report[2] == 0 ? ' ' : (char)report[2];
            s += report[3] == 0 ? ' ' : (char)report[3];
            s += report[4] == 0 ? ' ' : (char)report[4];

            s = s.Trim();
            if (s.Length != 0)
            {
                int minor = report[5];
                minor += (report[6] << 8);
                s += minor.ToString();
                s += (char)report[7];
                s = s.Replace(" ", "");
            }

            this.RemoteModel = s;
            Trace.WriteLine(String.Format("绑定型号{0}: {1}", DeviceName(dev), s));
            NotifyMessage?.Invoke(dev, HidMessage.REMOTE_MODEL, s);
        }
        
        /// <summary>
        /// Same layout as the model report, but zero bytes are kept as characters and the result is
        /// not trimmed before the number is added.
        /// </summary>
        private void OnInputReportMemsModel(HidDeviceType dev, Byte[] report)
        {
            string s = "";
            s += (char)(report[2]);
            s += (char)(report[3]);
            s += (char)(report[4]);
            int minor = report[5];
            minor += (report[6] << 8);
            s += minor.ToString();
            s += (char)report[7];
            s = s.Replace(" ", "");

            // Two short codes are widened to full part names; any other string is forwarded as
            // built.
            if (s == "LSM63")
            {
                s = "LSM6DS3";
            }
            else if (s == "LSM60")
            {
                s = "LSM6DS0";
            }

            Trace.WriteLine(String.Format("陀螺仪型号{0}: {1}", DeviceName(dev), s));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_MEMS, s);
        }
        /// <summary>
        /// Same string layout as the MEMS report, with no renaming.
        /// </summary>
        private void OnInputReportPlatform(HidDeviceType dev, Byte[] report)
        {
            string s = "";
            s += (char)(report[2]);
            s += (char)(report[3]);
            s += (char)(report[4]);
            int minor = report[5];
            minor += (report[6] << 8);
            s += minor.ToString();
            s += (char)report[7];
            s = s.Replace(" ", "");

            Trace.WriteLine(String.Format("主芯片型号{0}: {1}", DeviceName(dev), s));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_PLATFORM, s);
        }
        

        /// <summary>
        /// Takes at most five characters from report[2..6] and stops at the first space or zero
        /// byte, so "AB C" yields "AB".
        /// </summary>
        private void OnInputReportVender(HidDeviceType dev, Byte[] report)
        {
            string s = "";

            for (int n = 2; n < 7; n++)
            {
                if (report[n] == ' ' || report[n] == 0)
                {
                    break;
                }
                s += (char)report[n];
            }

            if (dev == HidDeviceType.Dongle)
            {
                DongleVender = s;
            }
            else
            {
                RemoteVender = s;
            }

            Trace.WriteLine(String.Format("厂商编码{0}: {1}", DeviceName(dev), s));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_VENDER, s);
        }

        /// <summary>
        /// Returns two strings. The first is "major.minor" from the first two bytes; the second
        /// comes from a 24-bit little-endian number at offset+3..5, which is read as year, month
        /// and day digits.
        /// </summary>
        private string [] ParserVersionInfo(Byte[] data, int offset)
        {
            string[] s = new string[2];
            s[0] = String.Format("{0}.{1}", data[offset + 0], data[offset + 1]);
            //string s: offset 3~5; release yy/mm/dd
            int scode = data[offset + 3] + (data[offset + 4] << 8) + (data[offset + 5] << 16);
            // The number is split decimally: year = scode / 10000, month = the next two digits,
            // day = the last two, and 2000 is added to the year.
            int y = scode / 10000;
            int m = (scode % 10000) / 100;
            int d = (scode % 100);
            s[1] = String.Format("{0}/{1}/{2}", y + 2000, m, d);

            return s;
        }

        private void OnInputReportFirmware(HidDeviceType dev, Byte[] report)
        {
            string[] s = ParserVersionInfo(report, 2);
            Trace.WriteLine(String.Format("固件版本{0}: {1} {2}", DeviceName(dev), s[0], s[1]));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_FIRMWARE, s);
        }
        private void OnInputReportHardware(HidDeviceType dev, Byte[] report)
        {
            string[] s = ParserVersionInfo(report, 2);
            Trace.WriteLine(String.Format("硬件版本{0}: {1} {2}", DeviceName(dev), s[0], s[1]));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_HARDWARE, s);
        }
        /// <summary>
        /// Packs report[2..7] little-endian into a 48-bit id. Bit 15 selects the 'D' or 'P' prefix,
        /// bits 32..37 give a number padded to four digits, and the low 32 bits follow as a
        /// decimal.
        /// </summary>
        private void OnInputReportDevID(HidDeviceType dev, Byte[] report)
        {
            UInt64 mid = 0;
            mid = report[2];
            mid |= ((UInt64)report[3] << 8);
            mid |= ((UInt64)report[4] << 16);
            mid |= ((UInt64)report[5] << 24);
            mid |= ((UInt64)report[6] << 32);
            mid |= ((UInt64)report[7] << 40);
            // Example: bytes 0x01,0x80,0,0,0x05,0 give mid 0x000500008001. Bit 15 is set, the
            // upper field is 5 and the low word is 32769, so the text is "D000532769".
            bool combo = (mid & 0x00008000) == 0x00008000;
            UInt32 vid = (UInt32)(mid >> 32) & 0x3f;
            UInt32 pid = (UInt32)(mid & 0x00000000ffffffff);
            // A zero low word is ignored completely: no id is stored and nothing is sent.
            if (pid != 0)
            {
                string s = combo ? String.Format("D{0:d4}{1}", vid, pid) : String.Format("P{0:d4}{1}", vid, pid);
                Trace.WriteLine(String.Format("设备ID: {0}({1:X})", s, mid));

                if (dev != HidDeviceType.Dongle)
                {
                    remoteId = mid;
                    // Only the remote's id is saved to LocalConfig; a later complete UUID from the
                    // remote overwrites it with the UUID text.
                    LocalConfig.SetDeviceId(remoteId.ToString());
                }
                else
                {
                    dongleId = mid;
                }
                NotifyMessage?.Invoke(dev, HidMessage.DEV_IDINFO, s);
            }
        }

        /// <summary>
        /// Rebuilds a byte array sent in five-byte chunks. report[2] is the chunk index, and each
        /// chunk's bytes start at index * 5. Shared by the dongle and remote buffers through the
        /// ref parameter.
        /// </summary>
        private void OnInputReportDeviceUuid(HidDeviceType dev, Byte[] report, ref byte[] deviceUuid)
        {
            byte offset = report[2];
            // A set high bit marks the first chunk. Its low seven bits give the total length, and
            // a fresh buffer replaces any partial one.
            if ((offset & 0x80) != 0)
            {
                int len = offset & 0x7f;
                offset = 0;
                deviceUuid = new byte[len];
            }
            // Chunks arriving before any start chunk are dropped because there is no buffer to
            // write into.
            if (deviceUuid != null)
            {
                // Example for length 16: chunks 0..3 write positions 0..15. Chunk 3 writes
                // position 15 and then finds position 16 out of range, which marks the buffer
                // ready.
                int pos = offset * 5;
                bool ready = false;
                for (int n = 0; n < 5; n++)
                {
                    if (pos < deviceUuid.Length)
                    {
                        deviceUuid[pos++] = report[3 + n];
                    }
                    else
                    {
                        ready = true;
                        break;
                    }
                }
                // Ready is set only when a chunk runs past the end of the buffer inside its
                // five-byte loop; until then each chunk just stores its bytes.
                if (ready)
                {
                    // Guid(byte[]) requires exactly 16 bytes; the text form is then stripped of
                    // dashes and of every run of eight 'f' characters.
                    var guid = new Guid(deviceUuid);
                    string s = guid.ToString();
                    s = s.Replace("-", "").Replace("ffffffff", "");
                    Trace.WriteLine(String.Format("设备UUID: {0}", s));
                    if (dev != HidDeviceType.Dongle)
                    {
                        LocalConfig.SetDeviceId(s);
                    }
                    NotifyMessage?.Invoke(dev, HidMessage.DEV_IDINFO, s);
                }
            }
        }
        /// <summary>
        /// Picks the dongle or remote buffer by source so the two UUIDs are assembled
        /// independently.
        /// </summary>
        private void OnInputReportUUID(HidDeviceType dev, Byte[] report)
        {
            if (dev == HidDeviceType.Dongle)
            {
                OnInputReportDeviceUuid(dev, report, ref dongleUuid);
            }
            else
            {
                OnInputReportDeviceUuid(dev, report, ref remoteUuid);
            }
        }

        /// <summary>
        /// Same chunk protocol as OnInputReportDeviceUuid, filling remoteAlias instead.
        /// </summary>
        private void OnInputReportRemoteAlias(HidDeviceType dev, Byte[] report)
        {
            byte offset = report[2];
            if ((offset & 0x80) != 0)
            {
                int len = offset & 0x7f;
                offset = 0;
                remoteAlias = new byte[len];
            }
            if (remoteAlias != null)
            {
                int pos = offset * 5;
                bool ready = false;
                for (int n = 0; n < 5; n++)
                {
                    if (pos < remoteAlias.Length)
                    {
                        remoteAlias[pos++] = report[3 + n];
                    }
                    else
                    {
                        ready = true;
                        break;
                    }
                }
                if (ready)
                {
                    // The alias is decoded as UTF-8 and stored in RemoteAlias whichever side sent
                    // it; only the log label differs by source.
                    this.RemoteAlias = Encoding.UTF8.GetString(remoteAlias);
                    if (dev == HidDeviceType.Dongle)
                    {
                        Trace.WriteLine(String.Format("绑定别名{0}: {1}", DeviceName(dev), RemoteAlias));
                    }
                    else
                    {
                        Trace.WriteLine(String.Format("设备别名{0}: {1}", DeviceName(dev), RemoteAlias));
                    }
                    NotifyMessage?.Invoke(dev, HidMessage.REMOTE_ALIAS, RemoteAlias);
                }
            }
        }
        
        /// <summary>
        /// Formats the six address bytes as colon-separated hex.
        /// </summary>
        private void OnInputReportAddress(HidDeviceType dev, Byte[] report)
        {
            bool bValid = false;
            List<string> mac = new List<string>();
            for (int n = 0; n < 6; n++)
            {
                // Inserting each byte at the front reverses the order: bytes 0x11..0x66 become
                // "66:55:44:33:22:11".
                mac.Insert(0, String.Format("{0:X2}", report[2 + n]));
                if (report[2 + n] != 0) bValid = true;
            }
            string addr = String.Join(":", mac.ToArray());
            // An all-zero address is replaced by a dash placeholder so that listeners never get
            // "00:00:00:00:00:00".
            if (!bValid)
            {
                addr = "----------";
            }
            Trace.WriteLine(String.Format("连接地址{0}: {1}", DeviceName(dev), addr));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_ADDRESS, addr);
        }
        /// <summary>
        /// report[2] is forwarded as power, report[3] holds status bits, and report[4..5] hold a
        /// little-endian voltage.
        /// </summary>
        private void OnInputReportBattery(HidDeviceType dev, Byte[] report)
        {
            Byte power = report[2];
            Byte state = report[3];
            // Example: 0x10,0x0E gives 0x0E10 = 3600 mV.
            UInt32 voltage = (((UInt32)report[5]) << 8) + report[4];
            string s = "电量正常";
            // Bit 0 means charging, and within it bit 1 means full. Bit 2 (low) is checked only
            // when not charging. Otherwise the state is normal.
            if ((state & 1) == 1)
            {
                if ((state & 2) == 2)
                {
                    s = "已经充满";
                    NotifyMessage?.Invoke(dev, HidMessage.POWER_FULL, null);
                }
                else
                {
                    s = "正在充电";
                    NotifyMessage?.Invoke(dev, HidMessage.POWER_CHARGING, (UInt32)power);
                }
            }
            else if ((state & 4) == 4)
            {
                s = "电量过低";
                NotifyMessage?.Invoke(dev, HidMessage.POWER_LOW, null);
            }
            else
            {
                NotifyMessage?.Invoke(dev, HidMessage.POWER_NORMAL, (UInt32)power);
            }
            Trace.WriteLine(String.Format("电池电量: {0}, 电池电压: {1}mV, 电池状态: {2}", power, voltage, s));
            // Sent after whichever state message was chosen, so every battery report produces two
            // notifications.
            NotifyMessage?.Invoke(dev, HidMessage.POWER_VOLTAGE, voltage);
        }

        /// <summary>
        /// Key map entries are taken only from the remote. The handle, event, type and two code
        /// bytes are wrapped in a HotKey.
        /// </summary>
        private void OnInputReportKeymap(HidDeviceType dev, Byte[] report)
        {
            if (dev == HidDeviceType.Dongle) return;

            byte handle = report[2];//编码句柄
            HotKeyEvent evt = new HotKeyEvent(report[3]);
            HotKeyType type = new HotKeyType(report[4]);
            HotKeyCode code = new HotKeyCode(evt, type, report[5], report[6]);

            HotKey key = new HotKey(handle, type, evt, code);

            NotifyMessage?.Invoke(dev, HidMessage.KEY_MAP, key);
        }
        
        /// <summary>
        /// Forwards report[2] unchanged; the log shows it in hex.
        /// </summary>
        private void OnInputReportSceneMap(HidDeviceType dev, Byte[] report)
        {
            byte map = report[2];
            Trace.WriteLine(String.Format("允许场景{0}: {1:x}", DeviceName(dev), map));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_SCENEMAP, map);
        }
        /// <summary>
        /// Besides forwarding the speed, each speed report re-syncs the alarm through InitAlarm,
        /// which sends the countdown to the remote again.
        /// </summary>
        private void OnInputReportSpeed(HidDeviceType dev, Byte[] report)
        {
            byte speed = report[2];
            Trace.WriteLine(String.Format("移动速度{0}: {1}", DeviceName(dev), speed));
            InitAlarm();
            NotifyMessage?.Invoke(dev, HidMessage.DEV_SPEED, speed);
        }
        
        /// <summary>
        /// Packs enable into the high byte and brightness into the low byte: enable 1 with
        /// brightness 0x40 gives 0x140.
        /// </summary>
        private void OnInputReportLaser(HidDeviceType dev, Byte[] report)
        {
            Byte enable = report[2];
            Byte light = report[3];
            Trace.WriteLine(String.Format("激光状态{0}: {1}, 亮度: {2}", DeviceName(dev), enable == 0 ? "禁用" : "启用", light));
            UInt32 result = ((UInt32)(enable)) << 8;
            result += light;
            NotifyMessage?.Invoke(dev, HidMessage.DEV_LASER, result);
        }

        /// <summary>
        /// Any nonzero byte counts as enabled.
        /// </summary>
        private void OnInputReportMicrophone(HidDeviceType dev, Byte[] report)
        {
            bool enable = (report[2] == 0) ? false : true;
            Trace.WriteLine(String.Format("麦克风  {0}: {1}", DeviceName(dev), enable ? "开启" : "关闭"));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_MICROPHONE, enable);
        }

        /// <summary>
        /// Bond addresses are taken only from the dongle, using the same reversed hex format as
        /// OnInputReportAddress.
        /// </summary>
        private void OnInputReportBond(HidDeviceType dev, Byte[] report)
        {
            if (dev != HidDeviceType.Dongle) return;

            bool bValid = false;
            List<string> mac = new List<string>();
            for (int n = 0; n < 6; n++)
            {
                mac.Insert(0, String.Format("{0:X2}", report[2 + n]));
                if (report[2 + n] != 0) bValid = true;
            }
            string addr = String.Join(":", mac.ToArray());
            if (!bValid)
            {
                addr = "----------";
            }
            Trace.WriteLine(String.Format("绑定地址{0}: {1}", DeviceName(dev), addr));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_BOND, addr);

        }
        /// <summary>
        /// The handle in report[2] appears only in the log; listeners receive 0.
        /// </summary>
        private void OnInputReportCountdown(HidDeviceType dev, Byte[] report)
        {
            Trace.WriteLine(String.Format("定时到期{0}：句柄{1}", DeviceName(dev), report[2]));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_COUNTDOWN, 0);
        }

        /// <summary>
        /// State 0 is ignored. States 1 to 3 and unknown values are forwarded as the raw number,
        /// and only the log text differs.
        /// </summary>
        private void OnInputReportCalibrate(HidDeviceType dev, Byte[] report)
        {
            if (report[2] != 0)
            {
                string s = "";
                switch (report[2])
                {
                    case 1:
                        s = "正在校准";
                        break;
                    case 2:
                        s = "校准完成";
                        break;
                    case 3:
                        s = "校准错误";
                        break;
                    default:
                        s = "未知";
                        break;
                }
                Trace.WriteLine(String.Format("校准状态{0}: {1}", DeviceName(dev), s));
                NotifyMessage?.Invoke(dev, HidMessage.DEV_CALIBRATE, (UInt32)report[2]);
            }
        }
        
        //0x81 CD 存
        //0x01 CD 空
        //0x00CD ERROR
        private void OnInputReportCdrom(HidDeviceType dev, Byte[] report)
        {
            // report[2..5] form a little-endian 32-bit size code and report[6] is the state.
            uint size = report[2];
            size += ((uint)report[3] << 8);
            size += ((uint)report[4] << 16);
            size += ((uint)report[5] << 24);
            byte state = report[6];

            string s;
            switch (state)
            {
                case 0:
                    s = "设备未识别";
                    break;
                case 1:
                    s = "内容为空";
                    break;
                default:
                    s = "光盘正常";
                    break;
            }

            // Capacity is added only for a recognized disc with a size that is neither 0 nor all
            // ones, and only the low byte of the size is used.
            if (state != 0 && size != 0 && size != 0xffffffff)
            {
                // The low byte minus 16 is a power of two in 64 KiB units. For example 0x1A gives
                // 2^10 * 65536 bytes = 64 MB.
                int pow = ((int)size & 0xFF) - 16;
                int capacity = (1 << pow) * 65536;
                s += String.Format(" (容量: {0}MB)", capacity / (1024 * 1024));
            }

            Trace.WriteLine(String.Format("光盘信息{0}: {1}, {2:X}", DeviceName(dev), s, size));
            NotifyMessage?.Invoke(dev, HidMessage.DEV_CDROM, s);
        }



        /// <summary>
        /// Update reports are accepted and produce no action.
        /// </summary>
        private void OnInputReportUpdate(HidDeviceType dev, Byte[] report)
        {
        }

        /// <summary>
        /// Six ASCII bytes, trimmed, become the chip name of the source side; nothing is sent to
        /// listeners.
        /// </summary>
        private void OnInputReportJlChip(HidDeviceType dev, Byte[] report)
        {
            List<Byte> id = new List<Byte>();
            id.Add(report[2]);
            id.Add(report[3]);
            id.Add(report[4]);
            id.Add(report[5]);
            id.Add(report[6]);
            id.Add(report[7]);

            if (dev == HidDeviceType.Dongle)
            {
                DongleChip = Encoding.ASCII.GetString(id.ToArray()).Trim();
                Trace.WriteLine(String.Format("杰理芯片{0}: {1}", DeviceName(dev), DongleChip));
                return;
            }
            else
            {
                RemoteChip = Encoding.ASCII.GetString(id.ToArray()).Trim();
                Trace.WriteLine(String.Format("杰理芯片{0}: {1}", DeviceName(dev), RemoteChip));
            }
        }
        /// <summary>
        /// The ID is sent in two six-character halves: group 0 replaces the stored value and group
        /// 1 appends to it, so group 0 must arrive first for the result to be whole.
        /// </summary>
        private void OnInputReportJlPid(HidDeviceType dev, Byte[] report, int group)
        {
            List<Byte> id = new List<Byte>();
            id.Add(report[2]);
            id.Add(report[3]);
            id.Add(report[4]);
            id.Add(report[5]);
            id.Add(report[6]);
            id.Add(report[7]);
            string pid = Encoding.ASCII.GetString(id.ToArray());

            if (group == 0)
            {
                if (dev == HidDeviceType.Dongle)
                {
                    DonglePid = pid.Trim();
                    Trace.WriteLine(String.Format("杰理PID {0}: {1}", DeviceName(dev), DonglePid));
                    return;
                }
                else
                {
                    RemotePid = pid.Trim();
                    Trace.WriteLine(String.Format("杰理PID {0}: {1}", DeviceName(dev), RemotePid));
                }
            }
            else
            {
                if (dev == HidDeviceType.Dongle)
                {
                    DonglePid += pid.Trim();
                    Trace.WriteLine(String.Format("杰理PID {0}: {1}", DeviceName(dev), DonglePid));
                    return;
                }
                else
                {
                    RemotePid += pid.Trim();
                    Trace.WriteLine(String.Format("杰理PID {0}: {1}", DeviceName(dev), RemotePid));
                }
            }
        }
        /// <summary>
        /// Same six-byte ASCII decoding as the chip report, stored as the VID of the source side.
        /// </summary>
        private void OnInputReportJlVid(HidDeviceType dev, Byte[] report)
        {
            List<Byte> id = new List<Byte>();
            id.Add(report[2]);
            id.Add(report[3]);
            id.Add(report[4]);
            id.Add(report[5]);
            id.Add(report[6]);
            id.Add(report[7]);

            if (dev == HidDeviceType.Dongle)
            {
                DongleVid = Encoding.ASCII.GetString(id.ToArray()).Trim();
                Trace.WriteLine(String.Format("杰理VID {0}: {1}", DeviceName(dev), DongleVid));
                return;
            }
            else
            {
                RemoteVid = Encoding.ASCII.GetString(id.ToArray()).Trim();
                Trace.WriteLine(String.Format("杰理VID {0}: {1}", DeviceName(dev), RemoteVid));
            }
        }



        /// <summary>
        /// Log label for an inner app; unlisted values give a fixed unknown text.
        /// </summary>
        private string AppName(InnerApp app)
        {
            switch (app)
            {
                case InnerApp.Annotation:
                    return "无痕标注";
                case InnerApp.Writeboard:
                    return "电子白板";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// Log label for a scene; unlisted values include their numeric value in the text.
        /// </summary>
        private string SceneName(Scene scene)
        {
            switch (scene)
            {
                case Scene.Laser:
                    return "数码激光";
                case Scene.Magnifier:
                    return "放大镜";
                case Scene.Spotlight:
                    return "聚光灯";
                case Scene.Whiteboard:
                    return "电子白板";
                case Scene.Inkmark:
                    return "无痕标注";
                case Scene.Silence:
                    return "黑屏";
                default:
                    return $"未知场景({scene})";
            }
        }

        /// <summary>
        /// Decodes report[2] as event flags and report[3] as context. The context's flag bits
        /// choose the app or scene path and its low nibble names the app or scene. Motion data sits
        /// in report[4..7].
        /// </summary>
        private void OnInputReportEvent(HidDeviceType dev, Byte[] report)
        {
            //当前应用
            byte status = report[2];
            byte context = report[3];

            // planar selects the inner-app path, motion gates the yaw/pitch processing below, and
            // painting is passed on as RefreshArg.Drawing.
            bool planar = ((context & CMD_STATUS_INNERAPP) == CMD_STATUS_INNERAPP);
            bool motion = ((context & CMD_STATUS_MOVING) == CMD_STATUS_MOVING);
            bool painting = ((context & CMD_STATUS_DRAWING) == CMD_STATUS_DRAWING);

            // App path: close takes precedence over open, draw start over stop, and clear over
            // rubber over ink. The click flag is checked independently.
            if (planar)
            {
                InnerApp app = (InnerApp)(context & 0x0f);
                if ((status & CMD_EVENTS_APP_CLOSE) == CMD_EVENTS_APP_CLOSE)
                {
                    Trace.WriteLine(String.Format("应用关闭: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_CLOSE, curApp);
                    curApp = InnerApp.None;
                }
                else if ((status & CMD_EVENTS_APP_OPEN) == CMD_EVENTS_APP_OPEN)
                {
                    // Opening while another app is active first sends APP_CLOSE for the old app,
                    // so listeners always see a close before the next open.
                    if (curApp != InnerApp.None)
                    {
                        Trace.WriteLine(String.Format("应用关闭: {0}", AppName(curApp)));
                        NotifyMessage?.Invoke(dev, HidMessage.APP_CLOSE, curApp);
                    }
                    Trace.WriteLine(String.Format("应用打开: {0}", AppName(app)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_OPEN, app);
                    curApp = app;
                }
                // Start and stop are exclusive here; if both bits are set only APP_DRAW true is
                // sent.
                if ((status & CMD_EVENTS_APP_START) == CMD_EVENTS_APP_START)
                {
                    Trace.WriteLine(String.Format("应用绘制开始: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_DRAW, true);
                }
                else if ((status & CMD_EVENTS_APP_STOP) == CMD_EVENTS_APP_STOP)
                {
                    Trace.WriteLine(String.Format("应用绘制结束: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_DRAW, false);
                }
                if ((status & CMD_EVENTS_APP_CLICK) == CMD_EVENTS_APP_CLICK)
                {
                    Trace.WriteLine(String.Format("应用点击: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_CLICK, curApp);
                }
                if ((status & CMD_EVENTS_APP_CLEAR) == CMD_EVENTS_APP_CLEAR)
                {
                    Trace.WriteLine(String.Format("应用清屏擦: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_CLEAR, curApp);
                }
                else if ((status & CMD_EVENTS_APP_RUBBER) == CMD_EVENTS_APP_RUBBER)
                {
                    Trace.WriteLine(String.Format("应用橡皮擦: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_RUBBER, app);
                }
                else if ((status & CMD_EVENTS_APP_INK) == CMD_EVENTS_APP_INK)
                {
                    Trace.WriteLine(String.Format("应用墨迹擦: {0}", AppName(curApp)));
                    NotifyMessage?.Invoke(dev, HidMessage.APP_INK, app);
                }
            }
            else
            {
                //事件(场景切换)
                Scene scene = (Scene)(context & 0x0F);
                // A close is honored only while a scene is open, and curScene takes the scene id
                // carried by the close report.
                if ((status & CMD_EVENTS_SCENCE_CLOSE) == CMD_EVENTS_SCENCE_CLOSE && m_bSceneOpen)
                {
                    m_bSceneOpen = false;
                    curScene = scene;
                    Trace.WriteLine(String.Format("场景关闭: {0}", SceneName(curScene)));
                    NotifyMessage?.Invoke(dev, HidMessage.SCENE_CLOSE, curScene);
                }
                {
                    // A switch closes any open scene with its stored id, then opens the new one
                    // and arms the attitude reset.
                    if ((status & CMD_EVENTS_SCENCE_SWITCH) == CMD_EVENTS_SCENCE_SWITCH)//切换场景
                    {
                        if (m_bSceneOpen)
                        {
                            m_bSceneOpen = false;
                            Trace.WriteLine(String.Format("场景关闭: {0}", SceneName(curScene)));
                            NotifyMessage?.Invoke(dev, HidMessage.SCENE_CLOSE, curScene);
                        }
                        m_bSceneOpen = true;
                        m_bAttitudeReset = true;                        
                        Trace.WriteLine(String.Format("场景切换: {0}", SceneName(scene)));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_OPEN, scene);
                        curScene = scene;
                    }
                    // A plain open is ignored if a scene is already open, including one just
                    // opened by a switch flag in the same report.
                    if ((status & CMD_EVENTS_SCENCE_OPEN) == CMD_EVENTS_SCENCE_OPEN && !m_bSceneOpen)//打开
                    {
                        m_bSceneOpen = true;
                        m_bAttitudeReset = true;
                        Trace.WriteLine(String.Format("场景打开: {0}", SceneName(scene)));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_OPEN, scene);
                        curScene = scene;
                    }
                    // Start wins over clear when both flags are set.
                    if ((status & CMD_EVENTS_SCENCE_START) == CMD_EVENTS_SCENCE_START)
                    {
                        Trace.WriteLine(String.Format("场景开始: {0}", SceneName(scene)));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_START, scene);
                    }
                    else if ((status & CMD_EVENTS_SCENCE_CLEAR) == CMD_EVENTS_SCENCE_CLEAR)
                    {
                        Trace.WriteLine(String.Format("场景重置: {0}", SceneName(scene)));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_CLEAR, scene);
                    }
                    // Zoom in wins over zoom out; both carry the current scene id.
                    if ((status & CMD_EVENTS_SCENCE_ZOOMIN) == CMD_EVENTS_SCENCE_ZOOMIN)
                    {
                        Trace.WriteLine(String.Format("光圈放大"));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_ZOOMIN, scene);
                    }
                    else if ((status & CMD_EVENTS_SCENCE_ZOOMOUT) == CMD_EVENTS_SCENCE_ZOOMOUT)
                    {
                        Trace.WriteLine(String.Format("光圈缩小"));
                        NotifyMessage?.Invoke(dev, HidMessage.SCENE_ZOOMOUT, scene);
                    }
                }

            }

            // Motion is processed only while a scene is open or an app is active and the moving
            // flag is set. The spot filter is updated and SCENE_MOVING is raised without a
            // position.
            if (((m_bSceneOpen == true) || (curApp != InnerApp.None)) && motion)
            {
                // Each angle is a signed 16-bit little-endian value divided by 4096 and multiplied
                // by the radians-to-degrees factor, so a raw 4096 gives about 57.3 degrees and
                // 0xF000 gives about -57.3.
                double yaw = (short)(report[4] | (report[5] << 8)) / 4096.0 * 57.29578;
                double pitch = (short)(report[6] | (report[7] << 8)) / 4096.0 * 57.29578;

                // The first sample after a scene opens seeds the filter, so the spot starts from
                // the current pointing direction.
                if (m_bAttitudeReset)
                {
                    m_bAttitudeReset = false;
                    spotFilter.Init(yaw, pitch);
                }
                spotFilter.SpotUpdate(yaw, pitch, true);

                // Reset is always false here; listeners take the position from SpotPosition.
                RefreshArg arg = new RefreshArg();
                arg.Drawing = painting;
                arg.Reset = false;
                NotifyMessage?.Invoke(dev, HidMessage.SCENE_MOVING, arg);
            }            

        }

        /// <summary>
        /// Called every 100 ms under m_Mutex. It re-sends the master claim, sends a once-per-second
        /// heartbeat and fires the countdown alarm.
        /// </summary>
        private void OnTimer()
        {
            UInt64 now = StaticMethods.GetTimeStamp(true);
            // The millisecond stamp divided by 1000 gives the whole second used for the heartbeat.
            UInt64 tick = now / 1000;

            // While the claim is unanswered, the dongle claim is sent again every 2000 ms; a DEVID
            // or UUID reply sets claimCheckTime to 0 and stops it.
            if (claimCheckTime != 0 && (now - claimCheckTime) >= 2000)
            {
                claimCheckTime = now;
                this.MasterClaim(HidDeviceType.Dongle);
            }
            
            // The heartbeat is SetMaster with 255,255 to the remote side; a failed send is only
            // logged and retried the next second.
            if (tick != this.heartbeat)
            {
                if (!SetMaster(HidDeviceType.NotDongle, 255, 255))
                {
                    Trace.WriteLine("发送心跳错误");
                }
                this.heartbeat = tick;
            }

            // Nothing more is done unless an alarm is enabled with a nonzero duration.
            if (!this.isAlarmOpen || this.alarmDuration == 0)
            {
                return;
            }

            UInt64 nowSecs = StaticMethods.GetTimeStamp(false);
            // Example: start 1000, duration 600; at second 1600 ALARM is raised toward the remote.
            if (nowSecs >= this.alarmStartTime + this.alarmDuration)
            {
                DateTime dt = StaticMethods.ConvertTimeStampToDateTime(this.alarmStartTime);
                uint mod = RenlaVia.Utils.LocalConfig.GetTimerMode();

                Trace.WriteLine(String.Format("{0}定时器时间到. 开始时间: {1}. 时长: {2}", mod == TimerSettings.ModeOnce ? "单次" : "间隔", dt.ToString(), this.alarmDuration));

                NotifyMessage?.Invoke(HidDeviceType.Remote, HidMessage.ALARM, null);
                // Cycle mode restarts the window from now, for example 1600..2200. Any other mode
                // clears the alarm so it fires once.
                if (RenlaVia.Utils.LocalConfig.GetTimerMode() == TimerSettings.ModeCycle)
                {
                    this.alarmStartTime = nowSecs;
                }
                else
                {
                    this.isAlarmOpen = false;
                    this.alarmDuration = 0;
                    this.alarmStartTime = 0;
                }
            }
        }
        

        /// <summary>
        /// Called once from the worker thread at startup. It marks the dongle inserted, starts the
        /// claim retry clock and sends the first dongle claim.
        /// </summary>
        private void OnInserted()
        {
            lock (m_Mutex)
            {
                Trace.WriteLine("接收器插入");

                this.m_bDeviceInsert = true;
                this.m_bSceneOpen = false;
                // A nonzero value is what enables OnTimer's 2-second re-claims until the dongle
                // answers.
                claimCheckTime = StaticMethods.GetTimeStamp(true);
                this.MasterClaim(HidDeviceType.Dongle);
                NotifyMessage?.Invoke(HidDeviceType.Dongle, HidMessage.DONGLE_PLUG, null);
            }
        }

        /// <summary>
        /// Raised by the device on removal. A disconnect for the remote is sent first if it was
        /// opened, then the dongle unplug and the path via NotifyRemove.
        /// </summary>
        private void OnRemoved()
        {
            lock (m_Mutex)
            {
                if (m_bDeviceOpened)
                {
                    m_bDeviceOpened = false;
                    Trace.WriteLine("设备电源关闭");
                    NotifyMessage?.Invoke(HidDeviceType.Remote, HidMessage.DEV_DISCONNECT, null);
                }

                this.m_bDeviceInsert = false;
                this.m_bSceneOpen = false;

                Trace.WriteLine("接收器拔出");
                NotifyMessage?.Invoke(HidDeviceType.Dongle, HidMessage.DONGLE_UNPLUG, null);
                NotifyRemove?.Invoke(UsbDev.DevicePath);
            }
        }
        /// <summary>
        /// Returns the alarm duration minus secs, or 0 when secs is larger.
        /// </summary>
        private ushort ReportRestTime(UInt64 secs)
        {
            if (alarmDuration < secs)
            {
                return 0;
            }
            return (ushort)(alarmDuration - secs);
        }


        /// <summary>
        /// Returns false only when a connected device rejects the report; with no device or no
        /// connection it returns true without sending.
        /// </summary>
        internal bool WriteReport(byte reportId, byte[] buf)
        {
            if (UsbDev != null && UsbDev.IsConnected)
            {
                if (!UsbDev.SetReport(reportId, buf))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Same return rule as WriteReport, but it uses the device's UpdateReport.
        /// </summary>
        internal bool UpdateReport(byte reportId, byte[] buf)
        {
            if (UsbDev != null && UsbDev.IsConnected)
            {
                if (!UsbDev.UpdateReport(reportId, buf))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Resets connection, alarm and app state, restores the last scene, then starts the worker
        /// thread. Call once per instance; each call starts another thread.
        /// </summary>
        internal bool Init()
        {
            m_bTaskExit = false;

            this.isAlarmOpen = false;
            this.alarmDuration = 0;
            claimCheckTime = 0;

            m_bDeviceInsert = false;
            m_bDeviceOpened = false;
            m_bSceneOpen = false;

            this.deviceFeature = null;

            // A stored scene of None is replaced by Laser.
            this.curScene = (Scene)LocalConfig.LastScene;
            if (this.curScene == Scene.None)
            {
                this.curScene = Scene.Laser;
            }
            this.curApp = InnerApp.None;

            // The worker owns the device until the loop exits; Init returns true at once without
            // waiting for any insert.
            Thread devOpener = new Thread(this.UsbHidTask);
            devOpener.Start();
            return true;
        }

        /// <summary>
        /// Only sets the flag; the worker sees it after its current sleep and closes the device.
        /// </summary>
        internal void Exit()
        {
            m_bTaskExit = true;
        }

        /// <summary>
        /// Passes screen layout, start point and factor straight to the spot filter without taking
        /// m_Mutex.
        /// </summary>
        internal void SpotReset(Rect screen, List<Rect> rects, Point point, double factor)
        {
            this.spotFilter.Reset(screen, rects, point, factor);
        }

        internal Point SpotPosition(ref double factor)
        {
            return this.spotFilter.SpotPosition(ref factor);
        }

        /// <summary>
        /// Sends SetMaster(dev, 3, 0) only while the dongle is inserted; otherwise the call does
        /// nothing.
        /// </summary>
        internal void MasterClaim(HidDeviceType dev)
        {
            if (m_bDeviceInsert)
            {
                Trace.WriteLine(string.Format("主机声明: {0}", dev));
                SetMaster(dev, 3, 0);
            }
        }

        /// <summary>
        /// Re-announces the dongle plug and claims the dongle, and claims the remote too when it is
        /// already opened. It does nothing if the dongle is not inserted.
        /// </summary>
        internal void Activate(HidDeviceType devType = HidDeviceType.Remote)
        {
            if (m_bDeviceInsert)
            {                
                Trace.WriteLine("设备激活");
                NotifyMessage?.Invoke(HidDeviceType.Dongle, HidMessage.DONGLE_PLUG, null);
                this.MasterClaim(HidDeviceType.Dongle);

                if (m_bDeviceOpened)
                {
                    SetMaster(HidDeviceType.NotDongle, 3, 0);
                }
            }
        }
        internal void KeymapStart(HidDeviceType dev = HidDeviceType.Dongle)
        {
        }
        internal bool IsDeviceInsert()
        {
            return m_bDeviceInsert;
        }
        internal bool IsDeviceOpen()
        {
            return m_bDeviceOpened;
        }

        /// <summary>
        /// Restores the persisted timer when it is enabled and still running; otherwise it disables
        /// the alarm, which also sends a zeroed countdown.
        /// </summary>
        private void InitAlarm()
        {
            if (LocalConfig.GetTimerEnable(true))
            {
                UInt32 secs = (uint)LocalConfig.GetTimerDuration(UInt32.MaxValue);
                UInt32 rem = (uint)LocalConfig.GetTimerRemind(UInt32.MaxValue);
                UInt64 start = LocalConfig.GetTimerStart(UInt32.MaxValue);
                UInt64 now = StaticMethods.GetTimeStamp(false);
                byte handle = LocalConfig.GetTimerHandle();
                // Example: start 1000, duration 600, now 1300. 300 seconds have passed, which is
                // under 600, so the timer is restored with 300 seconds left.
                if ((now >= start) && (now - start) < secs)
                {
                    SetAlarmNolock(handle, true, start, secs, rem);
                    return;
                }
            }
            // Handle 0 with all zeros disables the alarm and clears the start and duration.
            SetAlarmNolock(0, false, 0, 0, 0);
        }

        /// <summary>
        /// Caller must hold m_Mutex or be inside a handler already under it. It stores the window,
        /// computes the time left and sends the countdown to the remote.
        /// </summary>
        private bool SetAlarmNolock(byte handle, bool enable, UInt64 start, UInt32 secs, UInt32 remind)
        {
            // Zero start means the alarm starts now, so a new timer runs for its full duration.
            if (start == 0)
            {
                start = StaticMethods.GetTimeStamp(false);
            }
            this.alarmStartTime = start;
            this.alarmDuration = secs;
            UInt32 res = this.GetAlarmResTime();
            // With no duration or no time left, the call becomes a disable, so an expired window
            // is never sent as active.
            if (secs == 0 || res == 0)
            {
                enable = false;
            }
            if (enable)
            {
                DateTime dt = StaticMethods.ConvertTimeStampToDateTime(start);
                Trace.WriteLine(String.Format("开启定时器. 开始时间: {0}. 时长: {1}", dt.ToString(), secs));

                byte mode = (byte)LocalConfig.GetTimerMode();
                // The enabled countdown always asks for the shock option on and music off; the
                // remaining seconds and remind are sent as 16-bit values.
                byte shock = 1;
                byte music = 0;
                SetCountdown(HidDeviceType.NotDongle, handle, mode, shock, music, (ushort)res, (ushort)remind);
            }
            else
            {
                // Disabling clears the window so GetAlarmResTime returns 0 and OnTimer stops
                // checking.
                Trace.WriteLine("关闭定时器");
                this.alarmStartTime = 0;
                this.alarmDuration = 0;

                byte mode = (byte)LocalConfig.GetTimerMode();
                SetCountdown(HidDeviceType.NotDongle, handle, mode, 0, 0, 0, 0);
            }
            this.isAlarmOpen = enable;
            return true;
        }

        /// <summary>
        /// Locking wrapper for callers outside the worker thread; it always returns true.
        /// </summary>
        internal bool SetAlarm(byte handle, bool enable, UInt64 start, UInt32 secs, UInt32 remind)
        {
            lock (m_Mutex)
            {
                SetAlarmNolock(handle, enable, start, secs, remind);
            }
            return true;
        }

        /// <summary>
        /// Example: start 1000, duration 600, now 1450 gives 600 - 450 = 150. An unset or expired
        /// window gives 0.
        /// </summary>
        internal UInt32 GetAlarmResTime()
        {
            if (this.alarmStartTime == 0 || this.alarmDuration == 0)
            {
                return 0;
            }
            UInt64 now = StaticMethods.GetTimeStamp(false);
            if (now >= this.alarmStartTime + this.alarmDuration)
            {
                return 0;
            }
            else
            {
                return (UInt32)(this.alarmDuration - (now - this.alarmStartTime));
            }
        }
        internal UInt32 GetAlarmTime()
        {
            return this.alarmDuration;
        }

        /// <summary>
        /// Prefers the remote UUID, with dashes and every run of eight 'f' characters removed, and
        /// falls back to the numeric remote id, which is "0" before any id report.
        /// </summary>
        internal string GetDeviceId()
        {
            if (remoteUuid != null && remoteUuid.Length > 0)
            {
                var guid = new Guid(remoteUuid);
                string s = guid.ToString();
                return s.Replace("-", "").Replace("ffffffff", "");
            }
            else
            {
                return remoteId.ToString();
            }
        }
        /// <summary>
        /// Remote and NotDongle both read the remote fields, and Dongle reads the dongle fields,
        /// with UUID preferred over the numeric id. Any other type gives empty strings and false.
        /// </summary>
        internal bool GetDeviceInfo(HidDeviceType dev, out string vender, out string model, out string deviceId)
        {
            if (dev == HidDeviceType.Remote || dev == HidDeviceType.NotDongle)
            {
                if (remoteUuid != null && remoteUuid.Length > 0)
                {
                    Guid guid = new Guid(remoteUuid);
                    string s = guid.ToString();
                    deviceId = s.Replace("-", "").Replace("ffffffff", "");
                }
                else
                {
                    deviceId = remoteId.ToString();
                }
                vender = RemoteVender;
                model = RemoteModel;
                return true;
            }
            else if (dev == HidDeviceType.Dongle)
            {
                if (dongleUuid != null && dongleUuid.Length > 0)
                {
                    Guid guid = new Guid(dongleUuid);
                    string s = guid.ToString();
                    deviceId = s.Replace("-", "").Replace("ffffffff", "");
                }
                else
                {
                    deviceId = dongleId.ToString();
                }
                vender = DongleVender;
                model = DongleModel;
                return true;
            }
            else
            {
                vender = "";
                model = "";
                deviceId = "";
                return false;
            }
        }
        /// <summary>
        /// Remote vendor first, then dongle vendor, else an empty string.
        /// </summary>
        internal string GetDeviceVender()
        {
            if (RemoteVender != null && RemoteVender.Length > 0)
            {
                return RemoteVender.ToString();
            }
            else if (DongleVender != null && DongleVender.Length > 0)
            {
                return DongleVender.ToString();
            }
            else
            {
                return "";
            }
        }

        internal Feature GetDeviceFeature()
        {
            return deviceFeature;
        }
        /// <summary>
        /// Returns the dongle's model, not the remote's.
        /// </summary>
        internal string GetDeviceModel()
        {
            return DongleModel.ToString();
        }

        internal void SceneClose()
        {
        }
    }
}
