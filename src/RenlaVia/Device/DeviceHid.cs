/*
 * Keeps a static registry of remote-control devices and sends all device work to the one that is
 * active. Devices reach the registry from three sources: a USB enumeration thread, Bluetooth LE
 * watchers (paired devices and advertisements), and a simulated "eval" device made from the
 * keyboard. Each is stored in AllDevices under its path, ID or "eval". ActivatePath picks the one
 * whose HID object is subscribed to OnNotifyMessage, which passes its messages to the WPF UI
 * thread and raises NotifyMessage. The Lock mutex serializes activation changes across these
 * threads. Init must run first, since the USB thread and bleCore are created there, and Exit stops
 * them.
 */
using RenlaVia.Hook;
using RenlaVia.Model;
using RenlaVia.Model.HotKey;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace RenlaVia.Device
{
    internal class DeviceHid
    {
        /// <summary>
        /// 消息处理
        /// </summary>
        /// <param name="msg">消息类型 USB插拔、电源、快捷键</param>
        /// <param name="data">消息参数</param>
		internal delegate void HidMessageEvent(HidDeviceType dev, HidMessage msg, object data);
        /// <summary>
        /// Raised only on the WPF UI thread, through OnNotifyMessage's dispatcher call. It carries
        /// messages passed on from the active device, plus DEVICE_CHANGE and DEVICE_REFRESH raised
        /// here with NotDongle and null data.
        /// </summary>
        internal static event HidMessageEvent NotifyMessage;

        /// <summary>
        /// Key into AllDevices of the device that gets every forwarding call and whose messages are
        /// passed on; null while none is active. Only ChangeToNolock and ActivateOne set it, and
        /// both run with Lock held.
        /// </summary>
        private static string                                   ActivatePath;               // 当前唯一的激活设备
        /// <summary>
        /// Keys are USB device paths, Bluetooth device IDs, or the literal "eval" for the simulated
        /// device. The USB thread, watcher callbacks and thread-pool tasks all write it, so a
        /// concurrent dictionary is used.
        /// </summary>
        private static ConcurrentDictionary<string, DeviceVirtual> AllDevices = new ConcurrentDictionary<string, DeviceVirtual>();   // 枚举到的所以设备
        /// <summary>
        /// Handed to UsbEnum.Enumerate as the VID/PID filter; one VID can list several PIDs.
        /// </summary>
        private static Dictionary<ushort, ushort[]> VidPids = new Dictionary<ushort, ushort[]>   // VID 对应多个 PID
        {
            {0x3634, new ushort[] {0x4155}},    // USB设备
            {0x3654, new ushort[] {0x6266}},    // 评估板
        };
        /// <summary>
        /// Set by Exit and polled by the enumeration loop at least once a second, so the thread
        /// ends within about a second plus any 2-second settle delay under way.
        /// </summary>
        private static bool                     m_bTaskUsbEnumQuit = false;
        /// <summary>
        /// Auto-reset: one Set from DevicePlugged wakes the waiting enumeration loop once and then
        /// clears itself.
        /// </summary>
        private static AutoResetEvent           USBTask_Event = new AutoResetEvent(false);
        /// <summary>
        /// Serializes every change of ActivatePath. A Mutex belongs to the thread that took it, so
        /// each WaitOne here is matched by a ReleaseMutex in the same method. It can be re-entered
        /// by the same thread.
        /// </summary>
        private static Mutex                    Lock = new Mutex();
        /// <summary>
        /// Created only on systems where OsVersion.IsSupportBLE passes, so every use of bleCore
        /// depends on Init having run on such a system.
        /// </summary>
        private static BleCore bleCore;
        private static DeviceWatcher watcher;

        /// <summary>
        /// 初始化
        /// </summary>
        internal static void Init()
        {
            // Cleared before the thread starts so that Init after an earlier Exit runs the loop
            // again instead of returning at once.
            m_bTaskUsbEnumQuit = false;
            // 创建线程：查找并监控 USB 设备连接情况
            var usbEnumThread = new Thread(TaskUsbDeviceEnumerate);
            // A new Thread is a foreground thread by default, so the process keeps running until
            // Exit sets the quit flag and the loop returns.
            usbEnumThread.Start();

            // 只有能在win10下才能加载该库
            if (!OsVersion.IsSupportBLE())
                return;
            // 蓝牙
            bleCore = new BleCore();
            // Only the paired-device watcher starts here; TaskAdvertisementWatcher has to be
            // called on its own and also needs bleCore.
            TaskPairedWatcher();       
        }

        internal static void Exit()
        {
            // The enumeration thread is not joined; it sees the flag at its next one-second wait.
            m_bTaskUsbEnumQuit = true;
            // 设备关闭
            foreach (var devVirtual in AllDevices.Values)
                devVirtual.Close();

            // 只有能在win10下才能加载该库
            if (!OsVersion.IsSupportBLE())
                return;

            // bleCore is disposed before the paired watcher stops, and this part is skipped where
            // Init never created them.
            bleCore.Dispose();
            PairedWatcherStop();
        }

        //-----------------------------------------------------------------------
        //
        // 设备管理
        //
        //-----------------------------------------------------------------------

        internal static bool IsBleActived(out string name)
        {
            // Gives an empty name and false when nothing is active; a null DevName also becomes
            // "".
            var activated = GetActivated();
            if (activated != null)
            {
                name = activated.DevName == null ? "" : activated.DevName;
                return activated.IsDeviceBle;
            }

            name = "";
            return false;
        }

        /// <summary>
        /// A null path means the active device. Passing "eval" reaches the simulated device even
        /// when it is not the active one.
        /// </summary>
        private static DeviceVirtual GetActivated(string path = null)
        {
            if (path == null)
                path = ActivatePath;

            DeviceVirtual device = null;
            if (path != null && AllDevices.TryGetValue(path, out device))
            {
                return device;
            }

            return null;
        }

        /// <summary>
        /// 列出所有已识别设备
        /// </summary>
        internal static List<DeviceVirtual> GetDevices(out string choose)
        {
            // The list is a snapshot taken now; choose is null when nothing is active.
            choose = ActivatePath;
            return AllDevices.Values.ToList();
        }

        /// <summary>
        /// With connected false every registered device counts, including the simulated one; with
        /// true only those whose IsDeviceOpen holds.
        /// </summary>
        internal static int GetCount(bool connected = false)
        {
            if (!connected)
            {
                return AllDevices.Count;
            }
            else
            {
                var count = 0;
                foreach (var dev in AllDevices.Values)
                {
                    if (dev.IsDeviceOpen())
                        count++;
                }

                return count;
            }
        }

        //
        // 外部操作接口
        //
        internal static bool HasDongle()
        {
            // True only when the active device is a real USB receiver and it is the only one
            // registered. For example, two receivers plugged in give count 2, so false. An active
            // ring gives false at once.
            var activated = GetActivated();
            if (activated != null && activated.IsDeviceUsb && !activated.IsDeviceEval)
            {
                var count = 0;
                foreach (var devVirtual in AllDevices.Values)
                {
                    if (devVirtual.IsDeviceUsb && !devVirtual.IsDeviceEval)
                        count++;
                }

                if (count != 1)
                    return false;

	            return true;
             }
             return false;
        }

        internal static string GetDeviceId()
        {
            // This wrapper and those below forward to the active device; with none active they
            // return "", false, 0, (0,0) or null, or do nothing.
            return GetActivated()?.GetDeviceId()??"";
        }

        internal static bool GetDeviceInfo(HidDeviceType dev, out string vender, out string model, out string deviceId)
        {
            var activated = GetActivated();
            if (activated != null)
            {
                return activated.GetDeviceInfo(dev, out vender, out model, out deviceId);
            }

            vender = ""; model = ""; deviceId = "";
            return false;
        }

        internal static void MasterClaim(HidDeviceType dev)
        {
            // With no active device the call is dropped without any signal to the caller.
            GetActivated()?.MasterClaim(dev);
        }

        internal static bool UpdateReport(byte reportId, byte[] buf)
        {
            var activated = GetActivated();
            return activated != null && activated.UpdateReport(reportId, buf);
        }

        internal static void KeymapStart(HidDeviceType dev = HidDeviceType.Dongle)
        {
            GetActivated()?.KeymapStart(dev);
        }

        internal static string ReadJlChip(HidDeviceType dev)
        {
            return GetActivated()?.ReadJlChip(dev)??"";
        }

        internal static string ReadJlPid(HidDeviceType dev)
        {
            return GetActivated()?.ReadJlPid(dev) ?? "";
        }

        internal static string ReadJlVid(HidDeviceType dev)
        {
            return GetActivated()?.ReadJlVid(dev) ?? "";
        }

        internal static bool SetAlarm(byte handle, bool enable, ulong start, uint secs, uint remind)
        {
            var activated = GetActivated();
            return activated != null && activated.SetAlarm(handle, enable, start, secs, remind);
        }

        internal static uint GetAlarmResTime()
        {
            return GetActivated()?.GetAlarmResTime() ?? 0;
        }

        internal static uint GetAlarmTime()
        {
            return GetActivated()?.GetAlarmTime() ?? 0;
        }

        internal static void SpotReset(Rect screen, List<Rect> rects, Point point, double factor)
        {
            GetActivated()?.SpotReset(screen, rects, point, factor);
        }

        internal static Point SpotPosition(ref double factor)
        {
            // When nothing is active the null-conditional call is skipped, so factor comes back
            // unchanged and the point is (0,0).
            return GetActivated()?.SpotPosition(ref factor)??new Point(0, 0);
        }

        /// <summary>
        /// 变换当前操作的USB设备
        /// </summary>
        internal static void ChangeTo(string path)
        {
            // Public entry point that takes Lock itself; code already holding Lock calls
            // ChangeToNolock directly.
            Lock.WaitOne();
            ChangeToNolock(path);
            Lock.ReleaseMutex();
        }

        /// <summary>
        /// 变换当前操作的USB设备
        /// </summary>
        internal static void ChangeToNolock(string path)
        {
            // Re-selecting the current device is a no-op, so handlers are never subscribed twice.
            // A device no longer listed is not switched to, so the current one stays hooked.
            if (path == ActivatePath)
                return;
            // A path not in the registry is rejected before anything changes, so the active device
            // and its subscription stay as they were.
            if (GetActivated(path) == null)
            {
                Trace.WriteLine("无法激活当前选定设备");
                return;
            }

            Trace.WriteLine("设备切换: " + path);

            // 设置先前设备为不操作
            var activated = GetActivated();
            if (activated != null)
            {
                if (activated.IsDeviceUsb)
                    activated.HidUsb.NotifyMessage -= OnNotifyMessage;
                else if (activated.IsDeviceBle)
                    activated.HidBle.NotifyMessage -= OnNotifyMessage;
                else if (activated.IsDeviceEval)
                    activated.HidEval.NotifyMessage -= OnNotifyMessage;
            }
            else
            {
                Trace.WriteLine("无法取消当前选定设备");
            }

            // DEVICE_CHANGE is queued even when there was no previous device, and before the new
            // one is subscribed, so the UI sees the change ahead of any message from the new
            // device.
            OnNotifyMessage(HidDeviceType.NotDongle, HidMessage.DEVICE_CHANGE, null);

            // 设置当前设备为可操作
            activated = GetActivated(path);
            if (activated != null)
            {
                // Set before subscribing and before Activate, so a message raised while activating
                // already finds ActivatePath pointing at this device.
                ActivatePath = path;
                if (activated.IsDeviceUsb)
                    activated.HidUsb.NotifyMessage += OnNotifyMessage;
                else if (activated.IsDeviceBle)
                    activated.HidBle.NotifyMessage += OnNotifyMessage;
                else if (activated.IsDeviceEval)
                    activated.HidEval.NotifyMessage += OnNotifyMessage;

                // 激活的是哪种设备诶
                activated.Activate(activated.DevType);
            }
            else
            {
                Trace.WriteLine("无法激活当前选定设备");
            }
        }

        /// <summary>
        /// Called by a device's HID object when it connects. The REFRESH is sent before Lock is
        /// taken because it is only queued to the UI thread.
        /// </summary>
        private static void NotifyConnect(string path)
        {
            // A connection changes how many devices can be switched to.
            OnNotifyMessage(HidDeviceType.NotDongle, HidMessage.DEVICE_REFRESH, null);
            Lock.WaitOne();
            // An active device that is still open keeps its place. One that is listed but not open
            // gives way to the device that just connected, for example an unplugged receiver
            // giving way to a ring.
            var activated = GetActivated();
            // 如果已有激活设备了则不再连接
            if (activated != null && activated.IsDeviceOpen())
            {
                Lock.ReleaseMutex();
                return;
            }
            ChangeToNolock(path);
            Lock.ReleaseMutex();
        }

        private static void NotifyRemove(string path)
        {
            // The simulated device is never removed through here, so its own remove event leaves
            // it registered.
            if (path == "eval") return;    //评估板不在此做管理，走评估板流程
            Trace.WriteLine($"从列表移除设备: {path}");
            Lock.WaitOne();
            // Paths not in the registry, such as a paired-watcher ID that was never added, give
            // null here and the Close is skipped.
            AllDevices.TryRemove(path, out var devVirtual);
            // 关闭
            devVirtual?.Close();

            // 操作的设备没了，找一个来代替
            if (path == ActivatePath)
                ActivateOne();
            OnNotifyMessage(HidDeviceType.NotDongle, HidMessage.DEVICE_REFRESH, null);
            Lock.ReleaseMutex();
        }

        /// <summary>
        /// 从WIN32工作线程消息到wpf UI线程
        /// 只能在wpf的UI线程执行，否则会报错，无权访问消息
        /// </summary>
        private static void OnNotifyMessage(HidDeviceType dev, HidMessage msg, object param)
        {
            // BeginInvoke queues the call and returns at once, so device threads never block on
            // the UI. Calls queued at the same priority run in the order queued.
            try
            {
                // 可能非wpf线程，返回此线程执行
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Exceptions thrown by subscribers are logged here on the UI thread and
                        // not passed back to the device thread.
                        NotifyMessage?.Invoke(dev, msg, param);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("发送消息异常: " + e.Message);
                    }
                }));
			}
            catch (Exception e)
            {
                // Catches failures to queue the call, for example when Application.Current is null
                // and reading Dispatcher throws.
                Trace.WriteLine("通知消息异常: " + e.Message);
            }
        }

        internal static bool IsDeviceInsert()
        {
            var activated = GetActivated();
            return activated !=null && activated.IsDeviceInsert();
        }

        internal static bool IsDeviceOpen()
        {
            var activated = GetActivated();
            return activated != null && activated.IsDeviceOpen();
        }

        internal static string GetDeviceVender()
        {
            return GetActivated()?.GetDeviceVender()??"";
        }

        internal static string GetDeviceModel()
        {
            return GetActivated()?.GetDeviceModel()??"";
        }

        internal static Feature GetDeviceFeature()
        {
            return GetActivated()?.GetDeviceFeature();
        }

        internal static bool IsSpotPositionEnable()
        {
            return true;
        }

        internal static bool IsEvalOpen()
        {
            var activated = GetActivated();
            // True whenever the simulated device is the active one, whatever its open state.
            return activated != null && activated.IsDeviceEval;
        }

        internal static void EvalSpotMove(double movx, double movy)
        {
            // Goes to the simulated device by its key, not through ActivatePath, so it moves even
            // when another device is active.
            var activated = GetActivated("eval");
            activated?.EvalSpotMove(movx, movy);
        }

        internal static bool EvalKeyDown(KeyboardHook.VKeys keyCode, bool ctrl)
        {
            // The simulated device is for trying the program without hardware: while a real
            // receiver or remote is present, it is not made and takes no key.
            if (AllDevices.Values.Any(d => !d.IsDeviceEval && d.IsDeviceInsert()))
                return false;
            // It comes into being with its first plug-in key.
            if (keyCode == KeyboardHook.VKeys.F3 && GetActivated("eval") == null)
                CreateEvalDevice();
            // The key goes to the simulated device whether or not it is active; false if it does
            // not exist.
            var activated = GetActivated("eval");
            return activated != null && activated.EvalKeyDown(keyCode, ctrl);
        }

        internal static void DevicePlugged()
        {
            // Wakes the enumeration loop early. It still sleeps 2 seconds before scanning, so a
            // plugged device appears about 2 seconds later at the earliest.
            USBTask_Event.Set();
        }

        /// <summary>
        /// Callers hold Lock and reach this only when nothing is active or the active device was
        /// just removed, so no old subscription is undone here. Returns the chosen path, or null on
        /// an empty registry.
        /// </summary>
        private static string ActivateOne()
        {
            // 遍历是否存在已经连接的设备，这个设备将作为当前activated设备
            if (AllDevices.Count == 0)
            {
                ActivatePath = null;
                return null;
            }

            // Falls back to the first key when none is open. For keys A (closed) and B (open), B
            // is chosen; with both closed, A is. ConcurrentDictionary does not define enumeration
            // order, so "first" is whatever it yields.
            string path = AllDevices.Keys.First();
            foreach (var devVirtual in AllDevices.Values.ToList())
            {
                if (devVirtual.IsDeviceOpen())
                {
                    path = devVirtual.DevicePath();
                    break;
                }
            }

            // Same order as ChangeToNolock: the change is announced before the chosen device is
            // subscribed and activated.
            OnNotifyMessage(HidDeviceType.NotDongle, HidMessage.DEVICE_CHANGE, null);
            // 设置当前设备为可操作
            var activated = GetActivated(path);
            if (activated != null)
            {
                if (activated.IsDeviceUsb)
                    activated.HidUsb.NotifyMessage += OnNotifyMessage;
                else if (activated.IsDeviceBle)
                    activated.HidBle.NotifyMessage += OnNotifyMessage;
                else if (activated.IsDeviceEval)
                    activated.HidEval.NotifyMessage += OnNotifyMessage;

                // 激活的是哪种设备诶
                activated.Activate(activated.DevType);
            }
            ActivatePath = path;
            return path;
        }
        
        /// <summary>
        /// The simulated device takes the parameterless constructor and listens only through
        /// HidEval. Its remove event returns early in NotifyRemove, while its connect event can
        /// make it active through NotifyConnect.
        /// </summary>
        private static void CreateEvalDevice()
        {
            // 创建伪设备
            var devVirtual = new DeviceVirtual();
            devVirtual.Init();
            devVirtual.HidEval.NotifyRemove += NotifyRemove;
            devVirtual.HidEval.NotifyConnect += NotifyConnect;
            // If "eval" is already present, TryAdd fails and the existing entry stays.
            AllDevices.TryAdd("eval", devVirtual);   
        }

        //
        // USB设备枚举
        // USB插入时由自己发起，因此可以创建Device实例
        //
        private static void TaskUsbDeviceEnumerate()
        {
            // Body of the thread started by Init. Each pass scans, registers new devices,
            // activates one if none is active, then waits for a plug event or the quit flag.
            var usbMgr = new UsbEnum();
            while (!m_bTaskUsbEnumQuit)
            {
                try
                {
                    var devAdded = new Dictionary<string, bool>();
                    // Every registered key, including BLE IDs and "eval", is passed as already
                    // added so the enumerator can tell which paths are known.
                    foreach (var id in AllDevices.Keys.ToList()) devAdded.Add(id, true);

                    //设置过滤条件
                    var usbDevs = usbMgr.Enumerate(devAdded, VidPids, 0xe,0xFF00);
                    foreach (var usbDev in usbDevs)
                    {
                        DeviceVirtual devVirt = new DeviceVirtual(usbDev);
                        devVirt.Init();
                        // Only USB-type results get remove/connect handlers; the device is added
                        // in either case, and TryAdd keeps an existing entry for a path seen
                        // before.
                        if (devVirt.IsDeviceUsb)
                        {
                            devVirt.HidUsb.NotifyRemove += NotifyRemove;
                            devVirt.HidUsb.NotifyConnect += NotifyConnect;
                        }
                        AllDevices.TryAdd(usbDev.DevicePath, devVirt);
                    }

                    // REFRESH and first activation happen only on passes that returned devices, so
                    // an empty scan sends no message.
                    if (usbDevs.Count > 0)
                    {
                        OnNotifyMessage(HidDeviceType.NotDongle, HidMessage.DEVICE_REFRESH, null);
                        // Fast unlocked check; the lock is taken only when activation may be
                        // needed.
                        if (ActivatePath == null && !AllDevices.IsEmpty)
                        {
                            Lock.WaitOne();
                            // Checked again under the lock, so two threads never both activate a device.
                            if (ActivatePath == null)
                                ActivateOne();
                            Lock.ReleaseMutex();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in one pass is logged and the loop carries on to the wait, so
                    // one bad scan does not end the thread.
                    Trace.WriteLine("搜索/打开设备异常：" + e.Message);
                }

                Trace.WriteLine("等待设备插入");
                const int oneSecond = 1 * 1000;           // 每秒检查一次
                while (true)
                {
                    // Waits in one-second slices so a quit request is noticed within a second even
                    // with no plug event.
                    bool flag = USBTask_Event.WaitOne(oneSecond);
                    if (flag == true || m_bTaskUsbEnumQuit == true)
                        break;
                }

                // Checked again because the wait can end on the quit flag alone.
                if(m_bTaskUsbEnumQuit == true)
                    break;

                // 加2秒延时,保证读写接口都到位
                Thread.Sleep(2000);
                Trace.WriteLine("设备连接检查");
            }
            Trace.WriteLine("USB设备枚举线程退出");
        }

        //-----------------------------------------------------------------------
        //
        // HID主机命令
        //
        //-----------------------------------------------------------------------

        private static bool SendCommand(HidDeviceType dev, byte cmd, byte[] data)
        {
            // All commands go to the active device and give false when there is none. Each payload
            // built below leaves byte 0 at zero, with parameters from index 1; some commands send
            // null.
            var activated = GetActivated();
            return activated != null && activated.SendCommand(dev, cmd, data);
        }

        internal static bool GetId(HidDeviceType dev = HidDeviceType.Dongle)
        {
            return SendCommand(dev, Command.CMD_DEVID, null);
        }
        internal static bool GetFirmware(HidDeviceType dev)
        {
            return SendCommand(dev, Command.CMD_FIRMWARE, null);
        }
        internal static bool GetHardware(HidDeviceType dev)
        {
            return SendCommand(dev, Command.CMD_HARDWARE, null);
        }
        internal static bool GetVender(HidDeviceType dev = HidDeviceType.Dongle)
        {
            return SendCommand(dev, Command.CMD_VENDER, null);
        }

        internal static bool GetModel(HidDeviceType dev = HidDeviceType.Dongle)
        {
            return SendCommand(dev, Command.CMD_MODEL, null);
        }

        internal static bool GetFeature(HidDeviceType dev, byte index)
        {
            byte[] data = { 0, index };
            return SendCommand(dev, Command.CMD_FEATURE, data);
        }

        internal static bool GetAddress(HidDeviceType dev, byte index)
        {
            byte[] cmd = { 0, index };
            return SendCommand(dev, Command.CMD_ADDRESS, cmd);
        }

        internal static bool SetMaster(HidDeviceType dev, byte phase, byte section)
        {
            // Sends the local time of day as seconds since midnight (0 to 86399) in three
            // little-endian bytes at indices 4 to 6. For example 13:05:09 gives 47109 = 0xB805,
            // sent as 0x05, 0xB8, 0x00.
            var time = DateTime.Now;
            // PC是local时间，固件处理最好与时区无关
            uint seconds = (uint)(time.Hour * 3600 + time.Minute * 60 + time.Second);
            byte[] data = { 0, phase, section, 0, (byte)(seconds & 0xff), (byte)(seconds >> 8), (byte)(seconds >> 16) };
            return SendCommand(dev, Command.CMD_MASTER, data);
        }

        internal static bool SetKeymap(HidDeviceType dev, HotKey key)
        {
            byte[] data = new byte[6];
            // Copies the first five bytes of key.Value() into indices 1 to 5; a shorter value
            // makes Array.Copy throw.
            Array.Copy(key.Value(), 0, data, 1, 5);
            return SendCommand(dev, Command.CMD_KEYMAP, data);
        }

        internal static bool SetKeyConfig(HidDeviceType dev, byte index, byte ev, byte type, byte code0, byte code1)
        {
            // Uses the same command as SetKeymap but fills the five bytes with index, event, type
            // and two codes.
            byte[] data = { 0, index, ev, type, code0, code1 };
            return SendCommand(dev, Command.CMD_KEYMAP, data);
        }

        internal static bool RestoreDefault(HidDeviceType dev, byte code = 0)
        {
            byte[] data = { 0, code };
            return SendCommand(dev, Command.CMD_RESTORE, data);
        }
        internal static bool SetMotor(HidDeviceType dev, byte type, byte time)
        {
            byte[] data = { 0, type, time };
            return SendCommand(dev, Command.CMD_MOTOR, data);
        }

        internal static bool SetSegment(HidDeviceType dev, byte test, byte icons, byte digit)
        {
            byte[] data = { 0, test, icons, digit };
            return SendCommand(dev, Command.CMD_SEGMENT, data);
        }

        internal static bool SetCountdown(HidDeviceType dev, byte handle, ushort second, byte shock)
        {
            // Seconds are little-endian at indices 2 and 3. For example 300 = 0x012C is sent as
            // 0x2C, 0x01.
            byte[] data = new byte[5];
            data[1] = handle;
            data[2] = (byte)(second & 0xff);
            data[3] = (byte)(second >> 8 & 0xff);
            data[4] = shock;
            return SendCommand(dev, Command.CMD_COUNTDOWN, data);
        }

        internal static bool EnableMotor(int type, int time)
        {
            // Times of 180 and above are capped at 180 (0xB4). Type 1, 2 and 3 map to patterns
            // 0x2, 0xC and 0x6; any other type, including 0, sends 0x1. The command always targets
            // NotDongle.
            byte times = (time >= 180) ? (byte)0xB4 : (byte)(time);
            switch (type)
            {
                default:
                    Trace.WriteLine(string.Format("马达持续震动{0}秒", times));
                    return SetMotor(HidDeviceType.NotDongle, 0x1, times);
                case 1:
                    Trace.WriteLine(string.Format("马达快速间歇震动{0}秒", times));
                    return SetMotor(HidDeviceType.NotDongle, 0x2, times);
                case 2:
                    Trace.WriteLine(string.Format("马达慢速间歇震动{0}秒", times));
                    return SetMotor(HidDeviceType.NotDongle, 0xC, times);
                case 3:
                    Trace.WriteLine(string.Format("马达长短间歇震动{0}秒", times));
                    return SetMotor(HidDeviceType.NotDongle, 0x6, times);
            }
        }

        internal static bool SetLed(HidDeviceType dev, byte led, byte type, byte time)
        {
            byte[] data = { 0, led, type, time };
            return SendCommand(dev, Command.CMD_LED, data);
        }
        
        internal static bool SetOpticalLaser(HidDeviceType dev, bool enable, uint brightness)
        {
            // Bit 0x8 is always set and bit 0x1 is added when enable is true. Only the low byte of
            // brightness is sent.
            byte[] data = { 0, enable?(byte)(0x8 | 0x1):(byte)0x8, (byte)brightness };
            return SendCommand(dev, Command.CMD_LASER, data);
        }

        internal static bool OpenOpticalLaser(HidDeviceType dev, byte open)
        {
            // Any nonzero open value sends 0x90; zero sends 0x80.
            byte[] data = { 0, open!=0?(byte)0x90:(byte)0x80, 0};
            return SendCommand(dev, Command.CMD_LASER, data);
        }


        internal static bool SetEcho(HidDeviceType dev, byte modifiers, byte code)
        {
            // 按下
            byte[] data1 = { 0, modifiers, 0, code, 0, 0, 0 };
            // The press report's result is ignored; only the release result is returned. The
            // caller is blocked for 100 ms between the two.
            SendCommand(dev, Command.CMD_ECHO, data1);

            Thread.Sleep(100);
            // 释放
            byte[] data0 = { 0, 0, 0, 0, 0, 0, 0 };
            return SendCommand(dev, Command.CMD_ECHO, data0);
        }

        internal static bool SetSceneMap(HidDeviceType dev, byte sceneMap)
        {
            byte[] data = { 0, sceneMap };
            return SendCommand(dev, Command.CMD_SCENEMAP, data);
        }

        internal static bool SetSpeed(HidDeviceType dev, byte speed)
        {
            byte[] data = { 0x00, speed };
            return SendCommand(dev, Command.CMD_SPEED, data);
        }

        internal static bool SetUpdateMode(HidDeviceType dev)
        {
            return SendCommand(dev, Command.CMD_UPDATE, null);
        }

        internal static bool SetCalibrate(HidDeviceType dev, byte item)
        {
            byte[] data = { 0x00, item };
            return SendCommand(dev, Command.CMD_CALIBRATE, data);
        }

        internal static bool GetJlChip(HidDeviceType dev = HidDeviceType.Dongle)
        {
            return SendCommand(dev, Command.CMD_JL_CHIP, null);
        }

        internal static bool GetJlPid(HidDeviceType dev = HidDeviceType.Dongle)
        {
            // Two requests sent 100 ms apart; only the second one's result is returned.
            SendCommand(dev, Command.CMD_JL_PID0, null);
            Thread.Sleep(100);
            return SendCommand(dev, Command.CMD_JL_PID1, null);
        }

        internal static bool GetJlVid(HidDeviceType dev = HidDeviceType.Dongle)
        {
            return SendCommand(dev, Command.CMD_JL_VID, null);
        }
        internal static bool SetAdcGain(HidDeviceType dev, byte boost, byte gain)
        {
            byte[] data = { 0x00, boost, gain };
            return SendCommand(dev, Command.CMD_ADC, data);
        }

        internal static bool SetAlias(HidDeviceType dev, byte[] alias)
        {
            // Splits the alias into packets of up to five bytes, 50 ms apart. The first packet
            // carries 0x80 OR'd with the total length, and later ones carry their sequence number.
            // For 12 bytes: [0,0x8C,b0..b4], [0,1,b5..b9], [0,2,b10,b11].
            int count = alias.Length;
            byte detail = 0;
            var offset = 0;
            // A do-while, so an empty alias still sends one packet of two bytes holding 0x80.
            do
            {
                var len = (count > 5) ? 5 : count;
                var data = new byte[len + 2];
                if (detail == 0)
                    data[1] = (byte)(0x80 | ((byte)count));
                else
                    data[1] = detail;
                detail++;

                Array.Copy(alias, offset, data, 2, len);
                SendCommand(dev, Command.CMD_ALIAS_WRITE, data);

                Thread.Sleep(50);

                count -= len;
                offset += len;
            } while (count > 0);

            // Always true: the results of the individual SendCommand calls are not checked.
            return true;
        }
       
        /// <summary>
        /// Overload that always targets NotDongle and drops the send result.
        /// </summary>
        internal static void SetKeymap(HotKey key)
        {
            byte[] data = new byte[6];
            Array.Copy(key.Value(), 0, data, 1, 5);
            SendCommand(HidDeviceType.NotDongle, Command.CMD_KEYMAP, data);
        }

        /// <summary>
        /// Names of any length other than exactly three characters are ignored. Encoding.ASCII
        /// turns non-ASCII characters into '?'.
        /// </summary>
        internal static void AppSlideName(string name)
        {
            if (name.Length != 3)
                return;

            byte[] name_code = System.Text.Encoding.ASCII.GetBytes(name);
            byte[] data = new byte[6];
            // Sub-command 0 at index 1 carries the name. Sub-commands 1, 2 and 3 in the methods
            // below end the slide display, end an inner app, and close a scene.
            data[1] = 0x00;
            data[5] = 0x00;
            Array.Copy(name_code, 0, data, 2, 3);
            SendCommand(HidDeviceType.NotDongle, Command.CMD_APPSYNC, data );
        }

        internal static void AppSlideQuitShow()
        {
            byte[] data = {0, 1};
            SendCommand(HidDeviceType.NotDongle, Command.CMD_APPSYNC, data);
        }

        internal static void AppInnerQuit(InnerApp app)
        {
            byte[] data = { 0, 0x2, (byte)app };
            SendCommand(HidDeviceType.NotDongle, Command.CMD_APPSYNC, data);
        }

        internal static void AppSceneClose(Scene scene)
        {
            byte[] data = { 0, 0x3, (byte)scene };
            SendCommand(HidDeviceType.NotDongle, Command.CMD_APPSYNC, data);
        }

        internal static bool EnableAttitude(HidDeviceType dev, byte attitude)
        {
            byte[] data = { 0, attitude };
            return SendCommand(dev, Command.CMD_ATTITUDE, data);
        }
    
        internal static bool SetResolution(HidDeviceType dev, ushort width, ushort height, byte op = 2)
        {
            // Width and height are unsigned little-endian 16-bit values; op defaults to 2.
            byte[] data = { 0, op, (byte)(width & 0xff), (byte)(width >> 8), (byte)(height & 0xff), (byte)(height >> 8) };
            return SendCommand(dev, Command.CMD_RESOLUTION, data);
        }

        internal static bool SetMousePosition(HidDeviceType dev, short x, short y, byte abs = 1)
        {
            // Coordinates are signed 16-bit little-endian. For example x = -2 is sent as 0xFE,
            // 0xFF.
            byte[] data = { 0, abs, (byte)(x & 0xff), (byte)(x >> 8), (byte)(y & 0xff), (byte)(y >> 8) };
            return SendCommand(dev, Command.CMD_MOUSE_POSITION, data);
        }
        
        internal static void TaskAdvertisementWatcher()
        {
            // Needs bleCore, so Init must first have run on a BLE-capable system. Each call adds
            // the handlers again.
            bleCore.CharacteristicNotify += BleCoreMessageChanged;
            // 事件绑定
            bleCore.DeviceWatcherChanged += BleCoreDeviceWatcherChanged;
            bleCore.StartBleDeviceWatcher();
        }

        public static void RunAsync(Action action)
        {
            // The action runs on a thread pool thread, so the watcher callback returns at once.
            Task.Run(action);
        }

        private static void BleCoreDeviceWatcherChanged(BluetoothLEDevice bluetoothLEDevice)
        {
            // Work moves off the watcher callback thread, so several tasks can run at once for the
            // same device. The existence check and TryAdd below settle which one registers it.
            RunAsync(() => {
                // 搜索到设备
                if (!AllDevices.TryGetValue(bluetoothLEDevice.DeviceId, out var value))
                {
                    // On little-endian Windows, reversing the 8-byte ulong puts it in big-endian
                    // order, and skipping the top two bytes leaves the six address bytes. For
                    // example 0x0000A1B2C3D4E5F6 prints as A1:B2:C3:D4:E5:F6.
                    byte[] address = BitConverter.GetBytes(bluetoothLEDevice.BluetoothAddress);
                    Array.Reverse(address);
                    string result = BitConverter.ToString(address, 2, 6).Replace('-', ':').ToUpper();
                    Trace.WriteLine("发现蓝牙设备：" + bluetoothLEDevice.Name + "  地址: " + result);
                    // Devices found by advertisement are always typed Ring; only the paired path
                    // tells a Remote apart.
                    value = new DeviceVirtual(bluetoothLEDevice, HidDeviceType.Ring, bluetoothLEDevice.Name);
                    if (value.IsDeviceBle)
                    {
                        value.HidBle.NotifyRemove += NotifyRemove;
                        value.HidBle.NotifyConnect += NotifyConnect;
                    }
                    // A device that another watcher listed meanwhile is left as it is.
                    if (!AllDevices.TryAdd(bluetoothLEDevice.DeviceId, value))
                        return;
                    OnNotifyMessage(HidDeviceType.NotDongle, HidMessage.DEVICE_REFRESH, null);
                    if (ActivatePath == null && !AllDevices.IsEmpty)
                    {
                        Lock.WaitOne();
                        // Checked again under the lock, so two threads never both activate a device.
                        if (ActivatePath == null)
                            ActivateOne();
                        Lock.ReleaseMutex();
                    }
                    // Init runs only after registration and any activation, so the device is
                    // already listed when its connect event calls NotifyConnect.
                    value.Init();
                }
            });
        }

        private static void BleCoreMessageChanged(byte[] data = null)
        {

        }

        /// <summary>
        /// Returns true on the first GATT service whose short ID is in uuid. devType becomes Remote
        /// only when that ID is 0xAEE0; otherwise it stays Ring. A null device gives false.
        /// </summary>
        private static bool BleDeviceFilter(DeviceInformation deviceInfo, ushort[] uuid, out HidDeviceType devType)
        {
            devType = HidDeviceType.Ring;
            // Blocks the calling watcher thread until the device and its GATT services have been
            // queried.
            // The device and its services are opened only for this query and released after it.
            using BluetoothLEDevice device = BluetoothLEDevice.FromIdAsync(deviceInfo.Id).AsTask().Result;
            if (device != null)
            {
                var services = device.GetGattServicesAsync().AsTask().Result.Services;
                try
                {
                    foreach (GattDeviceService service in services)
                    {
                        ushort id = bleCore.ConvertUuidToShortId(service.Uuid);
                        for (int i = 0; i < uuid.Length; i++)
                        {
                            if (uuid[i] == id)
                            {
                                if(id == 0xAEE0)
                                    devType = HidDeviceType.Remote;
                                return true;
                            }
                        }
                    }
                }
                finally
                {
                    // Every service listed is disposed, including when the loop returns early on a
                    // match.
                    foreach (GattDeviceService service in services)
                        service.Dispose();
                }
            }
            return false;
        }

        private static void TaskPairedWatcher()
        {
            try
            {
                // The selector is an Advanced Query Syntax filter passed unchanged to
                // DeviceInformation.CreateWatcher; only Added and Removed are handled.
                watcher = DeviceInformation.CreateWatcher("(System.Devices.DevObjectType:=5 AND System.Devices.Aep.ProtocolId:=\"{BB7BB05E-5972-42B5-94FC-76EAA7084D49}\" AND (System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#True OR System.Devices.Aep.Bluetooth.IssueInquiry:=System.StructuredQueryType.Boolean#False))");
                watcher.Added += PairedWatcherAdded;
                watcher.Removed += PairedWatcherRemoved;
                watcher.Start();
            }
            catch (Exception e)
            {
                // On failure watcher may stay null, which PairedWatcherStop checks for.
                Trace.WriteLine("开启配对蓝牙设备监听错误" + e.ToString());
            }
        }

        private static void PairedWatcherStop()
        {
            try
            {
                // Stop is only called on a watcher not already stopped; any failure is logged, not
                // thrown.
                if (watcher != null && watcher.Status != DeviceWatcherStatus.Stopped)
                {
                    watcher.Stop();
                }
            }
            catch (Exception e) 
            {
                Trace.WriteLine(string.Format("停止配对设备监听异常: {0}", e.ToString()));
            }
        }

        private static void PairedWatcherAdded(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            {
                // Short service IDs that mark a supported device; BleDeviceFilter also uses the
                // first one to tell a Remote from a Ring.
                ushort[] uuid = { 0xAEE0, 0xAEF0};
                // The filter runs before the registry lookup, so even a device already listed is
                // opened and queried on every Added event.
                if (BleDeviceFilter(deviceInfo, uuid, out HidDeviceType devType) && !AllDevices.TryGetValue(deviceInfo.Id, out var value))
                {
                    // A second handle is opened to keep for the registered device, since the one
                    // used for filtering was released.
                    BluetoothLEDevice device = BluetoothLEDevice.FromIdAsync(deviceInfo.Id).AsTask().Result;
                    if (device != null) 
                    {
                        string status = device.ConnectionStatus == BluetoothConnectionStatus.Disconnected ? "未连接" : "已连接";
                        Trace.WriteLine(String.Format("发现已配对设备: {0}, 状态：{1}, 设备ID: {2}", deviceInfo.Name, status, deviceInfo.Id));
                        // 放入设备管理中
                        value = new DeviceVirtual(device, devType, deviceInfo.Name);
                        if (value.IsDeviceBle)
                        {
                            value.HidBle.NotifyRemove += NotifyRemove;
                            value.HidBle.NotifyConnect += NotifyConnect;
                        }
                        // If another path registered the device first, the handle just opened is
                        // released and the registered entry is left as it is.
                        if (!AllDevices.TryAdd(device.DeviceId, value))
                        {
                            device.Dispose();
                            return;
                        }
                        OnNotifyMessage(HidDeviceType.NotDongle, HidMessage.DEVICE_REFRESH, null);
                        if (ActivatePath == null && !AllDevices.IsEmpty)
                        {
                            Lock.WaitOne();
                            // Checked again under the lock, so two threads never both activate a device.
                            if (ActivatePath == null)
                                ActivateOne();
                            Lock.ReleaseMutex();
                        }
                        // Initialised only after it is listed and any first activation is done,
                        // same as the advertisement path.
                        value.Init();
                    }
                }
            }
        }

        private static void PairedWatcherRemoved(DeviceWatcher sender, DeviceInformationUpdate devUpdate)
        {
            // Removal goes through NotifyRemove, which closes the device and picks a new active
            // one if this one was active.
            Trace.WriteLine("删除已绑定设备: " + devUpdate.Id);
            NotifyRemove(devUpdate.Id);
        }
    }
}
