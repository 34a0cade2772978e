/*
 * Interprets a device's capability bytes as bit flags: byte 0 holds display functions, byte 1
 * hardware functions, byte 2 sharing options, and byte 3 dual mode, annotation, whiteboard and a
 * version level in its low four bits. The constructor stores a copy or a built-in four-byte
 * default. Query methods each test single bits, and FeatureInfo turns all set bits into a
 * comma-separated description. Every reader indexes bytes 0 to 3, so the data needs at least four
 * bytes.
 */
using RenlaVia.Utils;
using System;
using System.Collections.Generic;

namespace RenlaVia.Device
{
    internal class Feature
    {
        private const byte FEATURE_FUNC0_LASER = (byte)(1 << 0);
        private const byte FEATURE_FUNC0_SPOTLIGHT = (byte)(1 << 1);
        private const byte FEATURE_FUNC0_MAGNIFIER = (byte)(1 << 2);
        private const byte FEATURE_FUNC0_SILENCE = (byte)(1 << 7);

        private const byte FEATURE_FUNC1_RECHARGE = (byte)(1 << 0);
        private const byte FEATURE_FUNC1_AIRMOUSE = (byte)(1 << 1);
        private const byte FEATURE_FUNC1_TIMER = (byte)(1 << 2);
        private const byte FEATURE_FUNC1_MICROPHONE = (byte)(1 << 3);
        private const byte FEATURE_FUNC1_STICK = (byte)(1 << 4);
        private const byte FEATURE_FUNC1_ANTILOSS = (byte)(1 << 5);
        private const byte FEATURE_FUNC1_MOTION_VOLUME = (byte)(1 << 6);
        private const byte FEATURE_FUNC1_WHEEL = (byte)(1 << 7);

        private const byte FEATURE_FUNC2_SHARE_FILE = (byte)(1 << 5);
        private const byte FEATURE_FUNC2_SHARE_QRCODE = (byte)(1 << 6);
        private const byte FEATURE_FUNC2_SHARE_URL = (byte)(1 << 7);

        private const byte FEATURE_FUNC3_DUALMODE = (byte)(1 << 5);
        private const byte FEATURE_FUNC3_ANNOTATION = (byte)(1 << 6);
        private const byte FEATURE_FUNC3_WHITEBOARD = (byte)(1 << 7);
        /// <summary>
        /// A mask, not a bit: it keeps the low four bits, which hold a version number from 0 to 15.
        /// </summary>
        private const byte FEATURE_FUNC3_VERSION = (byte)(0x0f);

        private byte[] FeatureData;

        /// <summary>
        /// Copying the input means later changes to the caller's array do not change this feature
        /// set.
        /// </summary>
        internal Feature(byte[] data)
        {
            if (data == null)
            {
                this.FeatureData = new byte[4];
                this.FeatureData[0] = 0x87;
                this.FeatureData[1] = 0x37;
                this.FeatureData[2] = 0xE5;
                this.FeatureData[3] = 0xC3;
                return;
            }

            this.FeatureData = new byte[data.Length];
            Array.Copy(data, this.FeatureData, data.Length);
        }

