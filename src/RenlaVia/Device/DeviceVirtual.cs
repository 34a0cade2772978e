/*
 * Wraps one device behind a single set of calls, whichever of three backends it uses: a USB HID
 * object built from a UsbDevice, a Bluetooth LE object built from a BluetoothLEDevice, or an Eval
 * object that needs no hardware. Each constructor sets Type and creates only the matching backend,
 * leaving the other two null. Each method checks Type and that the matching backend is non-null
 * before forwarding the call. Otherwise it returns a neutral default such as false, zero, an empty
 * string or null. The class keeps no state beyond the kind, the two name fields and the backend
 * references, and it enforces no order between Init, the other calls and Close.
 */
namespace RenlaVia.Device
{
    /// <summary>
    /// Holds at most one live backend, chosen by Type. Because Type and the backend properties have
    /// setters, a later change can leave Type pointing at a null backend; every method then falls
    /// through to its default rather than throwing.
    /// </summary>
    class DeviceVirtual
    {
        /// <summary>
        /// Picks which backend each method forwards to. The three IsDevice flags below are derived
        /// from it, so exactly one of them is true at a time.
        /// </summary>
        internal DeviceType Type { get; set; }
        internal HidDeviceType DevType { get; set; }
        internal string DevName { get; set; }
        internal UsbHid HidUsb { get; set; }
        internal EvalHid HidEval { get; set; }
        internal BleHid HidBle { get; set; }
        internal bool IsDeviceUsb => Type == DeviceType.USB;
        internal bool IsDeviceBle => Type == DeviceType.Bluetooth;
        internal bool IsDeviceEval => Type == DeviceType.Eval;
        /// <summary>
        /// The USB path always starts as a Remote with an empty DevName. Only the BLE constructor
        /// takes a caller-supplied type and name.
        /// </summary>
        internal DeviceVirtual(UsbDevice dev)
        {
            Type = DeviceType.USB;
            DevType = HidDeviceType.Remote;
            DevName = "";
            HidUsb = new UsbHid(dev);
            HidBle = null;
            HidEval = null;
        }
        internal DeviceVirtual(Windows.Devices.Bluetooth.BluetoothLEDevice dev, HidDeviceType devType, string devName)
        {
            Type = DeviceType.Bluetooth;
            DevType = devType;
            DevName = devName;
            HidBle = new BleHid(dev);
            HidUsb = null;
            HidEval = null;
       }
        /// <summary>
        /// A parameterless constructor yields the Eval kind, so a default-constructed instance is
        /// backed by EvalHid and never touches hardware.
        /// </summary>
        internal DeviceVirtual()
        {
            Type = DeviceType.Eval;
            DevType = HidDeviceType.Remote;
            DevName = "";
            HidUsb = null;
            HidBle = null;
            HidEval = new EvalHid();
        }
        /// <summary>
        /// Forwards the backend's own Init result. It returns false without any work when Type has
        /// no matching backend.
        /// </summary>
        internal bool Init()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.Init();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.Init();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.Init();
            }
            return false;
        }
        /// <summary>
        /// Does nothing when there is no matching backend, so calling it twice or on an unset kind
        /// is harmless as far as this class goes.
        /// </summary>
        internal void Close()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                HidUsb.Exit();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                HidBle.Exit();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                HidEval.Exit();
            }
        }
        /// <summary>
        /// The identifier comes from a different source per kind: the USB device path or the BLE
        /// device id. Eval reports a fixed token and an unset kind reports an empty string.
        /// </summary>
        internal string DevicePath()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.UsbDev.DevicePath;
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.BleDev.DeviceId;
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return "eval";
            }
            return "";
        }
        /// <summary>
        /// Only the BLE branch passes devType through. The USB branch always activates as Remote,
        /// and Eval takes no type at all, so the argument has no effect for those two kinds.
        /// </summary>
        internal void Activate(HidDeviceType devType)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                HidUsb.Activate(HidDeviceType.Remote);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                HidBle.Activate(devType);
            }
            else if (IsDeviceEval && HidEval != null)
            {
                HidEval.Activate();
            }
        }
        /// <summary>
        /// The seq argument is not used. The result is the backend name followed by its status in
        /// parentheses. When no backend matches, a fixed placeholder string comes back instead.
        /// </summary>
        internal string Name(int seq)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.Name() + " (" + HidUsb.Status() + ")";
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.Name() + " (" + HidBle.Status() + ")";
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.Name() + " (" + HidEval.Status() + ")";
            }
            return "未知设备";
        }
        /// <summary>
        /// The dev target, command byte and payload pass through unchanged. Success or failure is
        /// whatever the backend reports, or false with no backend.
        /// </summary>
        internal bool SendCommand(HidDeviceType dev, byte cmd, byte[] data)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.SendCommand(dev, cmd, data);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.SendCommand(dev, cmd, data);
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.SendCommand(dev, cmd, data);
            }
            return false;
        }
        internal string GetDeviceId()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.GetDeviceId();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.GetDeviceId();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.GetDeviceId();
            }
            return "";
        }
        /// <summary>
        /// USB fills all three values in one backend call and returns that call's result. BLE and
        /// Eval build the values from three separate getters and always report true. The fallback
        /// assigns empty strings because C# requires every out parameter to be set on every return
        /// path.
        /// </summary>
        internal bool GetDeviceInfo(HidDeviceType dev, out string vender, out string model, out string deviceId)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.GetDeviceInfo(dev, out vender, out model, out deviceId);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                vender = HidBle.GetDeviceVender();
                model = HidBle.GetDeviceModel();
                deviceId = HidBle.GetDeviceId();
                return true;
            }
            else if (IsDeviceEval && HidEval != null)
            {
                vender = HidEval.GetDeviceVender();
                model = HidEval.GetDeviceModel();
                deviceId = HidEval.GetDeviceId();
                return true;
            }
            vender = "";
            model = "";
            deviceId = "";
            return false;
        }
        internal void MasterClaim(HidDeviceType dev)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                HidUsb.MasterClaim(dev);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                HidBle.MasterClaim(dev);
            }
            else if (IsDeviceEval && HidEval != null)
            {
                HidEval.MasterClaim(dev);
            }
        }
        /// <summary>
        /// There is no Eval branch here, so for the Eval kind this returns false just as it does
        /// for an unset kind.
        /// </summary>
        internal bool UpdateReport(byte reportId, byte[] buf)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.UpdateReport(reportId, buf);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.UpdateReport(reportId, buf);
            }
            return false;
        }
        /// <summary>
        /// When called without an argument, the target defaults to Dongle.
        /// </summary>
        internal void KeymapStart(HidDeviceType dev = HidDeviceType.Dongle)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                HidUsb.KeymapStart(dev);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                HidBle.KeymapStart(dev);
            }
            else if (IsDeviceEval && HidEval != null)
            {
                HidEval.KeymapStart(dev);
            }
        }
        /// <summary>
        /// On USB any dev other than Remote selects the dongle value, so passing Dongle or any
        /// other member gives the same result. BLE ignores dev and always returns the remote value,
        /// and Eval returns a fixed string.
        /// </summary>
        internal string ReadJlChip(HidDeviceType dev)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return dev == HidDeviceType.Remote ? HidUsb.RemoteChip : HidUsb.DongleChip;
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.RemoteChip;
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return "evalChip";
            }
            return "";
        }
        /// <summary>
        /// Same selection rule as ReadJlChip: Remote picks the remote value, anything else picks
        /// the dongle value on USB. BLE always uses the remote value.
        /// </summary>
        internal string ReadJlPid(HidDeviceType dev)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return dev == HidDeviceType.Remote ? HidUsb.RemotePid : HidUsb.DonglePid;
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.RemotePid;
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return "evalPid";
            }
            return "";
        }
        /// <summary>
        /// Follows the same Remote-versus-other split as the two methods above, with BLE again
        /// ignoring dev.
        /// </summary>
        internal string ReadJlVid(HidDeviceType dev)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return dev == HidDeviceType.Remote ? HidUsb.RemoteVid : HidUsb.DongleVid;
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.RemoteVid;
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return "evalVid";
            }
            return "";
        }
        /// <summary>
        /// All five arguments pass through unchanged to the backend. The result is false only when
        /// no backend matches, or when the backend itself returns false.
        /// </summary>
        internal bool SetAlarm(byte handle, bool enable, ulong start, uint secs, uint remind)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.SetAlarm(handle, enable, start, secs, remind);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.SetAlarm(handle, enable, start, secs, remind);
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.SetAlarm(handle, enable, start, secs, remind);
            }
            return false;
        }
        /// <summary>
        /// Returns zero when no backend matches, so a caller cannot tell that case from a backend
        /// that genuinely reports zero.
        /// </summary>
        internal uint GetAlarmResTime()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.GetAlarmResTime();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.GetAlarmResTime();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.GetAlarmResTime();
            }
            return 0;
        }
        /// <summary>
        /// Like GetAlarmResTime, zero is both the fallback and a possible backend value.
        /// </summary>
        internal uint GetAlarmTime()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.GetAlarmTime();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.GetAlarmTime();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.GetAlarmTime();
            }
            return 0;
        }
        /// <summary>
        /// Hands the screen bounds, the rectangle list, the point and the scale factor to the
        /// backend unchanged. With no backend the call is silently dropped.
        /// </summary>
        internal void SpotReset(System.Windows.Rect screen, System.Collections.Generic.List<System.Windows.Rect> rects, System.Windows.Point point, double factor)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                HidUsb.SpotReset(screen, rects, point, factor);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                HidBle.SpotReset(screen, rects, point, factor);
            }
            else if (IsDeviceEval && HidEval != null)
            {
                HidEval.SpotReset(screen, rects, point, factor);
            }
        }
        /// <summary>
        /// The backend may change factor through the ref parameter. On the fallback path factor is
        /// left as passed in, and the origin point is returned.
        /// </summary>
        internal System.Windows.Point SpotPosition(ref double factor)
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.SpotPosition(ref factor);
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.SpotPosition(ref factor);
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.SpotPosition(ref factor);
            }
            return new System.Windows.Point(0, 0);
        }
        /// <summary>
        /// A BLE remote has no receiver, so its insertion is its open state.
        /// </summary>
        internal bool IsDeviceInsert()
        {
            // USB and Eval ask their backends for insertion directly. Only BLE substitutes its
            // open state.
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.IsDeviceInsert();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.IsDeviceOpen();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.IsDeviceInsert();
            }
            return false;
        }
        /// <summary>
        /// Unlike IsEvalOpen, this asks the backend itself, so an Eval device reports whatever
        /// EvalHid returns rather than a fixed true.
        /// </summary>
        internal bool IsDeviceOpen()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.IsDeviceOpen();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.IsDeviceOpen();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.IsDeviceOpen();
            }
            return false;
        }
        internal string GetDeviceVender()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.GetDeviceVender();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.GetDeviceVender();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.GetDeviceVender();
            }
            return "";
        }
        /// <summary>
        /// Returns null when no backend matches, so callers must check before using the result.
        /// </summary>
        internal Feature GetDeviceFeature()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.GetDeviceFeature();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.GetDeviceFeature();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.GetDeviceFeature();
            }
            return null;
        }
        internal string GetDeviceModel()
        {
            if (IsDeviceUsb && HidUsb != null)
            {
                return HidUsb.GetDeviceModel();
            }
            else if (IsDeviceBle && HidBle != null)
            {
                return HidBle.GetDeviceModel();
            }
            else if (IsDeviceEval && HidEval != null)
            {
                return HidEval.GetDeviceModel();
            }
            return "";
        }
        /// <summary>
        /// True whenever the kind is Eval and its backend exists, without asking the backend
        /// whether it is open.
        /// </summary>
        internal bool IsEvalOpen()
        {
            if (IsDeviceEval && HidEval != null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The &amp;&amp; chain short-circuits, so for USB, BLE or an unset kind the backend is
        /// never called and the result is false.
        /// </summary>
        internal bool EvalKeyDown(RenlaVia.Hook.KeyboardHook.VKeys keyCode, bool ctrl)
        {
            return IsDeviceEval && HidEval != null && HidEval.EvalKeyDown(keyCode, ctrl);
        }

        /// <summary>
        /// Movement offsets reach the backend only for the Eval kind. Other kinds ignore the call.
        /// </summary>
        internal void EvalSpotMove(double movx, double movy)
        {
            if (IsDeviceEval && HidEval != null)
            {
                HidEval.EvalSpotMove(movx, movy);
            }
        }
    }
}
