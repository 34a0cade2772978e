/*
 * Simulates a presenter remote and its receiver in software, so the rest of the program can run
 * without hardware. Keys passed to EvalKeyDown toggle plug and power state, open and close apps
 * and scenes, and report each change as HidMessage events through NotifyMessage, NotifyConnect and
 * NotifyRemove. All state lives in the hidEval flags, curScene and deviceFeature, and most keys
 * act only while both hidEvalPlug and hidEvalConnect are true. Init must run first: it picks the
 * profile for EvalModel and clears the alarm. A countdown restored from LocalConfig is polled by a
 * 200 ms DispatcherTimer that raises ALARM once.
 */
using RenlaVia.Hook;
using RenlaVia.Model;
using RenlaVia.Model.HotKey;
using RenlaVia.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using static RenlaVia.Model.RefreshArg;

namespace RenlaVia.Device
{
    internal class EvalHid
    {
        /// <summary>
        /// Set by EvalInit to the first EvalProfiles entry whose Model equals EvalModel; it stays
        /// null if none matches, and NotifyEvalInfo reads its KeyMap.
        /// </summary>
        private EvalProfile profile;

        private bool hidEvalLowPower;
        /// <summary>
        /// True while the simulated remote is powered; unplugging leaves it unchanged, so plugging
        /// back in restores the earlier power state.
        /// </summary>
        private bool hidEvalConnect;
        /// <summary>
        /// True while the simulated receiver is inserted; Init starts it false, so F3 must be
        /// pressed before any other key acts.
        /// </summary>
        private bool hidEvalPlug;
        private bool hidEvalSceneOpen;
        /// <summary>
        /// The whiteboard and annotation flags are kept mutually exclusive: opening either one
        /// through KEY_1 or KEY_2 clears the other.
        /// </summary>
        private bool hidEvalWriteboardOpen;
        private bool hidEvalAnnotationOpen;

        /// <summary>
        /// Shared by unmodified KEY_4 and by KEY_W, and copied into every SCENE_MOVING payload by
        /// EvalSpotMove.
        /// </summary>
        private bool hidEvalAnnotationDrawing;

        // timer       
        private bool isAlarmOpen;
        /// <summary>
        /// Duration is added to alarmStartTime and compared with StaticMethods.GetTimeStamp, so all
        /// three use the same units; zero in either field means no alarm is pending.
        /// </summary>
        private uint alarmDuration;
        private ulong alarmStartTime;
        private DispatcherTimer alarmTimer;

        /// <summary>
        /// The data argument varies by message: a string, uint, Feature, HotKey, Scene, RefreshArg,
        /// bool, string array or null.
        /// </summary>
        internal delegate void HidMessageEvent(HidDeviceType dev, HidMessage msg, object data);
        internal event HidMessageEvent NotifyMessage;
        
        /// <summary>
        /// Both NotifyRemove and NotifyConnect are only ever raised with the path "eval".
        /// </summary>
        internal delegate void HidRemoveEvent(string path);
        internal event HidRemoveEvent NotifyRemove;
        
        internal delegate void HidConnectEvent(string path);
        internal event HidConnectEvent NotifyConnect;

        /// <summary>
        /// Resets the scene and power flags and marks the remote powered, but leaves the
        /// annotation, whiteboard and drawing flags as they were.
        /// </summary>
        private void EvalInit(bool initEnable)
        {
            hidEvalSceneOpen = false;
            hidEvalLowPower = false;
            hidEvalPlug = initEnable;
            hidEvalConnect = true;

            foreach (var item in EvalProfiles)
            {
                if (item.Model == EvalModel)
                {
                    profile = item;
                    // Feature gets its own copy of the profile bytes, so the KEY_7 reset later
                    // does not alter the profile.
                    this.deviceFeature = new Feature(profile.Feature);
                    break;
                }
            }

            // Passing zero duration makes SetAlarm disable the alarm and drop any running timer.
            SetAlarm(0, false, 0, 0, 0);
        }