        /// <summary>
        /// Adds one label per set bit in order from byte 0 to byte 3; for byte 3 = 0x40 | n,
        /// annotation is listed with the tier label chosen by n.
        /// </summary>
        internal string FeatureInfo()
        {
            var infos = new List<string>();

            if ((this.FeatureData[0] & FEATURE_FUNC0_LASER) == FEATURE_FUNC0_LASER)
            {
                infos.Add("数码激光");
            }
            if ((this.FeatureData[0] & FEATURE_FUNC0_SPOTLIGHT) == FEATURE_FUNC0_SPOTLIGHT)
            {
                infos.Add("聚光灯");
            }
            if ((this.FeatureData[0] & FEATURE_FUNC0_MAGNIFIER) == FEATURE_FUNC0_MAGNIFIER)
            {
                infos.Add("放大镜");
            }
            if ((this.FeatureData[0] & FEATURE_FUNC0_SILENCE) == FEATURE_FUNC0_SILENCE)
            {
                infos.Add("黑屏");
            }

            if ((this.FeatureData[1] & FEATURE_FUNC1_RECHARGE) == FEATURE_FUNC1_RECHARGE)
            {
                infos.Add("充电电池");
            }
            if ((this.FeatureData[1] & FEATURE_FUNC1_AIRMOUSE) == FEATURE_FUNC1_AIRMOUSE)
            {
                infos.Add("空中鼠标");
            }
            if ((this.FeatureData[1] & FEATURE_FUNC1_TIMER) == FEATURE_FUNC1_TIMER)
            {
                infos.Add("定时器");
            }
            if ((this.FeatureData[1] & FEATURE_FUNC1_MICROPHONE) == FEATURE_FUNC1_MICROPHONE)
            {
                infos.Add("麦克风");
            }
            if ((this.FeatureData[1] & FEATURE_FUNC1_STICK) == FEATURE_FUNC1_STICK)
            {
                infos.Add("电子教鞭");
            }
            if ((this.FeatureData[1] & FEATURE_FUNC1_ANTILOSS) == FEATURE_FUNC1_ANTILOSS)
            {
                infos.Add("接收器防丢");
            }
            if ((this.FeatureData[1] & FEATURE_FUNC1_MOTION_VOLUME) == FEATURE_FUNC1_MOTION_VOLUME)
            {
                infos.Add("手腕音控");
            }
            if ((this.FeatureData[1] & FEATURE_FUNC1_WHEEL) == FEATURE_FUNC1_WHEEL)
            {
                infos.Add("滚轮");
            }

            // The same low-nibble mask is applied to byte 2 here, giving a file-share version
            // number; verinfo is later overwritten with the tier label from byte 3.
            var verinfo = string.Format("({0}文件版)", this.FeatureData[2] & FEATURE_FUNC3_VERSION);
            if ((this.FeatureData[2] & FEATURE_FUNC2_SHARE_FILE) == FEATURE_FUNC2_SHARE_FILE)
            {
                infos.Add("文件共享" + verinfo);
            }
            if ((this.FeatureData[2] & FEATURE_FUNC2_SHARE_QRCODE) == FEATURE_FUNC2_SHARE_QRCODE)
            {
                infos.Add("二维码共享");
            }
            if ((this.FeatureData[2] & FEATURE_FUNC2_SHARE_URL) == FEATURE_FUNC2_SHARE_URL)
            {
                infos.Add("在线共享");
            }

            if ((this.FeatureData[3] & FEATURE_FUNC3_DUALMODE) == FEATURE_FUNC3_DUALMODE)
            {
                infos.Add("双模版本");
            }

            switch (this.FeatureData[3] & FEATURE_FUNC3_VERSION)
            {
                case (byte)FeatureAppVersion.Base:
                    verinfo = "(基础版)";
                    break;
                case (byte)FeatureAppVersion.Advance:
                    verinfo = "(进阶版)";
                    break;
                case (byte)FeatureAppVersion.Premium:
                    verinfo = "(高级版)";
                    break;
                case (byte)FeatureAppVersion.Professional:
                    verinfo = "(专业版)";
                    break;
                default:
                    verinfo = "(未定义)";
                    break;
            }

            if ((this.FeatureData[3] & FEATURE_FUNC3_ANNOTATION) == FEATURE_FUNC3_ANNOTATION)
            {
                infos.Add("无痕标注" + verinfo);
            }

            if ((this.FeatureData[3] & FEATURE_FUNC3_WHITEBOARD) == FEATURE_FUNC3_WHITEBOARD)
            {
                infos.Add("电子白板" + verinfo);
            }

            return String.Join(", ", infos.ToArray());
        }

        /// <summary>
        /// True if any display function or any app at Base level is available.
        /// </summary>
        internal bool GeneralEnable()
        {
            return (LaserEnable() || SpotlightEnable() || MagnifierEnable() || 
                    AnnotationEnable() || WhiteboardEnable());
        }

