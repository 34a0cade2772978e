using System;
using System.Threading;

namespace RenlaVia.Device
{
    /// <summary>
    /// HID设备指令集
    /// </summary>
    class Command
    {
        /// <summary>
        /// HID设备代码
        /// </summary>
        internal const byte CMD_MASK_DEVICE = 0x80;

        /// <summary>
        /// HID消息数据成组方式
        /// </summary>
        internal const byte CMD_MASK_GROUP = 0x30;

        /// <summary>
        /// 设备代码(General Alipresenter or Remote)
        /// </summary>
        internal const byte CMD_GROUP_GENERAL = 0x00;

        /// <summary>
        /// 设备代码(Bind Remote)
        /// </summary>
        internal const byte CMD_GROUP_BIND = 0x10;

        /// <summary>
        /// 设备代码(Test Remote)
        /// </summary>
        internal const byte CMD_GROUP_TEST = 0x20;

        /// <summary>
        /// 设备代码(Debug)
        /// </summary>
        internal const byte CMD_GROUP_DEBUG = 0x30;

        /// <summary>
        /// Sent by SetMaster to give the device the host's phase, section and time of day.
        /// </summary>
        internal const byte CMD_MASTER = 0x01;

        /// <summary>
        /// 制造商
        /// </summary>
        internal const byte CMD_VENDER = 0x02;

        /// <summary>
        /// 获取设备ID信息
        /// </summary>
        internal const byte CMD_DEVID = 0x03;

        /// <summary>
        /// 获取设备规格信息
        /// </summary>
        internal const byte CMD_MODEL = 0x04;

        /// <summary>
        /// 地址
        /// </summary>
        internal const byte CMD_ADDRESS = 0x05;

        /// <summary>
        /// 固件规格信息
        /// </summary>
        internal const byte CMD_FIRMWARE = 0x06;

        /// <summary>
        /// 硬件规格信息
        /// </summary>
        internal const byte CMD_HARDWARE = 0x07;

        /// <summary>
        /// 设备键码信息
        /// </summary>
        internal const byte CMD_KEYMAP = 0x08;

        /// <summary>
        /// 设备功能信息
        /// </summary>
        internal const byte CMD_FEATURE = 0x09;

        /// <summary>
        /// 主机通知设备功能调用事件
        /// </summary>
        internal const byte CMD_EVENTS = 0x0a;

        /// <summary>
        /// The code for a battery request.
        /// </summary>
        internal const byte CMD_BATTERY = 0x0b;

        /// <summary>
        /// 设备工作状态
        /// </summary>
        internal const byte CMD_STATUS = 0x0c;

        /// <summary>
        /// 主机通知设备重启
        /// </summary>
        internal const byte CMD_RESTORE = 0x0d;

        /// <summary>
        /// 休眠闹钟
        /// </summary>
        internal const byte CMD_COUNTDOWN = 0x0e;

        /// <summary>
        /// 设备马达
        /// </summary>
        internal const byte CMD_MOTOR = 0x0f;

        /// <summary>
        /// 设备LED灯
        /// </summary>
        internal const byte CMD_LED = 0x11;

        /// <summary>
        /// 配对
        /// </summary>
        internal const byte CMD_BOND = 0x12;

        /// <summary>
        /// 遥控器按键握手连接事件
        /// </summary>
        internal const byte CMD_ECHO = 0x13;

        /// <summary>
        /// 陀螺仪
        /// </summary>
        internal const byte CMD_MEMS = 0x14;

        /// <summary>
        /// 平台兼容性
        /// </summary>
        internal const byte CMD_PLATFORM = 0x15;

        /// <summary>
        /// 场景映射
        /// </summary>
        internal const byte CMD_SCENEMAP = 0x16;

        /// <summary>
        /// 滚轮速度
        /// </summary>
        internal const byte CMD_SPEED = 0x17;

        /// <summary>
        /// 遥控器固件升级
        /// </summary>
        internal const byte CMD_UPDATE = 0x18;

        /// <summary>
        /// 设备唯一ID
        /// </summary>
        internal const byte CMD_UUID = 0x19;

        /// <summary>
        /// 改变遥控器模式
        /// </summary>
        internal const byte CMD_REMOTE_MODEL = 0x1a;

        /// <summary>
        /// 遥控器呼吸灯
        /// </summary>
        internal const byte CMD_REMOTE_ALIAS = 0x1b;

        /// <summary>
        /// 设备陀螺仪校准
        /// </summary>
        internal const byte CMD_CALIBRATE = 0x1c;

        /// <summary>
        /// 麦克风
        /// </summary>
        internal const byte CMD_MICROPHONE = 0x1d;

        /// <summary>
        /// ADC采集数据
        /// </summary>
        internal const byte CMD_ADC = 0x1e;