        /// <summary>
        /// Sends the fixed identity set (model, feature, vendor, versions, id, power) to dev, then
        /// one KEY_MAP per keymap record.
        /// </summary>
        private void NotifyEvalInfo(HidDeviceType dev)
        {
            var version = new string[] { "1.0", "2024/10/12" };

            NotifyMessage?.Invoke(dev, HidMessage.DEV_MODEL, this.GetDeviceModel());
            NotifyMessage?.Invoke(dev, HidMessage.DEV_FEATURE, this.GetDeviceFeature());
            NotifyMessage?.Invoke(dev, HidMessage.REMOTE_MODEL, this.GetDeviceModel());
            NotifyMessage?.Invoke(dev, HidMessage.DEV_VENDER, this.GetDeviceVender());
            NotifyMessage?.Invoke(dev, HidMessage.DEV_FIRMWARE, version);
            NotifyMessage?.Invoke(dev, HidMessage.DEV_HARDWARE, version);
            NotifyMessage?.Invoke(dev, HidMessage.REMOTE_ALIAS, this.GetDeviceModel());
            NotifyMessage?.Invoke(dev, HidMessage.DEV_ADDRESS, "66:66:66:66:66:66");
            NotifyMessage?.Invoke(dev, HidMessage.POWER_NORMAL, (uint)100);
            NotifyMessage?.Invoke(dev, HidMessage.POWER_VOLTAGE, (uint)4200);
            NotifyMessage?.Invoke(dev, HidMessage.DEV_MEMS, "PC");

            if (this.profile.KeyMap != null && this.profile.KeyMap.Length >= 5)
            {
                // The map is read as consecutive five-byte records: app number, event byte, type
                // byte and two code bytes; a 15-byte map yields three KEY_MAP messages.
                for (int i = 0; i < this.profile.KeyMap.Length; i += 5)
                {
                    var array = new byte[5];
                    Array.Copy(this.profile.KeyMap, i, array, 0, 5);
                    var appnum = array[0];
                    var hotKeyEvent = new HotKeyEvent(array[1]);
                    var hotKeyType = new HotKeyType(array[2]);
                    var hotKeyCode = new HotKeyCode(hotKeyEvent, hotKeyType, array[3], array[4]);
                    var hotKey = new HotKey(appnum, hotKeyType, hotKeyEvent, hotKeyCode);

                    NotifyMessage?.Invoke(dev, HidMessage.KEY_MAP, hotKey);
                }
            }

            Trace.WriteLine(string.Format("模拟设备型号: {0}", this.GetDeviceModel()));
            Trace.WriteLine(string.Format("模拟功能形态: {0}", this.deviceFeature.FeatureInfo()));
        }

        /// <summary>
        /// Toggles the receiver; unplugging sends DONGLE_UNPLUG, then the remote's DEV_DISCONNECT,
        /// then NotifyRemove.
        /// </summary>
        private void EvalPlugTrigger()
        {
            if (hidEvalPlug == true)
            {
                hidEvalPlug = false;
                Trace.WriteLine("模拟设备拔出");
                NotifyMessage?.Invoke(HidDeviceType.Dongle, HidMessage.DONGLE_UNPLUG, null);
                NotifyMessage?.Invoke(HidDeviceType.Remote, HidMessage.DEV_DISCONNECT, null);
                NotifyRemove?.Invoke("eval");
            }
            else
            {
                hidEvalPlug = true;
                // NotifyConnect goes out before DONGLE_PLUG, and the identity set and InitAlarm
                // follow only if the remote is powered.
                NotifyConnect?.Invoke("eval");
                Trace.WriteLine("模拟设备插入");
                NotifyMessage?.Invoke(HidDeviceType.Dongle, HidMessage.DONGLE_PLUG, null);

                if (hidEvalConnect == true)
                {
                    Trace.WriteLine("模拟设备电源开启");
                    NotifyMessage?.Invoke(HidDeviceType.Remote, HidMessage.DEV_CONNECT, null);
                    NotifyMessage?.Invoke(HidDeviceType.Remote, HidMessage.DEV_IDINFO, this.GetDeviceId());
                    this.NotifyEvalInfo(HidDeviceType.Remote);
                    this.InitAlarm();
                }
            }
        }