        internal bool AppEnable()
        {
            return (AnnotationEnable() || WhiteboardEnable());
        }

        /// <summary>
        /// These single-bit tests agree with the "&amp; mask == mask" tests in FeatureInfo, because
        /// each mask has exactly one bit set.
        /// </summary>
        internal bool LaserEnable()
        {
            if ((this.FeatureData[0] & FEATURE_FUNC0_LASER) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool SpotlightEnable()
        {
            if ((this.FeatureData[0] & FEATURE_FUNC0_SPOTLIGHT) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool MagnifierEnable()
        {
            if ((this.FeatureData[0] & FEATURE_FUNC0_MAGNIFIER) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool SilenceEnable()
        {
            if ((this.FeatureData[0] & FEATURE_FUNC0_SILENCE) != 0)
            {
                return true;
            }

            return false;
        }        

        internal bool MicphoneEnable()
        {
            if ((this.FeatureData[1] & FEATURE_FUNC1_MICROPHONE) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool AirMouseEnable()
        {
            if ((this.FeatureData[1] & FEATURE_FUNC1_AIRMOUSE) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool CountdownEnable()
        {
            if ((this.FeatureData[1] & FEATURE_FUNC1_TIMER) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool StickEnable()
        {
            if ((this.FeatureData[1] & FEATURE_FUNC1_STICK) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool AntilossEnable()
        {
            if ((this.FeatureData[1] & FEATURE_FUNC1_ANTILOSS) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool MotionVolumeEnable()
        {
            if ((this.FeatureData[1] & FEATURE_FUNC1_MOTION_VOLUME) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool ShareEnable()
        {
            if ((this.FeatureData[2] & FEATURE_FUNC2_SHARE_FILE) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool ShareQrCodeEnable()
        {
            if ((this.FeatureData[2] & FEATURE_FUNC2_SHARE_QRCODE) != 0)
            {
                return true;
            }

            return false;
        }

        internal bool ShareUrlEnable()
        {
            if ((this.FeatureData[2] & FEATURE_FUNC2_SHARE_URL) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires the annotation bit and a version nibble of at least (byte)version; for example,
        /// nibble 2 fails a request for a version whose value is 3.
        /// </summary>
        internal bool AnnotationEnable(FeatureAppVersion version = FeatureAppVersion.Base)
        {
            if ((this.FeatureData[3] & FEATURE_FUNC3_ANNOTATION) == 0)
            {
                return false;
            }

            if ((this.FeatureData[3] & FEATURE_FUNC3_VERSION) < (byte)version)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns None when the bit is clear; otherwise it casts the raw nibble, which may not
        /// match a named value.
        /// </summary>
        internal FeatureAppVersion AnnotationVersion()
        {
            if ((this.FeatureData[3] & FEATURE_FUNC3_ANNOTATION) == 0)
            {
                return FeatureAppVersion.None;
            }

            return (FeatureAppVersion)(this.FeatureData[3] & FEATURE_FUNC3_VERSION);
        }

        /// <summary>
        /// Same rule as AnnotationEnable, applied to the whiteboard bit; both read the shared
        /// version nibble in byte 3.
        /// </summary>
        internal bool WhiteboardEnable(FeatureAppVersion version = FeatureAppVersion.Base)
        {
            if ((this.FeatureData[3] & FEATURE_FUNC3_WHITEBOARD) == 0)
            {
                return false;
            }

            if ((this.FeatureData[3] & FEATURE_FUNC3_VERSION) < (byte)version)
            {
                return false;
            }

            return true;
        }

        internal FeatureAppVersion WhiteboardVersion()
        {
            if ((this.FeatureData[3] & FEATURE_FUNC3_WHITEBOARD) == 0)
            {
                return FeatureAppVersion.None;
            }

            return (FeatureAppVersion)(this.FeatureData[3] & FEATURE_FUNC3_VERSION);
        }
    }
}
