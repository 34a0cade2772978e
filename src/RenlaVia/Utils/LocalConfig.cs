/*
 * Keeps the presenter's settings in one static PresenterSettings object. That object is loaded
 * from a JSON file in a per-device folder under the user's application-data directory, and
 * Persistence rewrites the whole file after every change made through the setters here. Init,
 * which SetDeviceId also calls, must run first: it opens the registry key that CloudUrl and the
 * QR-file methods read, then loads the file, or writes a default one when the file is missing or
 * unreadable. The registry key is the same for every device id, while settings.conf is kept apart
 * per device id. The pen helpers turn stored indexes into a WPF width and Color through
 * WidthCoeff, two fixed palettes and LineToColor's piecewise ramp.
 */
using RenlaVia.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Windows.UI.ViewManagement;

namespace RenlaVia.Utils
{
    internal class LocalConfig
    {
        /// <summary>
        /// Init swaps in a whole new object, so a reference kept across SetDeviceId still points at
        /// the previous device's settings and its changes are never written.
        /// </summary>
        internal static PresenterSettings Settings = new PresenterSettings();

        internal const double HOLLOW_MIN = 0.05;
        internal const double HOLLOW_MAX = 1.00;
        internal const uint HOLLOW_STEP = 3;

        /// <summary>
        /// ALPHA_MIN is also the first band boundary of LineToColor's ramp (60 / 300 = 0.2), so
        /// changing it moves where the first two bands meet.
        /// </summary>
        internal const double ALPHA_MIN = 0.2;
        internal const double ALPHA_MAX = 1.0;

        internal const double LASER_ZOOM = 0.5;
        internal const uint LASER_THICKNESS = 20;

        internal const double ZOOMIN_SCALE = 2.0;

        internal const uint TIMER_DURATION = 900;

        // 注册表
        private static Microsoft.Win32.RegistryKey config;

        /// <summary>
        /// Loads Settings for the device named by the deviceId field, not by Settings.DeviceId. It
        /// always ends with Settings non-null and, when loading fails, with a freshly written
        /// default file.
        /// </summary>
        internal static void Init()
        {
            // CreateSubKey opens the key if it exists and creates it otherwise. The shared-file
            // methods return early while config is null, so Init must run before them.
            // The key of an earlier device id is closed once the new one is in place.
            var previous = config;
            config = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey);
            previous?.Dispose();

            // One folder per device id: ApplicationData, then the assembly name, then the id,
            // which is "default" until SetDeviceId changes it.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Assembly.GetExecutingAssembly().GetName().Name, deviceId);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            path = Path.Combine(path, "settings.conf");

            bool loadSettings = false;

            try
            {
                if (File.Exists(path))
                {
                    // The text is turned back into UTF-8 bytes because ReadObject reads from a
                    // stream.
                    var text = File.ReadAllText(path);
                    byte[] buffer = Encoding.UTF8.GetBytes(text);
                    // DataContractJsonSerializer does not run constructors or field initializers,
                    // so members that an older file lacks come out null. The three checks below
                    // fill those in before anything dereferences them.
                    Settings = (PresenterSettings)new DataContractJsonSerializer(typeof(PresenterSettings)).ReadObject(new MemoryStream(buffer));
                    // 补充额外成员
                    if (Settings.CallRoll == null)
                    {
                        Settings.CallRoll = new CallRollSettings();
                    }
                    // 补充额外成员
                    if (Settings.TimerCycle == null)
                    {
                        Settings.TimerCycle = new TimerSettings(TimerSettings.ModeCycle);
                    }
                    // 补充额外成员
                    if (Settings.TimerOnce == null)
                    {
                        Settings.TimerOnce = new TimerSettings(TimerSettings.ModeOnce);
                    }

                    // Set only after deserializing and filling in the missing members. Any
                    // exception, such as malformed JSON or a read error, leaves it false.
                    loadSettings = true;
                }
            }
            catch (Exception e)
            {
                // The failure is only traced. The code below then replaces the file, so the
                // contents of a corrupt file are lost.
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }


            // Reached when the file is missing or failed to load; both cases produce the same
            // default settings.
            if (!loadSettings)
            {
                Settings = new PresenterSettings();
                // Recorded so the DeviceId property, which reads Settings rather than the field,
                // reports the folder in use.
                Settings.DeviceId = deviceId;

                InitDefaultSetting();

                // Writes the defaults at once, so the next Init finds a readable file.
                Persistence();
            }
        }

        /// <summary>
        /// The custom colors are LineToColor positions, read with its gray entries enabled. For
        /// example, 13 is not a gray entry, so it is shifted to 9 and x = 0.03. That falls in the
        /// first band over [0, 0.2], so scale = 0.15 and green = 128 × 0.15 = 19.2, truncated to
        /// 19.
        /// </summary>
        private static void InitDefaultSetting()
        {
            Settings.Annotation.Water.CustomColor = 13;

            // 233 is shifted to 229, so x ≈ 0.763, which falls in the band over [0.65, 0.80] and
            // gives scale ≈ 0.756. Green falls from 128 to about 31 and blue rises from 128 to
            // about 223.
            Settings.Annotation.Highlighter.CustomColor = 6 + 227;

            Settings.Whiteboard.Water.CustomColor = 6 + 50;

            Settings.Whiteboard.Highlighter.CustomColor = 100 + 53;
        }