        /// <summary>
        /// Toggles the remote's power, plugging the receiver in first if needed; with power already
        /// on, that plug sends DEV_CONNECT and this method then turns power off.
        /// </summary>
        private void EvalConnectTrigger()
        {
            if (hidEvalPlug == false)
            {
                this.EvalPlugTrigger();
            }

            var hidDevice = HidDeviceType.Remote;

            if (hidEvalConnect == true)
            {
                hidEvalConnect = false;
                Trace.WriteLine("模拟设备电源关闭");
                NotifyMessage?.Invoke(hidDevice, HidMessage.DEV_DISCONNECT, null);
            }
            else
            {
                // Unlike plugging in, powering on does not resend the identity set or restore the
                // alarm.
                hidEvalConnect = true;
                Trace.WriteLine("模拟设备电源开启");
                NotifyMessage?.Invoke(hidDevice, HidMessage.DEV_CONNECT, null);
                // The id goes out as a string, as on the plug-in path and from the real devices.
                NotifyMessage?.Invoke(hidDevice, HidMessage.DEV_IDINFO, this.GetDeviceId());
            }
        }

        /// <summary>
        /// Returns true when the key was consumed. F3 and F4 act in any state; every other key
        /// returns false unless plugged and powered.
        /// </summary>
        internal bool EvalKeyDown(KeyboardHook.VKeys keyCode, bool ctrl)
        {
            if (keyCode == KeyboardHook.VKeys.F3)
            {
                this.EvalPlugTrigger();
                return true;
            }
            else if (keyCode == KeyboardHook.VKeys.F4)
            {
                this.EvalConnectTrigger();
                return true;
            }

            if (hidEvalPlug == false || hidEvalConnect == false)
            {
                return false;
            }

            var hidDevice = HidDeviceType.Remote;

            // Without Ctrl, KEY_1 to KEY_4 drive the inner apps and return here; with Ctrl they
            // reach the scene switch below, and other keys reach it either way.
            if (ctrl == false)
            {
                switch (keyCode)
                {
                    case KeyboardHook.VKeys.KEY_1:
                        if (hidEvalAnnotationOpen == true)
                        {
                            hidEvalAnnotationOpen = false;
                            Trace.WriteLine("模拟关闭无痕标注");
                            NotifyMessage?.Invoke(hidDevice, HidMessage.APP_CLOSE, InnerApp.Annotation);
                        }
                        else
                        {
                            hidEvalWriteboardOpen = false;
                            hidEvalAnnotationOpen = true;

                            Trace.WriteLine("模拟打开无痕标注");
                            NotifyMessage?.Invoke(hidDevice, HidMessage.APP_OPEN, InnerApp.Annotation);
                        }
                        return true;
                    case KeyboardHook.VKeys.KEY_2:
                        if (hidEvalWriteboardOpen == true)
                        {
                            hidEvalWriteboardOpen = false;
                            Trace.WriteLine("模拟关闭电子白板");
                            NotifyMessage?.Invoke(hidDevice, HidMessage.APP_CLOSE, InnerApp.Writeboard);
                        }
                        else
                        {
                            hidEvalAnnotationOpen = false;
                            hidEvalWriteboardOpen = true;

                            Trace.WriteLine("模拟打开电子白板");
                            NotifyMessage?.Invoke(hidDevice, HidMessage.APP_OPEN, InnerApp.Writeboard);
                        }
                        return true;
                    case KeyboardHook.VKeys.KEY_3:
                        Trace.WriteLine("模拟点击");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.APP_CLICK, InnerApp.None);
                        return true;
                    case KeyboardHook.VKeys.KEY_4:
                        // This flag is also KEY_W's, so the two keys toggle the same drawing
                        // state.
                        hidEvalAnnotationDrawing = !hidEvalAnnotationDrawing;
                        NotifyMessage?.Invoke(hidDevice, HidMessage.APP_DRAW, hidEvalAnnotationDrawing);
                        Trace.WriteLine(string.Format("模拟绘制: {0}", (hidEvalAnnotationDrawing == true) ? "开" : "关"));
                        return true;
                }
            }