        /// <summary>
        /// 分段
        /// </summary>
        internal const byte CMD_SEGMENT = 0x1f;

        /// <summary>
        /// App执行同步
        /// </summary>
        internal const byte CMD_APPSYNC = 0x21;

        /// <summary>
        /// 姿态映射
        /// </summary>
        internal const byte CMD_ATTITUDE = 0x22;

        /// <summary>
        /// 分辨率
        /// </summary>
        internal const byte CMD_RESOLUTION = 0x23;

        /// <summary>
        /// 光标位置
        /// </summary>
        internal const byte CMD_MOUSE_POSITION = 0x24;

        /// <summary>
        /// 声光检测
        /// </summary>
        internal const byte CMD_QC = 0x25;

        /// <summary>
        /// 设备展示电源开关
        /// </summary>
        internal const byte CMD_CDROM = 0x26;

        /// <summary>
        /// 激光开关
        /// </summary>
        internal const byte CMD_LASER = 0x27;

        /// <summary>
        /// 写auler指令
        /// </summary>
        internal const byte CMD_ALIAS_WRITE = 0x1a;

        /// <summary>
        /// 读auler指令
        /// </summary>
        internal const byte CMD_ALIAS_READ = 0x1b;

        /// <summary>
        /// 芯片型号
        /// </summary>
        internal const byte CMD_JL_CHIP = 0x31;

        /// <summary>
        /// 设备PID
        /// </summary>
        internal const byte CMD_JL_PID0 = 0x32;

        /// <summary>
        /// 设备PID
        /// </summary>
        internal const byte CMD_JL_PID1 = 0x33;

        /// <summary>
        /// 设备VID
        /// </summary>
        internal const byte CMD_JL_VID = 0x34;

        #region CMD_EVENTS
        /// <summary>
        /// 执行场景跳转
        /// </summary>
        internal const byte CMD_EVENTS_SCENCE_SWITCH = 0x01;

        /// <summary>
        /// 打开场景关联应用
        /// </summary>
        internal const byte CMD_EVENTS_SCENCE_OPEN = 0x02;

        /// <summary>
        /// 关闭场景关联应用
        /// </summary>
        internal const byte CMD_EVENTS_SCENCE_CLOSE = 0x04;

        /// <summary>
        /// 开启遥控电源
        /// </summary>
        internal const byte CMD_EVENTS_SCENCE_START = 0x08;

        /// <summary>
        /// 关闭遥控电源
        /// </summary>
        internal const byte CMD_EVENTS_SCENCE_CLEAR = 0x10;

        /// <summary>
        /// The CMD_EVENTS_SCENCE_* values are single bits, so several can be OR-ed into one byte.
        /// </summary>
        internal const byte CMD_EVENTS_SCENCE_ZOOMIN = 0x20;

        internal const byte CMD_EVENTS_SCENCE_ZOOMOUT = 0x40;

        /// <summary>
        /// 翻页动画
        /// </summary>
        internal const byte CMD_EVENTS_APP_CLICK = 0x01;

        /// <summary>
        /// The CMD_EVENTS_APP_* values reuse the same bit positions as the SCENCE_* values. Which
        /// set applies depends on the byte they are written into.
        /// </summary>
        internal const byte CMD_EVENTS_APP_OPEN = 0x02;

        internal const byte CMD_EVENTS_APP_CLOSE = 0x04;

        internal const byte CMD_EVENTS_APP_START = 0x08;

        internal const byte CMD_EVENTS_APP_STOP = 0x10;

        internal const byte CMD_EVENTS_APP_CLEAR = 0x20;

        /// <summary>
        /// 橡皮擦动画
        /// </summary>
        internal const byte CMD_EVENTS_APP_RUBBER = 0x40;

        /// <summary>
        /// 画笔动画
        /// </summary>
        internal const byte CMD_EVENTS_APP_INK = 0x80;
        #endregion

        #region CMD_STATUS
        /// <summary>
        /// The CMD_STATUS_* values are single bits, tested together in one status byte.
        /// </summary>
        internal const byte CMD_STATUS_INNERAPP = 0x20;

        /// <summary>
        /// 绘画状态
        /// </summary>
        internal const byte CMD_STATUS_DRAWING = 0x40;

        /// <summary>
        /// 设备运动状态
        /// </summary>
        internal const byte CMD_STATUS_MOVING = 0x80;
        #endregion

        /// <summary>
        /// RF请求通知
        /// </summary>
        internal const byte RF_REQUEST_NOTIFY = 0x20;

        /// <summary>
        /// RF请求指令
        /// </summary>
        internal const byte RF_REQUEST_COMMAND = 0x40;