        /// <summary>
        /// Rewrites the entire file on every call; there is no partial update. Exceptions are
        /// traced and swallowed, so a failed write leaves the in-memory change in place and the
        /// caller is not told.
        /// </summary>
        private static void Persistence()
        {
            try
            {
                // Same folder rule as Init, recreated here in case the folder was removed after
                // loading.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Assembly.GetExecutingAssembly().GetName().Name, deviceId);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                path = Path.Combine(path, "settings.conf");
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PresenterSettings));
                MemoryStream data = new MemoryStream();
                serializer.WriteObject(data, Settings);
                data.Position = 0;
                // The serializer writes UTF-8, which is read back as a string; File.WriteAllText
                // then writes UTF-8 without a byte order mark.
                string text = new StreamReader(data, Encoding.UTF8).ReadToEnd();
                File.WriteAllText(path, text);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Selects the settings folder. It changes only through SetDeviceId, which reloads Settings
        /// right after.
        /// </summary>
        private static string deviceId = "default";
        /// <summary>
        /// Returns the id stored inside the loaded settings, not the deviceId field. The two match
        /// for a file this class created, because Init stamps the id on defaults.
        /// </summary>
        internal static string DeviceId
        {
            get
            {
                return Settings.DeviceId;
            }
        }
        /// <summary>
        /// Does nothing and returns false for null or for the id already in use. Otherwise it
        /// records the id in the registry, then reloads Settings from that device's folder,
        /// creating defaults if the folder is new.
        /// </summary>
        internal static bool SetDeviceId(string devid)
        {
            if (devid != null && devid != deviceId)
            {
                deviceId = devid;
                SetLastDeviceId(devid);
                Init();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER. Init, SetLastDeviceId and GetLastDeviceId all open this
        /// same path.
        /// </summary>
        private static string RegistryKey = @"Software\RenlaVia";

        /// <summary>
        /// The scheme and host of the Server value under the registry key, for example
        /// http://127.0.0.1:5280, take the place of those in a cloud URL; without it the URL stands.
        /// </summary>
        internal static string CloudUrl(string url)
        {
            var server = config?.GetValue("Server") as string;
            return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// Opens its own handle, released by the using declaration, so it works whether or not Init
        /// has run.
        /// </summary>
        private static void SetLastDeviceId(string devid)
        {
            string key = "LastDeviceId";
            Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
            using Microsoft.Win32.RegistryKey software = currentUser.CreateSubKey(RegistryKey);
            software.SetValue(key, devid, Microsoft.Win32.RegistryValueKind.String);

            LogCollect.WriteLine(" ");
        }
        /// <summary>
        /// Returns the stored LastDeviceId when it is a string value. In every other case it stores
        /// and returns "0", so after one call the value always exists.
        /// </summary>
        private static string GetLastDeviceId()
        {
            string devid = "0";
            string key = "LastDeviceId";
            Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
            using Microsoft.Win32.RegistryKey software = currentUser.CreateSubKey(RegistryKey);

            var values = software.GetValueNames();
            // Checking the name first keeps GetValueKind from being called on a missing value,
            // which throws IOException.
            if (values.Length > 0 && values.ToList().IndexOf(key) >= 0)
            {
                if (software.GetValueKind(key) == Microsoft.Win32.RegistryValueKind.String)
                {
                    return (string)software.GetValue(key, devid);
                }
                else
                {
                    // A value of the wrong registry type is removed and rewritten as the string
                    // "0". Control then falls through, writes "0" again and returns it.
                    software.DeleteValue(key);
                    SetLastDeviceId(devid);
                }
            }
            SetLastDeviceId(devid);
            return devid;
        }

        /// <summary>
        /// Each setter in this class writes the whole settings file, so a run of changes costs one
        /// file write per change.
        /// </summary>
        internal static void SetAutoStart(bool autoStart)
        {
            Settings.AutoStart = autoStart;
            Persistence();
        }

        internal static bool GetAutoStart()
        {
            return Settings.AutoStart;
        }

        internal static bool GetTimerEnable(bool validCheck)
        {
            return Settings.TimerEnable;
        }

        internal static void SetTimerEnable(bool enable)
        {
            Settings.TimerEnable = enable;
            Persistence();
        }

        /// <summary>
        /// Reports the music flag of whichever timer TimerMode selects. It returns false when
        /// TimerMode is neither mode.
        /// </summary>
        internal static bool GetTimerMusicEnable()
        {
            switch (Settings.TimerMode)
            {
                case TimerSettings.ModeOnce: return Settings.TimerOnce.Music;
                case TimerSettings.ModeCycle: return Settings.TimerCycle.Music;
            }
            return false;
        }

        /// <summary>
        /// With a TimerMode that is neither mode, nothing changes and nothing is written.
        /// </summary>
        internal static void SetTimerMusicEnable(bool enable)
        {
            switch (Settings.TimerMode)
            {
                case TimerSettings.ModeOnce: Settings.TimerOnce.Music = enable; break;
                case TimerSettings.ModeCycle: Settings.TimerCycle.Music = enable; break;
                default: return;
            }

            Persistence();
        }

        /// <summary>
        /// A mode argument naming neither timer falls back to the current TimerMode, and to 0 when
        /// that also matches neither. For example, mode 99 with TimerMode set to ModeCycle returns
        /// TimerCycle.Duration.
        /// </summary>
        internal static ulong GetTimerDuration(uint mode)
        {
            switch (mode)
            {
                case TimerSettings.ModeOnce: return Settings.TimerOnce.Duration;
                case TimerSettings.ModeCycle: return Settings.TimerCycle.Duration;
            }

            switch (Settings.TimerMode)
            {
                case TimerSettings.ModeOnce: return Settings.TimerOnce.Duration;
                case TimerSettings.ModeCycle: return Settings.TimerCycle.Duration;
            }

            return 0;
        }

        /// <summary>
        /// Same two-stage choice as GetTimerDuration. If neither the argument nor TimerMode names a
        /// timer, the value is dropped without a write.
        /// </summary>
        internal static void SetTimerDuration(uint mode, ulong duration)
        {
            switch (mode)
            {
                case TimerSettings.ModeOnce: Settings.TimerOnce.Duration = duration; break;
                case TimerSettings.ModeCycle: Settings.TimerCycle.Duration = duration; break;
                default:
                    switch (Settings.TimerMode)
                    {
                        case TimerSettings.ModeOnce: Settings.TimerOnce.Duration = duration; break;
                        case TimerSettings.ModeCycle: Settings.TimerCycle.Duration = duration; break;
                        default: return;
                    }
                    break;
            }

            Persistence();
        }

        /// <summary>
        /// Same fallback rule as GetTimerDuration, applied to the remind value.
        /// </summary>
        internal static ulong GetTimerRemind(uint mode)
        {
            switch (mode)
            {
                case TimerSettings.ModeOnce: return Settings.TimerOnce.Remind;
                case TimerSettings.ModeCycle: return Settings.TimerCycle.Remind;
            }

            switch (Settings.TimerMode)
            {
                case TimerSettings.ModeOnce: return Settings.TimerOnce.Remind;
                case TimerSettings.ModeCycle: return Settings.TimerCycle.Remind;
            }

            return 0;
        }

        /// <summary>
        /// Same fallback as SetTimerDuration; the parameter named duration holds the remind value.
        /// </summary>
        internal static void SetTimerRemind(uint mode, ulong duration)
        {
            switch (mode)
            {
                case TimerSettings.ModeOnce: Settings.TimerOnce.Remind = duration; break;
                case TimerSettings.ModeCycle: Settings.TimerCycle.Remind = duration; break;
                default:
                    switch (Settings.TimerMode)
                    {
                        case TimerSettings.ModeOnce: Settings.TimerOnce.Remind = duration; break;
                        case TimerSettings.ModeCycle: Settings.TimerCycle.Remind = duration; break;
                        default: return;
                    }
                    break;
            }

            Persistence();
        }

        internal static uint GetTimerMode()
        {
            return Settings.TimerMode;
        }

        /// <summary>
        /// Stored without a range check. A value naming neither timer makes the music getter return
        /// false and the other mode-less getters return 0.
        /// </summary>
        internal static void SetTimerMode(uint mode)
        {
            Settings.TimerMode = mode;
            Persistence();
        }

        /// <summary>
        /// Same fallback rule as GetTimerDuration, applied to the start value.
        /// </summary>
        internal static ulong GetTimerStart(uint mode)
        {
            switch (mode)
            {
                case TimerSettings.ModeOnce: return Settings.TimerOnce.Start;
                case TimerSettings.ModeCycle: return Settings.TimerCycle.Start;
            }

            switch (Settings.TimerMode)
            {
                case TimerSettings.ModeOnce: return Settings.TimerOnce.Start;
                case TimerSettings.ModeCycle: return Settings.TimerCycle.Start;
            }

            return 0;
        }

        /// <summary>
        /// Same fallback as SetTimerDuration; nothing is written when no timer is chosen.
        /// </summary>
        internal static void SetTimerStart(uint mode, ulong start)
        {
            switch (mode)
            {
                case TimerSettings.ModeOnce: Settings.TimerOnce.Start = start; break;
                case TimerSettings.ModeCycle: Settings.TimerCycle.Start = start; break;
                default:
                    switch (Settings.TimerMode)
                    {
                        case TimerSettings.ModeOnce: Settings.TimerOnce.Start = start; break;
                        case TimerSettings.ModeCycle: Settings.TimerCycle.Start = start; break;
                        default: return;
                    }
                    break;
            }

            Persistence();
        }

        internal static byte GetTimerHandle()
        {
            return 0;
        }

        internal static ulong GetLastUpdateTime()
        {
            return Settings.LastUpdateTime;
        }

        internal static void SetLastUpdateTime(ulong start)
        {
            Settings.LastUpdateTime = start;
            Persistence();
        }

        internal static void SetFirstLaunch(bool first)
        {
            Settings.FirstLaunch = first;
            Persistence();
        }

        internal static bool GetFirstLaunch()
        {
            return Settings.FirstLaunch;
        }

        internal static void SetLossPrevent(bool lossPrevention)
        {
            // Both statements share one line; the flag is stored and then the file is rewritten.
            Settings.LossPrevention = lossPrevention; Persistence();
        }

        internal static bool GetLossPrevention()
        {
            return Settings.LossPrevention;
        }

        internal static void SetMicrophonePlayback(bool enable)
        {
            Settings.MicrophonePlayback = enable;
            Persistence();
        }

        internal static bool GetMicrophonePlayback()
        {
            return Settings.MicrophonePlayback;
        }

        internal static void SetMicrophoneRecorder(bool enable)
        {
            Settings.MicrophoneRecorder = enable;
            Persistence();
        }

        internal static bool GetMicrophoneRecorder()
        {
            return Settings.MicrophoneRecorder;
        }

        // 激光镜
        internal static bool OpticalLaserEnable
        {
            get { return Settings.OpticalLaserEnable; }
            set
            {
                Settings.OpticalLaserEnable = value;
                Persistence();
            }
        }
        internal static uint OpticalLaserBrightness
        {
            get { return Settings.OpticalLaserBrightness; }
            set
            {
                Settings.OpticalLaserBrightness = value;
                Persistence();
            }
        }

        // 普通激光
        internal static bool LaserEnable
        {
            get { return Settings.LaserEnable; }
            set
            {
                Settings.LaserEnable = value;
                Persistence();
            }
        }
        internal static uint LaserMode
        {
            get { return Settings.LaserMode; }
            set
            {
                Settings.LaserMode = value;
                Persistence();
            }
        }
        internal static uint LaserScale
        {
            get { return Settings.LaserScale; }
            set
            {
                Settings.LaserScale = value;
                Persistence();
            }
        }
        /// <summary>
        /// A LineToColor position that GetLaserColor reads without the gray entries, so every value
        /// maps onto the ramp or falls back to its fixed color.
        /// </summary>
        internal static uint LaserColor
        {
            get { return Settings.LaserColor; }
            set
            {
                Settings.LaserColor = value;
                Persistence();
            }
        }

        // 聚光
        internal static bool SpotlightEnable
        {
            get { return Settings.SpotlightEnable; }
            set
            {
                Settings.SpotlightEnable = value;
                Persistence();
            }
        }
        internal static uint SpotlightGray
        {
            get { return Settings.SpotlightGray; }
            set
            {
                Settings.SpotlightGray = value;
                Persistence();
            }
        }
        internal static uint SpotlightScale
        {
            get { return Settings.SpotlightScale; }
            set
            {
                Settings.SpotlightScale = value;
                Persistence();
            }
        }

        // 放大
        internal static bool MagnifierEnable
        {
            get { return Settings.MagnifierEnable; }
            set
            {
                Settings.MagnifierEnable = value;
                Persistence();
            }
        }
        internal static uint MagnifierMode
        {
            get { return Settings.MagnifierMode; }
            set
            {
                Settings.MagnifierMode = value;
                Persistence();
            }
        }
        internal static uint MagnifierScale
        {
            get { return Settings.MagnifierScale; }
            set
            {
                Settings.MagnifierScale = value;
                Persistence();
            }
        }
        internal static uint MagnifierFactor
        {
            get { return Settings.MagnifierFactor; }
            set
            {
                Settings.MagnifierFactor = value;
                Persistence();
            }
        }


        /// <summary>
        /// Keys start at 1 because ColorIndex 0 means "use CustomColor". Any index missing here,
        /// such as 8, also falls back to CustomColor.
        /// </summary>
        private static Dictionary<uint, System.Windows.Media.Color> HighlighterColors = new Dictionary<uint, System.Windows.Media.Color>
        {
            {1, Color.FromRgb( 0xFF, 0x5E, 0x53) },
            {2, Color.FromRgb( 0xFF, 0x70, 0x0D) },
            {3, Color.FromRgb( 0xFF, 0xD3, 0x08) },
            {4, Color.FromRgb( 0xAA, 0xCD, 0x67) },
            {5, Color.FromRgb( 0x10, 0xBA, 0xAB) },
            {6, Color.FromRgb( 0x4A, 0x76, 0xFF) },
            {7, Color.FromRgb( 0x93, 0x33, 0xEA) },
        };
        /// <summary>
        /// Same rule as HighlighterColors, with keys 1 to 9.
        /// </summary>
        private static Dictionary<uint, System.Windows.Media.Color> WaterColors = new Dictionary<uint, System.Windows.Media.Color>
        {
            {1, Color.FromRgb( 0x00, 0x00, 0x00) },
            {2, Color.FromRgb( 0xFF, 0xFF, 0xFF) },
            {3, Color.FromRgb( 0xDC, 0x26, 0x26) },
            {4, Color.FromRgb( 0xEA, 0x58, 0x0C) },
            {5, Color.FromRgb( 0xEA, 0xB3, 0x08) },
            {6, Color.FromRgb( 0x16, 0xA3, 0x4A) },
            {7, Color.FromRgb( 0x0D, 0x94, 0x88) },
            {8, Color.FromRgb( 0x25, 0x63, 0xEB) },
            {9, Color.FromRgb( 0x93, 0x33, 0xEA) },
        };

        /// <summary>
        /// Multiplier chosen by WidthIndex, so index 3 doubles the pen's base Width. Indexes of 5
        /// or more use the base Width unscaled.
        /// </summary>
        private static double[] WidthCoeff = new double[] { 0.25, 0.5, 1, 2, 4 };

        // ==================================================标注
        // 标注开启
        internal static bool AnnotationEnable
        {
            get { return Settings.Annotation.Enable; }
            set
            {
                Settings.Annotation.Enable = value;
                Persistence();
            }
        }
        // 当前模式
        internal static uint AnnotationMode
        {
            get { return Settings.Annotation.Mode; }
            set
            {
                Settings.Annotation.Mode = value;
                Persistence();
            }
        }

        // 水墨画笔
        internal static uint AnnotationWaterWidthIndex
        {
            get { return Settings.Annotation.Water.WidthIndex; }
            set
            {
                Settings.Annotation.Water.WidthIndex = value;
                Persistence();
            }
        }
        /// <summary>
        /// 0, or any index without a WaterColors entry, makes AnnotationPenColor use
        /// AnnotationWaterCustomColor instead.
        /// </summary>
        internal static uint AnnotationWaterColorIndex
        {
            get { return Settings.Annotation.Water.ColorIndex; }
            set
            {
                Settings.Annotation.Water.ColorIndex = value;
                Persistence();
            }
        }
        /// <summary>
        /// LineToColor position, read with gray entries enabled; see InitDefaultSetting for a
        /// traced value.
        /// </summary>
        internal static uint AnnotationWaterCustomColor
        {
            get { return Settings.Annotation.Water.CustomColor; }
            set
            {
                Settings.Annotation.Water.CustomColor = value;
                Persistence();
            }
        }

        // 荧光笔
        internal static uint AnnotationHighlighterWidthIndex
        {
            get { return Settings.Annotation.Highlighter.WidthIndex; }
            set
            {
                Settings.Annotation.Highlighter.WidthIndex = value;
                Persistence();
            }
        }
        internal static uint AnnotationHighlighterColorIndex
        {
            get { return Settings.Annotation.Highlighter.ColorIndex; }
            set
            {
                Settings.Annotation.Highlighter.ColorIndex = value;
                Persistence();
            }
        }
        internal static uint AnnotationHighlighterCustomColor
        {
            get { return Settings.Annotation.Highlighter.CustomColor; }
            set
            {
                Settings.Annotation.Highlighter.CustomColor = value;
                Persistence();
            }
        }
        /// <summary>
        /// Mode 0 is the watercolour pen and any other mode the highlighter. For example, a
        /// highlighter with WidthIndex 1 and base Width w gives 0.5 × w × 4 = 2w.
        /// </summary>
        internal static double AnnotationPenWidth()
        {
            if (Settings.Annotation.Mode == 0)
            {
                if (Settings.Annotation.Water.WidthIndex < WidthCoeff.Length)
                    return WidthCoeff[Settings.Annotation.Water.WidthIndex] * Settings.Annotation.Water.Width;
                else
                    return Settings.Annotation.Water.Width;
            }
            else
            {
                // The highlighter line comes out four times the width the same index and base
                // width give the water pen.
                var coeff = 4;
                if (Settings.Annotation.Highlighter.WidthIndex < WidthCoeff.Length)
                    return WidthCoeff[Settings.Annotation.Highlighter.WidthIndex] * Settings.Annotation.Highlighter.Width * coeff;
                else
                    return Settings.Annotation.Highlighter.Width * coeff;
            }
        }
        /// <summary>
        /// A palette entry wins when ColorIndex is non-zero and present in the table for the active
        /// pen. Otherwise the pen's custom position goes through LineToColor with gray entries.
        /// </summary>
        internal static System.Windows.Media.Color AnnotationPenColor()
        {
            if (Settings.Annotation.Mode == 0)
            {
                System.Windows.Media.Color color;
                if (Settings.Annotation.Water.ColorIndex != 0 && WaterColors.TryGetValue(Settings.Annotation.Water.ColorIndex, out color))
                {
                    return color;
                }
                else
                {
                    return LineToColor(Settings.Annotation.Water.CustomColor, true);
                }
            }
            else
            {
                System.Windows.Media.Color color;
                if (Settings.Annotation.Highlighter.ColorIndex != 0 && HighlighterColors.TryGetValue(Settings.Annotation.Highlighter.ColorIndex, out color))
                {
                    return color;
                }
                else
                {
                    return LineToColor(Settings.Annotation.Highlighter.CustomColor, true);
                }
            }
        }
        /// <summary>
        /// Ignores ColorIndex and always converts the active pen's custom position, so it can
        /// differ from AnnotationPenColor while a palette entry is selected.
        /// </summary>
        internal static System.Windows.Media.Color AnnotationCustomColor()
        {
            if (Settings.Annotation.Mode == 0)
            {
                return LineToColor(Settings.Annotation.Water.CustomColor, true);
            }
            else
            {
                return LineToColor(Settings.Annotation.Highlighter.CustomColor, true);
            }
        }
        /// <summary>
        /// Water pen's custom position, whatever the current mode.
        /// </summary>
        internal static System.Windows.Media.Color AnnotationCustomWaterColor()
        {
            return LineToColor(Settings.Annotation.Water.CustomColor, true);
        }
        /// <summary>
        /// Highlighter's custom position, whatever the current mode.
        /// </summary>
        internal static System.Windows.Media.Color AnnotationCustomHighlighterColor()
        {
            return LineToColor(Settings.Annotation.Highlighter.CustomColor, true);
        }

        // ==================================================白板
        internal static bool WhiteboardEnable
        {
            get { return Settings.Whiteboard.Enable; }
            set
            {
                Settings.Whiteboard.Enable = value;
                Persistence();
            }
        }
        internal static uint WhiteboardMode
        {
            get { return Settings.Whiteboard.Mode; }
            set
            {
                Settings.Whiteboard.Mode = value;
                Persistence();
            }
        }
        /// <summary>
        /// Values 0 to 2 pick the colors in WhiteboardBackgroundColor; any other value gets the
        /// same color as 1.
        /// </summary>
        internal static uint WhiteboardBackground
        {
            get { return Settings.Whiteboard.Background; }
            set
            {
                Settings.Whiteboard.Background = value;
                Persistence();
            }
        }
        internal static uint WhiteboardWaterWidthIndex
        {
            get { return Settings.Whiteboard.Water.WidthIndex; }
            set
            {
                Settings.Whiteboard.Water.WidthIndex = value;
                Persistence();
            }
        }
        internal static uint WhiteboardWaterColorIndex
        {
            get { return Settings.Whiteboard.Water.ColorIndex; }
            set
            {
                Settings.Whiteboard.Water.ColorIndex = value;
                Persistence();
            }
        }
        internal static uint WhiteboardWaterCustomColor
        {
            get { return Settings.Whiteboard.Water.CustomColor; }
            set
            {
                Settings.Whiteboard.Water.CustomColor = value;
                Persistence();
            }
        }
        internal static uint WhiteboardHighlighterWidthIndex
        {
            get { return Settings.Whiteboard.Highlighter.WidthIndex; }
            set
            {
                Settings.Whiteboard.Highlighter.WidthIndex = value;
                Persistence();
            }
        }
        internal static uint WhiteboardHighlighterColorIndex
        {
            get { return Settings.Whiteboard.Highlighter.ColorIndex; }
            set
            {
                Settings.Whiteboard.Highlighter.ColorIndex = value;
                Persistence();
            }
        }
        internal static uint WhiteboardHighlighterCustomColor
        {
            get { return Settings.Whiteboard.Highlighter.CustomColor; }
            set
            {
                Settings.Whiteboard.Highlighter.CustomColor = value;
                Persistence();
            }
        }
        /// <summary>
        /// Same rule as AnnotationPenWidth applied to the whiteboard pens: mode 0 is water, any
        /// other mode is the highlighter at four times the width.
        /// </summary>
        internal static double WhiteboardPenWidth()
        {
            if (Settings.Whiteboard.Mode == 0)
            {
                if (Settings.Whiteboard.Water.WidthIndex < WidthCoeff.Length)
                    return WidthCoeff[Settings.Whiteboard.Water.WidthIndex] * Settings.Whiteboard.Water.Width;
                else
                    return Settings.Whiteboard.Water.Width;
            }
            else
            {
                // Highlighter 比 Water 大4倍
                var coeff = 4;
                if (Settings.Whiteboard.Highlighter.WidthIndex < WidthCoeff.Length)
                    return WidthCoeff[Settings.Whiteboard.Highlighter.WidthIndex] * Settings.Whiteboard.Highlighter.Width * coeff;
                else
                    return Settings.Whiteboard.Highlighter.Width * coeff;
            }
        }
        /// <summary>
        /// Same palette-then-custom choice as AnnotationPenColor, using the whiteboard pens.
        /// </summary>
        internal static System.Windows.Media.Color WhiteboardPenColor()
        {
            if (Settings.Whiteboard.Mode == 0)
            {
                System.Windows.Media.Color color;
                if (Settings.Whiteboard.Water.ColorIndex != 0 && WaterColors.TryGetValue(Settings.Whiteboard.Water.ColorIndex, out color))
                {
                    return color;
                }
                else
                {
                    return LineToColor(Settings.Whiteboard.Water.CustomColor, true);
                }
            }
            else
            {
                System.Windows.Media.Color color;
                if (Settings.Whiteboard.Highlighter.ColorIndex != 0 && HighlighterColors.TryGetValue(Settings.Whiteboard.Highlighter.ColorIndex, out color))
                {
                    return color;
                }
                else
                {
                    return LineToColor(Settings.Whiteboard.Highlighter.CustomColor, true);
                }
            }
        }
        /// <summary>
        /// Ignores ColorIndex, like AnnotationCustomColor, and converts the active whiteboard pen's
        /// custom position.
        /// </summary>
        internal static System.Windows.Media.Color WhiteboardCustomColor()
        {
            if (Settings.Whiteboard.Mode == 0)
            {
                return LineToColor(Settings.Whiteboard.Water.CustomColor, true);
            }
            else
            {
                return LineToColor(Settings.Whiteboard.Highlighter.CustomColor, true);
            }
        }
        internal static System.Windows.Media.Color WhiteboardCustomWaterColor()
        {
            return LineToColor(Settings.Whiteboard.Water.CustomColor, true);
        }
        internal static System.Windows.Media.Color WhiteboardCustomHighlighterColor()
        {
            return LineToColor(Settings.Whiteboard.Highlighter.CustomColor, true);
        }
        /// <summary>
        /// Falls back to case 1's color for any unknown stored value.
        /// </summary>
        internal static System.Windows.Media.Color WhiteboardBackgroundColor()
        {
            switch (Settings.Whiteboard.Background)
            {
                case 0: return Color.FromRgb(0x34, 0x69, 0x1C);
                case 1: return Color.FromRgb(0xFF, 0xFF, 0xE0);
                case 2: return Color.FromRgb(0x10, 0x10, 0x00);
                default: return Color.FromRgb(0xFF, 0xFF, 0xE0);
            }
        }

        internal static uint LastScene
        {
            get { return Settings.LastScene; }
            set
            {
                Settings.LastScene = value;
                Persistence();
            }
        }



        internal static uint SpotSpeed
        {
            get { return Settings.SpotSpeed; }
            set
            {
                Settings.SpotSpeed = value;
                Persistence();
            }
        }

        /// <summary>
        /// scale runs from 0 at start to 1 at stop, and each channel moves that fraction of the way
        /// from 'from' to 'to'. For example, from (0xFF, 0x00, 0x00) to (0xFF, 0x80, 0x00) with
        /// scale 0.15 gives green 19.2, and the byte cast truncates it to 19.
        /// </summary>
        private static System.Windows.Media.Color ColorLinearInterpolation(Color from, Color to, double value, double start, double stop)
        {
            // Callers keep start below stop and value inside the band, so scale stays within [0,
            // 1) and no channel leaves the byte range.
            double scale = (value - start) / (stop - start);
            byte R = to.R >= from.R ?
                (byte)(from.R + (to.R - from.R) * scale) :
                (byte)(from.R - (from.R - to.R) * scale);
            byte G = to.G >= from.G ?
                (byte)(from.G + (to.G - from.G) * scale) :
                (byte)(from.G - (from.G - to.G) * scale);
            byte B = to.B >= from.B ?
                (byte)(from.B + (to.B - from.B) * scale) :
                (byte)(from.B - (from.B - to.B) * scale);
            return Color.FromRgb(R, G, B);
        }

        /// <summary>
        /// Maps a position to a color. With hasBW, 0–3 and 303–306 are fixed grays and every other
        /// position is shifted down by 4 before the ramp, so position 4 starts the ramp at 0.
        /// Without hasBW there are no gray entries. After any shift, positions of 300 or more get
        /// the fixed color in the last branch.
        /// </summary>
        private static Color LineToColor(uint color, bool hasBW)
        {
            if (hasBW)
            {
                switch (color)
                {
                    case 0: return Color.FromRgb(0xFF, 0xFF, 0xFF);
                    case 1: return Color.FromRgb(0xEF, 0xEF, 0xEF);
                    case 2: return Color.FromRgb(0xDF, 0xDF, 0xDF);
                    case 3: return Color.FromRgb(0xCF, 0xCF, 0xCF);
                    case 300 + 3: return Color.FromRgb(0x30, 0x30, 0x30);
                    case 300 + 4: return Color.FromRgb(0x20, 0x20, 0x20);
                    case 300 + 5: return Color.FromRgb(0x10, 0x10, 0x10);
                    case 300 + 6: return Color.FromRgb(0x00, 0x00, 0x00);
                    // The gray cases cover 0–3, so the subtraction never wraps below zero.
                    default: color -= 4; break;
                }
            }

            // The band thresholds on color and the interpolation bounds on x line up, because 60,
            // 105, 150, 195 and 240 divided by 300 give 0.2, 0.35, 0.50, 0.65 and 0.80.
            double x = color / (double)300;
            if (color < 60)
                return ColorLinearInterpolation(Color.FromRgb(0xFF, 0x00, 0x00), Color.FromRgb(0xFF, 0x80, 0x00), x, 0, ALPHA_MIN);
            else if (color < 105)
                return ColorLinearInterpolation(Color.FromRgb(0xFF, 0x80, 0x00), Color.FromRgb(0xFF, 0xFF, 0x00), x, ALPHA_MIN, 0.35);
            else if (color < 150)
                return ColorLinearInterpolation(Color.FromRgb(0xFF, 0xFF, 0x00), Color.FromRgb(0x00, 0xFF, 0x00), x, 0.35, 0.50);
            else if (color < 195)
                return ColorLinearInterpolation(Color.FromRgb(0x00, 0xFF, 0x00), Color.FromRgb(0x00, 0x80, 0x80), x, 0.50, 0.65);
            else if (color < 240)
                return ColorLinearInterpolation(Color.FromRgb(0x00, 0x80, 0x80), Color.FromRgb(0x00, 0x00, 0xFF), x, 0.65, 0.80);
            else if (color < 300)
                return ColorLinearInterpolation(Color.FromRgb(0x00, 0x00, 0xFF), Color.FromRgb(0x80, 0x00, 0x80), x, 0.80, 1.00);
            else
                return Color.FromRgb(0xFF, 0x00, 0x00);
        }

        /// <summary>
        /// max above 300 turns on the gray entries. For example, a max of 306 yields grays and a
        /// max of 300 does not.
        /// </summary>
        internal static Color LineToColor(uint color, uint max)
        {
            return LineToColor(color, max > 300);
        }

        /// <summary>
        /// LaserColor 0 gives scale 0 in the first band, so it returns that band's start color
        /// exactly.
        /// </summary>
        internal static Color GetLaserColor()
        {
            return LineToColor(LaserColor, false);
        }

        /// <summary>
        /// Reads value "F{index}" from the QrFiles subkey under the shared key. Index 0 always
        /// gives null. Any entry that is missing, of the wrong type, empty, unparsable or expired
        /// is deleted, so a bad entry is reported only once.
        /// </summary>
        internal static CloudFile GetQrFile(uint index)
        {
            if (index > 0)
            {
                // CreateSubKey makes QrFiles if it is absent. Before Init, config is null and the
                // method returns null.
                using var keys = config?.CreateSubKey("QrFiles");
                if (keys == null)
                    return null;
                string name = string.Format("F{0}", index);
                // The null check short-circuits, so GetValueKind only sees existing names. Passing
                // false to DeleteValue makes removing an absent value a no-op instead of an
                // exception.
                if (keys.GetValue(name) == null || keys.GetValueKind(name) != Microsoft.Win32.RegistryValueKind.String)
                {
                    keys.DeleteValue(name, false);
                    return null;
                }
                var json = (string)keys.GetValue(name);
                if (json.Length <= 0)
                {
                    keys.DeleteValue(name, false);
                    return null;
                }
                try
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(json);
                    CloudFile file = (CloudFile)new DataContractJsonSerializer(typeof(CloudFile)).ReadObject(new MemoryStream(buffer));
                    // An expired entry is removed from the registry as well as skipped.
                    if (file.IsExpired())
                    {
                        keys.DeleteValue(name, false);
                        return null;
                    }
                    return file;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("二维码信息读取异常: {0}", e.ToString()));
                    keys.DeleteValue(name, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null, not an empty list, when config is unset or QrFiles has no values. It can
        /// also return an empty list when every entry gets discarded. Invalid or expired entries
        /// are deleted as they are met, the same way GetQrFile deletes them.
        /// </summary>
        internal static List<CloudFile> GetQrFiles()
        {
            using var keys = config?.CreateSubKey("QrFiles");
            if (keys == null)
                return null;
            var values = keys?.GetValueNames();
            if (values == null || values.Length == 0)
                return null;

            List<CloudFile> files = new List<CloudFile>();

            // The names come from an array read before the loop, so deleting values inside it does
            // not disturb the iteration.
            foreach (var value in values)
            {
                if (keys.GetValueKind(value) != Microsoft.Win32.RegistryValueKind.String)
                {
                    keys.DeleteValue(value, false);
                    continue;
                }
                var json = (string)keys.GetValue(value);
                if (json.Length <= 0)
                {
                    keys.DeleteValue(value, false);
                    continue;
                }
                try
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(json);
                    CloudFile file = (CloudFile)new DataContractJsonSerializer(typeof(CloudFile)).ReadObject(new MemoryStream(buffer));
                    if (file.IsExpired())
                    {
                        keys.DeleteValue(value, false);
                        continue;
                    }
                    files.Add(file);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("二维码信息读取异常: {0}", e.ToString()));
                    keys.DeleteValue(value, false);
                }
            }
            return files;
        }

        /// <summary>
        /// Overwrites any entry with the same index. Index 0 is ignored, and before Init nothing is
        /// stored.
        /// </summary>
        internal static void SetQrFile(uint index, CloudFile file)
        {
            if (index > 0)
            {
                using var keys = config?.CreateSubKey("QrFiles");
                if (keys == null)
                    return;
                string value = file.GetContent();
                string name = string.Format("F{0}", index);
                keys.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        internal static void RemoveQrFile(uint index)
        {
            if (index > 0)
            {
                // Opens the subkey writable without creating it, so removing from a missing
                // QrFiles does nothing.
                using var keys = config?.OpenSubKey("QrFiles", true);
                if (keys != null)
                {
                    string name = string.Format("F{0}", index);
                    keys.DeleteValue(name, false);
                }
            }
        }

        internal static bool GetQrShowEnable()
        {
            return Settings.QrShowEnable;
        }

        internal static void SetQrShowEnable(bool QrShowEnable)
        {
            Settings.QrShowEnable = QrShowEnable;
            Persistence();
        }

        /// <summary>
        /// CallRoll is never null after Init, because loading fills it in for files that lack it.
        /// </summary>
        internal static int CallRollRows
        {
            get { return Settings.CallRoll.Rows; }
            set
            {
                Settings.CallRoll.Rows = value;
                Persistence();
            }
        }
        internal static int CallRollColumns
        {
            get { return Settings.CallRoll.Columns; }
            set
            {
                Settings.CallRoll.Columns = value;
                Persistence();
            }
        }

        /// <summary>
        /// Counts each ASCII character as 1 and anything else as 2. For example, "ab中" gives 4. str
        /// must not be null, because Length is read first.
        /// </summary>
        internal static int GetLength(string str)
        {
            if (str.Length == 0)
            {
                return 0;
            }
            ASCIIEncoding ascii = new ASCIIEncoding();
            int tempLen = 0;
            byte[] s = ascii.GetBytes(str);
            foreach (byte b in s)
            {
                // ASCIIEncoding turns each character it cannot encode into '?' (63), so that is
                // how wider characters show up. A literal '?' in the input also counts as 2.
                if (b == 63)
                {
                    tempLen += 2;
                }
                else
                {
                    tempLen += 1;
                }
            }
            return tempLen;
        }

        // 获取字符串长度宽度
        internal static double MeasureTextWidth(string text, double fontSize, string fontFamily)
        {
            // FormattedText takes pixels per dip, and DpiScaleX is that ratio. The call requires a
            // main window to exist.
            double pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(Application.Current.MainWindow).DpiScaleX;
            // Invariant culture and left-to-right flow fix shaping, so the width depends only on
            // text, font family and size. The width includes trailing spaces, so "a " measures
            // wider than "a".
            System.Windows.Media.FormattedText formatted = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(fontFamily.ToString()), fontSize, System.Windows.Media.Brushes.Black, pixelsPerDip);
            return formatted.WidthIncludingTrailingWhitespace;
        }

    /// <summary>
    /// SerialPorts may be null after loading a file that lacks it, so the dictionary is created on
    /// first use. Setting a port replaces its earlier flag.
    /// </summary>
    internal static void SetSerialPort(string port, bool enable)
        {
            if (Settings.SerialPorts == null)
            {
                Settings.SerialPorts = new Dictionary<string, bool>();
            }

            Settings.SerialPorts[port] = enable;
            Persistence();
        }

        /// <summary>
        /// An unknown port is recorded as enabled and persisted, so the first read of a new port
        /// rewrites the settings file.
        /// </summary>
        internal static bool GetSerialPort(string port)
        {
            bool enable = true;
            if (Settings.SerialPorts == null)
            {
                Settings.SerialPorts = new Dictionary<string, bool>();
            }
            if (Settings.SerialPorts.TryGetValue(port, out enable))
            {
                return enable;
            }
            enable = true;
            Settings.SerialPorts[port] = enable;
            Persistence();
            return enable;
        }

        /// <summary>
        /// Returns the live dictionary. Changes made through it are saved only by the next call
        /// that persists.
        /// </summary>
        internal static Dictionary<string, bool> GetSerialPorts()
        {
            if (Settings.SerialPorts == null)
            {
                Settings.SerialPorts = new Dictionary<string, bool>();
            }
            return Settings.SerialPorts;
        }
    }

    /// <summary>
    /// Pen of the screen annotation, as LocalConfig.AnnotationMode stores it.
    /// </summary>
    internal enum AnnotationMode : uint
    {
        ANNOTATION_WATERCOLOUR_PEN = 0,
        /// <summary>
        /// The pen-width and pen-color helpers treat any non-zero mode as the highlighter, not just
        /// 1.
        /// </summary>
        ANNOTATION_HIGHLIGHTER = 1,
    }

    /// <summary>
    /// Pen of the whiteboard, as LocalConfig.WhiteboardMode stores it.
    /// </summary>
    internal enum WhiteboardPenMode : uint
    {
        WHITEBOARD_WATERCOLOUR_PEN = 0,
        /// <summary>
        /// As with AnnotationMode, the whiteboard helpers treat any non-zero mode as the
        /// highlighter.
        /// </summary>
        WHITEBOARD_HIGHLIGHTER = 1,
    }

    /// <summary>
    /// Background of the whiteboard, as LocalConfig.WhiteboardBackground stores it.
    /// </summary>
    internal enum WhiteboardMode : uint
    {
        WHITEBOARD_GREEN = 0,
        WHITEBOARD_WHITE = 1,
        /// <summary>
        /// WhiteboardBackgroundColor gives any value above 2 the same color as WHITEBOARD_WHITE.
        /// </summary>
        WHITEBOARD_BLACK = 2,
    }
}