            switch (keyCode)
            {
                case KeyboardHook.VKeys.KEY_1:
                    if (hidEvalSceneOpen == true)
                    {
                        hidEvalSceneOpen = false;
                        Trace.WriteLine("模拟场景关闭");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_CLOSE, curScene);
                    }
                    else
                    {
                        hidEvalSceneOpen = true;
                        Trace.WriteLine("模拟场景打开");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_OPEN, curScene);
                    }
                    break;

                // Cycles Laser, Spotlight, Magnifier, Inkmark, Whiteboard and back to Laser; any
                // other value restarts at Laser. The new scene always ends up open, even if none
                // was open before.
                case KeyboardHook.VKeys.KEY_2:
                    var openScene = curScene;
                    switch (curScene)
                    {
                        case Scene.Laser:
                            curScene = Scene.Spotlight;
                            break;
                        case Scene.Spotlight:
                            curScene = Scene.Magnifier;
                            break;
                        case Scene.Magnifier:
                            curScene = Scene.Inkmark;
                            break;
                        case Scene.Inkmark:
                            curScene = Scene.Whiteboard;
                            break;
                        case Scene.Whiteboard:
                            curScene = Scene.Laser;
                            break;
                        default:
                            curScene = Scene.Laser;
                            break;
                    }

                    // An open scene is closed under the scene it was opened as, before the new one
                    // opens.
                    if (hidEvalSceneOpen == true)
                    {
                        hidEvalSceneOpen = false;
                        Trace.WriteLine("模拟场景关闭");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_CLOSE, openScene);
                    }

                    Trace.WriteLine(string.Format("模拟场景切换到{0}", curScene));
                    hidEvalSceneOpen = true;
                    NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_OPEN, curScene);
                    break;

                // With no scene open, KEY_3 and KEY_4 send nothing but still return true, so the
                // key is consumed.
                case KeyboardHook.VKeys.KEY_3:
                    if (hidEvalSceneOpen == true)
                    {
                        Trace.WriteLine("模拟光圈放大");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_ZOOMIN, curScene);
                    }
                    break;
                case KeyboardHook.VKeys.KEY_4:
                    if (hidEvalSceneOpen == true)
                    {
                        Trace.WriteLine("模拟光圈缩小");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_ZOOMOUT, curScene);
                    }
                    break;

                // Toggles low power: entering it sends POWER_LOW and leaving it sends POWER_FULL.
                case KeyboardHook.VKeys.KEY_6:
                    if (hidEvalLowPower == true)
                    {
                        hidEvalLowPower = false;
                        Trace.WriteLine("模拟电量充满");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.POWER_FULL, null);
                    }
                    else
                    {
                        hidEvalLowPower = true;
                        Trace.WriteLine("模拟电量不足");
                        NotifyMessage?.Invoke(hidDevice, HidMessage.POWER_LOW, null);
                    }

                    break;
                case KeyboardHook.VKeys.KEY_7:
                    // Replaces the profile's feature set with Feature's built-in default bytes
                    // until EvalInit runs again.
                    deviceFeature = new Feature(null);
                    Trace.WriteLine(string.Format("模拟功能形态: {0}", deviceFeature.FeatureInfo()));
                    NotifyMessage?.Invoke(hidDevice, HidMessage.DEV_FEATURE, deviceFeature);
                    break;

                // Returns false with no scene open, so the key is not consumed. SCENE_START is
                // sent only when drawing turns on; nothing is sent when it turns off.
                case KeyboardHook.VKeys.KEY_W:
                    if (hidEvalSceneOpen == false)
                    {
                        return false;
                    }
                    hidEvalAnnotationDrawing = !hidEvalAnnotationDrawing;
                    if (hidEvalAnnotationDrawing == true)
                    {
                        NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_START, curScene);
                    }
                    Trace.WriteLine(string.Format("模拟绘制: {0}", (hidEvalAnnotationDrawing == true) ? "开" : "关"));
                    break;

                case KeyboardHook.VKeys.KEY_E:
                    if (hidEvalSceneOpen == false)
                    {
                        return false;
                    }
                    NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_CLEAR, curScene);
                    Trace.WriteLine("模拟清屏");
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Movements are ignored unless a scene is open; the filter's SpotUpdate result becomes the
        /// Reset flag sent with the current drawing state.
        /// </summary>
        internal void EvalSpotMove(double movx, double movy)
        {
            if (hidEvalSceneOpen == true)
            {
                var reset = spotFilter.SpotUpdate(movx, movy);

                var refresh = new RefreshArg();
                refresh.Drawing = hidEvalAnnotationDrawing;
                refresh.Reset = reset;

                var hidDevice = HidDeviceType.Remote;
                NotifyMessage?.Invoke(hidDevice, HidMessage.SCENE_MOVING, refresh);
            }
        }

        internal bool Init()
        {
            this.EvalInit(false);
            return true;
        }

        internal void Exit()
        {
            return;
        }

        /// <summary>
        /// Re-announces the current state: when plugged, the identity set goes to the Dongle with
        /// DONGLE_PLUG, and when also powered, the identity set is sent again for NotDongle,
        /// followed by DEV_CONNECT.
        /// </summary>
        internal void Activate()
        {
            if (this.hidEvalPlug == true)
            {
                this.MasterClaim(HidDeviceType.Dongle);
                NotifyMessage?.Invoke(HidDeviceType.Dongle, HidMessage.DONGLE_PLUG, null);
                if (this.hidEvalConnect == true)
                {
                    this.MasterClaim(HidDeviceType.NotDongle);
                    NotifyMessage?.Invoke(HidDeviceType.Dongle, HidMessage.DEV_CONNECT, null);
                }
            }
        }

        /// <summary>
        /// SpotReset and SpotPosition only forward to this filter, which EvalSpotMove also updates.
        /// </summary>
        Spot.SpotMouse spotFilter = new Spot.SpotMouse();
        internal void SpotReset(Rect screen, List<Rect> rects, Point point, double factor)
        {
            spotFilter.Reset(screen, rects, point, factor);
        }

        internal Point SpotPosition(ref double factor)
        {
            return spotFilter.SpotPosition(ref factor);
        }

        internal void MasterClaim(HidDeviceType dev)
        {
            this.NotifyEvalInfo(dev);
        }

        internal bool IsDeviceOpen()
        {
            return this.hidEvalPlug == true && this.hidEvalConnect == true;
        }

        internal void KeymapStart(HidDeviceType dev = HidDeviceType.Dongle)
        {
        }

        internal bool IsDeviceInsert()
        {
            return this.hidEvalPlug;
        }

        internal string GetDeviceId()
        {
            return "666666";
        }

        internal string GetDeviceVender()
        {
            return "presenter-vendor.example";
        }

        internal Feature GetDeviceFeature()
        {
            return this.deviceFeature;
        }

        /// <summary>
        /// EvalModel "H95" gives the prefix plus "H95"; an empty or null model falls back to a
        /// generic name. Name and NotifyEvalInfo both use this value.
        /// </summary>
        internal string GetDeviceModel()
        {
            if (this.EvalModel != null && this.EvalModel.Length > 0)
            {
                return "模拟" + this.EvalModel;
            }
            return "模拟翻页笔";
        }

        internal string Name()
        {
            return this.GetDeviceModel();
        }

        /// <summary>
        /// The remote counts as connected only while the receiver is plugged in, as IsDeviceOpen
        /// has it.
        /// </summary>
        internal string Status()
        {
            if (this.hidEvalPlug == true && this.hidEvalConnect == true)
            {
                return "已连接";
            }
            if (this.hidEvalPlug == true)
            {
                return "未连接";
            }
            return "未插入";
        }

        // alaram functions
        private void InitAlarm()
        {
            var enable = LocalConfig.GetTimerEnable(true);
            if (enable == true)
            {
                var secs = (uint)LocalConfig.GetTimerDuration(uint.MaxValue);
                var remind = (uint)LocalConfig.GetTimerRemind(uint.MaxValue);
                var start = LocalConfig.GetTimerStart(uint.MaxValue);
                var now = StaticMethods.GetTimeStamp();
                var handle = LocalConfig.GetTimerHandle();

                if (now >= start && (now - start) < secs)
                {
                    SetAlarm(handle, true, start, secs, remind);
                    return;
                }
            }

            SetAlarm(0, false, 0, 0, 0);
        }

        /// <summary>
        /// A start of 0 means now. The alarm is turned off when secs is 0 or when the remaining
        /// time is already 0; handle and remind are not used here. Always returns true.
        /// </summary>
        internal bool SetAlarm(byte handle, bool enable, ulong start, uint secs, uint remind)
        {
            if (start == 0)
            {
                start = StaticMethods.GetTimeStamp();
            }
            this.alarmStartTime = start;
            this.alarmDuration = secs;

            // Start and duration must be stored before GetAlarmResTime runs, because it reads
            // them.
            this.isAlarmOpen = enable;

            var remaining = GetAlarmResTime();
            if (secs == 0 || remaining == 0)
            {
                enable = false;
            }

            this.isAlarmOpen = enable;
            if (this.isAlarmOpen == true)
            {
                var startTime = StaticMethods.ConvertTimeStampToDateTime(start);
                Trace.WriteLine(string.Format("开启定时器. 开始时间: {0}. 时长: {1}", startTime.ToString(), secs));

                // The old timer is stopped before being replaced, so repeated calls never leave
                // two timers ticking.
                this.alarmTimer?.Stop();
                this.alarmTimer = new DispatcherTimer();
                this.alarmTimer.Tick += OnTimer;
                this.alarmTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
                this.alarmTimer.Start();
            }
            else
            {
                Trace.WriteLine("关闭定时器");
                // Zeroing both fields makes GetAlarmResTime and GetAlarmTime report 0 and makes
                // OnTimer return early.
                this.alarmStartTime = 0;
                this.alarmDuration = 0;

                this.alarmTimer?.Stop();
                this.alarmTimer = null;
            }

            return true;
        }

        /// <summary>
        /// Fires ALARM once, when now reaches start + duration, then zeroes the fields so later
        /// ticks return early; the timer keeps ticking until the next SetAlarm.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            if (this.isAlarmOpen == false || alarmDuration == 0)
            {
                return;
            }

            var timeout = this.alarmStartTime + this.alarmDuration;
            var now = StaticMethods.GetTimeStamp();

            if (now >= timeout)
            {
                var startTime = StaticMethods.ConvertTimeStampToDateTime(this.alarmStartTime);
                Trace.WriteLine(string.Format("定时时间到. 开始时间: {0}. 时长: {1}", startTime.ToShortTimeString(), this.alarmDuration));

                var hidDevice = HidDeviceType.Remote;
                NotifyMessage?.Invoke(hidDevice, HidMessage.ALARM, null);

                this.isAlarmOpen = false;
                this.alarmDuration = 0;
                this.alarmStartTime = 0;
            }
        }

        /// <summary>
        /// For start 1000, duration 600 and now 1250, this returns 600 - 250 = 350; it returns 0
        /// once the deadline has passed or when no alarm is set.
        /// </summary>
        internal uint GetAlarmResTime()
        {
            if (alarmStartTime == 0 || alarmDuration == 0)
            {
                return 0;
            }

            var now = StaticMethods.GetTimeStamp();
            if (now >= alarmStartTime + alarmDuration)
            {
                return 0;
            }

            return (uint)(alarmDuration - (now - alarmStartTime));
        }

        internal uint GetAlarmTime()
        {
            return alarmDuration;
        }

        internal void SceneClose()
        {
        }

        /// <summary>
        /// Commands for the Dongle are accepted even when unplugged; any other device needs the
        /// receiver plugged in. Only CMD_APPSYNC with at least two data bytes is handled, and
        /// data[1] selects the action; an unknown value there still returns true.
        /// </summary>
        internal bool SendCommand(HidDeviceType dev, byte cmd, byte[] data)
        {
            if (dev != HidDeviceType.Dongle && this.hidEvalPlug == false)
            {
                return false;
            }

            if (cmd == Command.CMD_APPSYNC && data != null && data.Length >= 2)
            {
                switch (data[1])
                {
                    case 0:
                        // Subtype 0 carries a UTF-8 name in the bytes from index 2 onward.
                        Trace.WriteLine("演示应用: ", Encoding.UTF8.GetString(data.Skip(2).Take(data.Length - 2).ToArray()));
                        break;
                    case 1:
                        Trace.WriteLine("PPT退出全屏");
                        break;
                    case 2:
                        Trace.WriteLine("内部应用退出");
                        this.hidEvalAnnotationOpen = false;
                        this.hidEvalWriteboardOpen = false;
                        break;
                    case 3:
                        Trace.WriteLine("场景退出");
                        this.hidEvalSceneOpen = false;
                        break;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Selects the profile in EvalInit and appears in the reported model name.
        /// </summary>
        private string EvalModel = "H95";
        /// <summary>
        /// Persists across scene close and open, so reopening resumes the last scene chosen with
        /// KEY_2.
        /// </summary>
        private Scene curScene = Scene.Laser;
        private Feature deviceFeature = new Feature(null);

        /// <summary>
        /// Each entry pairs a model name with the feature bytes given to Feature and a KeyMap that
        /// NotifyEvalInfo reads in five-byte records.
        /// </summary>
        private EvalProfile[] EvalProfiles = new EvalProfile[]
        {
            new EvalProfile()
            {
                Model = "H118",
                Feature = new byte[]{0x87,0x7F,0xE5,0xC3,0x00,0x00},
                KeyMap = new byte[]{
                    0,0x85,1,33, 0,0,
                    0x83,1,1,0, 1,5,2,75,0,
                    1,6,0,0,0,
                    1,0x83,1,48, 0,
                    1,0x87,1,5, 0,
                    2,0x85,1,32, 0,
                    2,6,0,0,0,
                    2,3,1,64, 0,
                    3,5,2,78, 0,
                    3,6,0,0,0,
                    3,0x83,1,16,0,
                    3,0x87,1,6,0,
                    4,0x85,5,1,0,
                    4,0x86,1,4,0,
                    4,0x83,1,2,0}
            },
            new EvalProfile()
            {
                Model = "SZ83",
                Feature = new byte[]{0x87,0x37,0,0,0,0},
                KeyMap = new byte[]{
                    0,0x86,1,4,0,
                    0,0x83,1,2,0,
                    1,0x85,1,51,0,
                    1,0x86,1,52,0,
                    1,0x83,1,53,0,
                    2,0x85,2,75,0,
                    2,0x83,1,48,0,
                    3,0x85,2,78,0,
                    3,0x83,1,80,0,
                    4,0x85,1,7,0}
            },
            new EvalProfile()
            {
                Model = "H218",
                Feature = new byte[]{0x87,0x37,0x00,0xC2,0x00,0x00},
                KeyMap = new byte[]{
                    0,0x85,1,7,0,
                    0,0x83,1,1,0,
                    1,5,2,75,0,
                    1,0x83,1,48,0,
                    1,0x87,1,5,0,
                    2,5,2,78,0,
                    2,0x83,1,32,0,
                    2,0x87,1,6,0,
                    3,0x85,5,1,0,
                    3,0x86,1,4,0,
                    3,0x83,1,2,0,
                    4,0x85,3,233,0,
                    4,3,4,7,8,
                    5,0x85,3,234,0,
                    5,3,3,226,0}
            },
            new EvalProfile()
            {
                Model = "H95",
                Feature = new byte[]{0x87,0x27,0xE5,0xC2,0x00,0x00},
                KeyMap = new byte[]{
                    0,0x85,1,33,0,
                    0,0x83,1,1,0,
                    1,5,2,75,0,
                    1,0x83,1,0,0,
                    1,0x87,1,5,0,
                    2,5,2,78,0,
                    2,6,2,49,0,
                    2,0x83,1,16,0,
                    2,0x87,1,6,0,
                    3,0x85,5,1,0,
                    3,0x86,1,4,0,
                    3,0x83,1,2,0,
                    4,5,1,64,0,
                    4,3,1,72,0,
                    4,6,1,53,0}
            },

        };
    }
}
