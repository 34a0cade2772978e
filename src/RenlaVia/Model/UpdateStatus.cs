/*
 * Models firmware-update progress and parameters: UpdateStatus pairs a one-byte device status code
 * with a byte offset and maps codes to Chinese text, UpdateArg carries the options for one update
 * run, and UpdateDevice names a target by drive, chip, PID and VID. Success codes count up from 0
 * and error codes down from 255, so the two ranges stay apart.
 */
using System;
using System.Collections.Concurrent;
using RenlaVia.Device;
using RenlaVia.Utils;
using System.Runtime.CompilerServices;

namespace RenlaVia.Model
{
    // 升级状态
    internal class UpdateStatus
    {
        internal const byte UPDATE_STATUS_SUCCESS = 0;  //升级成功
        internal const byte UPDATE_STATUS_ERASE_DONE = 1;  //擦除成功
        internal const byte UPDATE_STATUS_VERIFY_OK = 2;  //数据校验成功
        internal const byte UPDATE_STATUS_WRITE_OK = 3;  //数据写入成功
        internal const byte UPDATE_STATUS_WRITE_WAIT = 4;  //数据写入等待
        internal const byte UPDATE_STATUS_ERASE_ERROR = 255;  //擦除错误
        internal const byte UPDATE_STATUS_OUT_SYNC = 254;  //输出传输错误
        internal const byte UPDATE_STATUS_WRITE_ERROR = 253;  //数据写入错误
        internal const byte UPDATE_STATUS_VERIFY_ERROR = 252;  //数据校验错误
        internal const byte UPDATE_STATUS_USB_ERROR = 251;  //USB传输错误
        internal const byte UPDATE_STATUS_WAIT_TIMEOUT = 250;  //等待超时

        /// <summary>
        /// States of the raw HID update as the update thread polls them; Init is no code a device
        /// reports.
        /// </summary>
        internal enum enumCode : byte
        {
            /// <summary>
            /// 0x80 lies between the success codes 0 to 4 and the error codes 250 to 255, so it
            /// matches no constant and GetString shows it as 未知状态.
            /// </summary>
            UpdateStatusCodeInit = 0x80,
            /// <summary>
            /// Ready is erase done, UpdateData is write wait and Done is write OK, so a raw status
            /// byte compares directly with these members.
            /// </summary>
            UpdateStatusCodeReady = UPDATE_STATUS_ERASE_DONE,
            UpdateStatusCodeUpdateData = UPDATE_STATUS_WRITE_WAIT,
            UpdateStatusCodeDone = UPDATE_STATUS_WRITE_OK,
            UpdateStatusCodeTimeout = UPDATE_STATUS_WAIT_TIMEOUT,
            UpdateStatusCodeDataCommError = UPDATE_STATUS_USB_ERROR,
            UpdateStatusCodeExit = UPDATE_STATUS_OUT_SYNC,
        }

        /// <summary>
        /// One shared instance with settable Code and Offset; any change to it is seen through
        /// every reference to Unknown.
        /// </summary>
        internal static readonly UpdateStatus Unknown = new UpdateStatus((byte)enumCode.UpdateStatusCodeInit);

        internal UpdateStatus(byte code)
        {
            Code = code;
            // Offset starts at 0; only the write-OK text reads it.
            Offset = 0;
        }

        internal UpdateStatus(byte code, uint offset)
        {
            Code = code;
            Offset = offset;
        }

        internal byte Code { get; set; }
        internal uint Offset { get; set; }

        internal string GetString()
        {
            switch (Code)
            {
                case UPDATE_STATUS_SUCCESS:
                    return "升级成功";
                case UPDATE_STATUS_ERASE_DONE:
                    return "擦除成功";
                case UPDATE_STATUS_VERIFY_OK:
                    return "检验成功";
                case UPDATE_STATUS_WRITE_OK:
                    // The offset prints as uppercase hex with no 0x prefix: 4096 shows as 写入成功:
                    // 1000.
                    return string.Format("写入成功: {0:X}", Offset);
                case UPDATE_STATUS_WRITE_WAIT:
                    return "写入等待";
                case UPDATE_STATUS_ERASE_ERROR:
                    return "擦除错误";
                case UPDATE_STATUS_OUT_SYNC:
                    return "输出传输错误";
                case UPDATE_STATUS_WRITE_ERROR:
                    return "数据写入错误";
                case UPDATE_STATUS_VERIFY_ERROR:
                    return "数据校验错误";
                case UPDATE_STATUS_USB_ERROR:
                    return "USB传输错误";
                case UPDATE_STATUS_WAIT_TIMEOUT:
                    return "等待超时";
                default:
                    return "未知状态";
            }
        }
    }

    // 升级参数
    internal class UpdateArg
    {
        internal string Drive;
        internal string Filename;
        internal string Chip;
        internal bool Dongle;
        internal bool Profile;
        internal bool Mac;
        internal UInt32 Version;

        internal UpdateArg()
        {
            Chip = "AC63";
            Dongle = true;
            Profile = true;
            Mac = true;
            // Drive and Filename start empty rather than null, so string operations on a fresh
            // UpdateArg do not throw.
            Drive = "";
            Filename = "";
            Version = 0;
        }
    }

    // 升级目标
    internal class UpdateDevice
    {
        internal string Chip;
        internal string Drive;
        internal string PID;
        internal string VID;

        /// <summary>
        /// The parameters come in the order drive, chip, PID, VID, while the fields run Chip,
        /// Drive, PID, VID.
        /// </summary>
        internal UpdateDevice(string drive, string chip, string pid, string vid)
        {
            Drive = drive;
            Chip = chip;
            PID = pid;
            VID = vid;
        }
    }
}