        /// <summary>
        /// Carries every outgoing report. SendCommand returns false while no handler is attached.
        /// </summary>
        internal event SetReportEvent SetReport;

        internal Command()
        {
            
        }

        /// <summary>
        /// 向HID设备发送指令数据集
        /// </summary>
        /// <param name="device"></param>
        /// <param name="cmd"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        internal bool SendCommand(HidDeviceType device, byte cmd, byte[] data)
        {
            // Only the dongle gets the bare command code. Every other device type has
            // the high bit set, so a device checking that bit can tell the two targets apart.
            if (device != HidDeviceType.Dongle)
            {
                // Example: CMD_STATUS 0x0c becomes 0x8c. Command codes must stay below 0x80, or
                // this bit would clash with the code itself.
                cmd |= CMD_MASK_DEVICE;
            }
            // A null payload becomes a one-byte report that carries only the command code.
            if (data == null)
            {
                data = new byte[1];
            }
            // Byte 0 of every payload is overwritten with the command code, so callers reserve it
            // with a 0x00 placeholder. The array must hold at least one byte, or this assignment
            // throws.
            data[0] = cmd;
            // With no SetReport handler attached, nothing is sent and the call reports failure.
            if (SetReport == null)
            {
                return false;
            }
            // Every command goes out under report ID 0xBA. A failed write is passed on as false
            // without the pause below.
            if (!SetReport(0xBA, data))
            {
                return false;
            }
            // Pauses 20 ms after each successful write, so back-to-back commands are spaced out.
            // This blocks the calling thread.
            Thread.Sleep(20);
            return true;
        }

        /// <summary>
        /// 主机通知设备
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="phase"></param>
        /// <param name="section"></param>
        /// <returns></returns>
        internal bool SetMaster(HidDeviceType dev, byte phase, byte section)
        {
            // Uses local time, not UTC, so the device gets the host's wall-clock time of day.
            DateTime now = DateTime.Now;
            // Seconds since local midnight, from 0 to 86399. Example: 13:45:30 gives 13*3600 +
            // 45*60 + 30 = 49530.
            uint val = (uint)(now.Hour * 3600 + now.Minute * 60 + now.Second);
            // The time goes out as 3 little-endian bytes in bytes 4-6. The largest value, 86399,
            // fits in 17 bits. Example: 49530 = 0x00C17A is sent as 0x7A, 0xC1, 0x00.
            byte[] data = new byte[7]
            {
                0x00,
                phase,//Phase Magic
                section,//Section Magic
                0x00,//Miscellaneous
                (byte)(val),
                (byte)(val>>8),
                (byte)(val>>16)//3 bytes
            };
            // The payload is 7 bytes: the command code, phase, section, a zero miscellaneous byte,
            // then the 3-byte time.
            return SendCommand(dev, CMD_MASTER, data);
        }

        /// <summary>
        /// 查询设备状态
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        internal bool RequestStatus(HidDeviceType dev)
        {
            // Byte 0 is replaced with the command code, and byte 1 stays zero.
            byte[] data = new byte[2]
            {
                0x00,
                0x00,
            };
            // This only sends the request. The status reply is not read here.
            return SendCommand(dev, CMD_STATUS, data);
        }

        /// <summary>
        /// 睡眠闹钟
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="handle"></param>
        /// <param name="mode"></param>
        /// <param name="shock"></param>
        /// <param name="music"></param>
        /// <param name="second"></param>
        /// <param name="remind"></param>
        /// <returns></returns>
        internal bool SetCountdown(HidDeviceType dev, byte handle, byte mode, byte shock, byte music, ushort second, ushort remind)
        {
            // Byte 1 packs four fields: handle in bits 0-3, mode in bits 4-5, shock in bit 6 and
            // music in bit 7. Higher bits of each argument are masked off, so handle 0x12 is sent
            // as 0x2. Example: handle 3, mode 2, shock 1, music 0 gives 0x03 | 0x20 | 0x40 = 0x63.
            byte[] data = new byte[6]
            {
                0x00,
                (byte)(((handle&0xf) | ((mode&0x3)<<4) | ((shock&0x1)<<6) | ((music&0x1)<<7))),
                (byte)((second & 0xff)),
                (byte)((second >> 8) & 0xff),
                (byte)(remind & 0xff),
                (byte)((remind >> 8) & 0xff),
            };
            // The payload is 6 bytes: the command code, the packed flags, then second and remind,
            // each as a little-endian 16-bit value. Example: second 300 = 0x012C is sent as 0x2C,
            // 0x01.
            return SendCommand(dev, CMD_COUNTDOWN, data);
        }

        /// <summary>
        /// 设备命令代理事件
        /// </summary>
        /// <param name="reportId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        internal delegate bool SetReportEvent(byte reportId, byte[] data);
    }
}
