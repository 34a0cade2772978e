/*
 * Models one hot key assignment as a type plus either a one-byte key with a modifier mask or a
 * 16-bit multimedia code, and converts it between the three-byte device form and text shown to the
 * user. A code can be built from raw device bytes with a HotKeyEvent, from a WPF Key for a
 * user-customized slot, or directly from a name and code. The byte constructor asks HotKeyRegister
 * for a matching entry and copies that entry's name and alias. Value packs the code back into
 * device bytes. Prompt, ResName, Description and CodeDescription render it as text.
 */
using RenlaVia.Utils;
using System;
using System.Text;
using System.Windows.Input;

namespace RenlaVia.Model.HotKey
{
    /// <summary>
    /// Function ids, mouse bits and key scan codes all land in the same Keyboard byte and are told
    /// apart only by Type, so values such as 0x01 recur across the groups. Within the function
    /// group every value is distinct, as the switch in CodeDescription needs.
    /// </summary>
    class HotKeyCode
    {
        // 0x00 ~ 0x0f 常用功能键
        internal const byte Laser = 0x01;      // 物理激光笔
        internal const byte SceneOpen = 0x02;  // 打开场景
        internal const byte SceneClose = 0x03; // 关闭场景
        internal const byte SceneSwitch = 0x04;// 场景切换
        internal const byte SceneZoomIn = 0x05;// 光圈放大
        internal const byte SceneZoomOut = 0x06;// 光圈缩小

        // 0x10 ~ 0x1f 静音相关
        internal const byte SilenceToggle = 0x10;   // 静音开启/关闭
        internal const byte SilenceOpen = 0x11;     // 静音开启
        internal const byte SilenceClose = 0x12;    // 静音关闭

        // 0x20 ~ 0x2f 二合一相关
        internal const byte Microphone = 0x20;      // 麦克风开关
        internal const byte AirMouse = 0x21;        // 空中鼠标开关
        internal const byte MotionVolume = 0x22;    // 控制音量

        // 0x30 ~ 0x3f PPT相关
        internal const byte PresenterToggle = 0x30; // PPT模式
        internal const byte PresenterShow = 0x31;   // PPT全屏
        internal const byte PresenterQuit = 0x32;   // 退出PPT放映
        internal const byte PresenterMarkup = 0x33; // PPT标记
        internal const byte PresenterRubber = 0x34; // 橡皮擦 Rubber
        internal const byte PresenterClear = 0x35;  // 清屏擦 Clear
        internal const byte PresenterInk = 0x36;    // 墨迹擦 Ink

        // 0x40 ~ 0x4f 无痕标注相关
        internal const byte AnnotationToggle = 0x40; // 无痕标记
        internal const byte AnnotationOpen = 0x41;   // 开启无痕标注
        internal const byte AnnotationClose = 0x42;  // 退出无痕标注

        // 0x48 ~ 0x4f 电子白板相关
        internal const byte WhiteboardToggle = 0x48; // 切换电子白板
        internal const byte WhiteboardOpen = 0x49;   // 开启电子白板
        internal const byte WhiteboardClose = 0x4a;  // 退出电子白板

        // 0x80 ~ 0x8f 快门相关
        internal const byte ShutterVolume = 0x80;   // 音量快门
        internal const byte ShutterClick = 0x81;    // 屏幕快门
        internal const byte ShutterSmart = 0x82;    // 智能快门

        // 0x83 ~ 0x8f 点赞
        internal const byte Upvote = 0x83;          // 点赞
        internal const byte WheelVolume = 0x84;     // 滚轮音控
        internal const byte WheelBrightness = 0x85; // 滚轮亮控

        // 0x86 ~ 0x8f Arrive-i新增
        internal const byte PausePlay = 0x86;     // 暂停/播放
        internal const byte GoBack = 0x87;        // 返回上一级菜单
        internal const byte GoHome = 0x88;        // 返回到主级菜单
        internal const byte WheelZoom = 0x89;     // 滚轮变焦
        internal const byte GoLock = 0x8a;        // 进入后台
        internal const byte UpvoteSwitch = 0x8b;  // 点赞/摄像切换（同一个键，长按一秒执行相同的功能脚本，短按执行截图动作）
        internal const byte CameraSwitch = 0x8c;  // 摄像切换

        // 0x90 ~ 0x9f 滚轮控制相关
        internal const byte WheelToggle = 0x90;     // 滚轮控制开关
        internal const byte WheelOpen = 0x91;       // 滚轮控制切换
        internal const byte WheelClose = 0x92;      // 滚轮控制切换

        // 0x93 ~ 0x96 空中鼠标开关（2020.11 新增）
        internal const byte AirMouseToggle = 0x93;  // 空鼠开关
        internal const byte AirMouseOpen = 0x94;    // 空鼠开启
        internal const byte AirMouseClose = 0x95;   // 空鼠关闭

        // 0x96 ~ 0x9f 音乐模式开关（2020.11 新增）
        internal const byte AudioToggle = 0x96;     // 音乐模式开关
        internal const byte AudioOpen = 0x97;       // 音乐模式开启
        internal const byte AudioClose = 0x98;      // 音乐模式关闭

        // mouse keys
        internal const byte MouseLeft = 0x01;
        /// <summary>
        /// The mouse values are single bits: 0x01, 0x02, 0x04, 0x08 and 0x10. CodeDescription names
        /// each bit only on its own, so a combined value such as 0x03 falls to its error text.
        /// </summary>
        internal const byte MouseRight = 0x02;
        internal const byte MouseScrollUp = 0x04;
        internal const byte MouseScrollDown = 0x08;
        internal const byte MouseDrag = 0x10;

        // none
        internal const byte None = 0x00;

        // multimedia codes
        internal const ushort MediaPower = 0x30; // Power Off
        /// <summary>
        /// The multimedia values are ushort because several exceed one byte, for example AlMail at
        /// 0x18a. Value sends them low byte first, so 0x18a goes out as 0x8a and then 0x01.
        /// </summary>
        internal const ushort MediaSleep = 0x32; // Sleep
        internal const ushort MediaNextTrack = 0xb5; // Next Track
        internal const ushort MediaPreviousTrack = 0xb6; // Previous Track
        internal const ushort MediaStop = 0xb7; // Stop
        internal const ushort MediaPlayPause = 0xcd; // Play/Pause
        internal const ushort MediaVolumeMute = 0xe2; // Mute
        internal const ushort MediaVolumeUp = 0xe9; // Volume Up
        internal const ushort MediaVolumeDown = 0xea; // Volume Down
        internal const ushort AlMail = 0x18a; // AL Launch Email
        internal const ushort AlCalculator = 0x192; // AL Local Machine Calculator
        internal const ushort AlLocalBrower = 0x194; // AL Local Machine Browser
        internal const ushort AlFileBrower = 0x1b4; // AL File Browser
        internal const ushort AlLogoff = 0x19c; // AL Logoff
        internal const ushort AlInternetBrowser = 0x196; // AL Internet Browser
        internal const ushort AlPlayback = 0x193; // AL Consumer Control Configuration
        internal const ushort AcMaximize = 0x205; // AC Maximize
        internal const ushort AcMinimize = 0x206; // AC Minimize
        internal const ushort AcZoomIn = 0x22d; // AC Zoom In
        internal const ushort AcZoomOut = 0x22e; // AC Zoom Out
        internal const ushort AcZoom = 0x22f; // AC Zoom
        internal const ushort AcBack = 0x224; // AC Back
        internal const ushort AcForward = 0x225; // AC Forward

        // scan codes, not keyboard codes
        // https://www.usb.org/sites/default/files/documents/hut1_12v2.pdf
        internal const byte Escape = 0x29; // Escape
        internal const byte F1 = 0x3a; // F1
        internal const byte F2 = 0x3b; // F2
        internal const byte F3 = 0x3c; // F3
        internal const byte F4 = 0x3d; // F4
        internal const byte F5 = 0x3e; // F5
        internal const byte F6 = 0x3f; // F6
        internal const byte F7 = 0x40; // F7
        internal const byte F8 = 0x41; // F8
        internal const byte F9 = 0x42; // F9
        internal const byte F10 = 0x43; // F10
        internal const byte F11 = 0x44; // F11
        internal const byte F12 = 0x45; // F12
        internal const byte F13 = 0x68; // F13
        internal const byte F14 = 0x69; // F14
        internal const byte F15 = 0x6a; // F15
        internal const byte F16 = 0x6b; // F16
        internal const byte F17 = 0x6c; // F17
        internal const byte F18 = 0x6d; // F18
        internal const byte F19 = 0x6e; // F19
        internal const byte F20 = 0x6f; // F20
        internal const byte F21 = 0x70; // F21
        internal const byte F22 = 0x71; // F22
        internal const byte F23 = 0x72; // F23
        internal const byte F24 = 0x73; // F24
        internal const byte PRTSCR = 0x46; // PRT SCR
        internal const byte Del = 0x4c; // Del
        internal const byte FH_DENH = 0x35; // ` ~
        internal const byte D1 = 0x1e; // 1 !
        internal const byte D2 = 0x1f; // 2 @
        internal const byte D3 = 0x20; // 3 #
        internal const byte D4 = 0x21; // 4 $
        internal const byte D5 = 0x22; // 5 %
        internal const byte D6 = 0x23; // 6 ^
        internal const byte D7 = 0x24; // 7 &
        internal const byte D8 = 0x25; // 8 *
        internal const byte D9 = 0x26; // 9 (
        internal const byte D0 = 0x27; // 0 )
        internal const byte Backspace = 0x2a; // Backspace
        internal const byte Hyphen = 0x2d; // - _
        internal const byte EqualSign = 0x2e; // = +
        internal const byte OpenBracket = 0x2f; // [ {
        internal const byte CloseBracket = 0x30; // ] }
        internal const byte Backslash = 0x31; // \ |
        internal const byte NonUSPound = 0x32; // Non-US # ~
        internal const byte Semicolon = 0x33; // ; :
        internal const byte Quote = 0x34; // ' "
        internal const byte GraveAccentAndTilde = 0x35; // ` ~
        internal const byte Comma = 0x36; // , <
        internal const byte Period = 0x37; // . >
        internal const byte Slash = 0x38; // / ?
        internal const byte CapsLock = 0x39; // Caps Lock
        internal const byte PrintScreen = 0x46; // Print Screen
        internal const byte ScrollLock = 0x47; // Scroll Lock
        internal const byte Pause = 0x48; // Pause
        internal const byte Insert = 0x49; // Insert
        internal const byte Home = 0x4a; // Home
        internal const byte NumLock = 0x53; // Num Lock
        internal const byte PadSlash = 0x54; // Keypad /
        internal const byte PadAsterisk = 0x55; // Keypad *
        internal const byte PadHyphen = 0x56; // Keypad -
        internal const byte PadPlus = 0x57; // Keypad +
        internal const byte PadEnter = 0x58; // Keypad Enter
        internal const byte NumPad1 = 0x59; // Keypad 1 End
        internal const byte NumPad2 = 0x5a; // Keypad 2 Down Arrow
        internal const byte NumPad3 = 0x5b; // Keypad 3 PageDn
        internal const byte NumPad4 = 0x5c; // Keypad 4 Left Arrow
        internal const byte NumPad5 = 0x5d; // Keypad 5
        internal const byte NumPad6 = 0x5e; // Keypad 6 Right Arrow
        internal const byte NumPad7 = 0x5f; // Keypad 7 Home
        internal const byte NumPad8 = 0x60; // Keypad 8 Up Arrow
        internal const byte NumPad9 = 0x61; // Keypad 9 PageUp
        internal const byte NumPad0 = 0x62; // Keypad 0 Insert
        internal const byte PadPeriod = 0x63; // Keypad . Delete
        internal const byte Tab = 0x2b; // Tab
        internal const byte Q = 0x14; // Q
        internal const byte W = 0x1a; // W
        internal const byte E = 0x08; // E
        internal const byte R = 0x15; // R
        internal const byte T = 0x17; // T
        internal const byte Y = 0x1c; // Y
        internal const byte U = 0x18; // U
        internal const byte I = 0x0c; // I
        internal const byte O = 0x12; // O
        internal const byte P = 0x13; // P
        internal const byte FH_FZKH = 0x2f; // [ {
        internal const byte FH_FYKH = 0x30; // ] }
        internal const byte FH_FANXIEGH = 0x31; // \ |
        internal const byte End = 0x4d; // End
        internal const byte A = 0x04; // A
        internal const byte S = 0x16; // S
        internal const byte D = 0x07; // D
        internal const byte F = 0x09; // F
        internal const byte G = 0x0a; // G
        internal const byte H = 0x0b; // H
        internal const byte J = 0x0d; // J
        internal const byte K = 0x0e; // K
        internal const byte L = 0x0f; // L
        internal const byte FH_FENH = 0x33; // ; :
        internal const byte FH_DYH = 0x34; // ' "
        internal const byte Enter = 0x28; // Enter
        internal const byte PgUp = 0x4b; // PageUp
        internal const byte Z = 0x1d; // Z
        internal const byte X = 0x1b; // X
        internal const byte C = 0x06; // C
        internal const byte V = 0x19; // V
        internal const byte B = 0x05; // B
        internal const byte N = 0x11; // N
        internal const byte M = 0x10; // M
        internal const byte FH_DOUH = 0x36; // , <
        internal const byte FH_JUH = 0x37; // . >
        internal const byte FH_XIEGH = 0x38; // / ?
        internal const byte Up = 0x52; // Up Arrow
        internal const byte PgDn = 0x4e; // PageDown
        internal const byte Space = 0x2c; // Space
        internal const byte Menu = 0x65; // Application
        internal const byte Left = 0x50; // Left Arrow
        internal const byte Down = 0x51; // Down Arrow
        internal const byte Right = 0x4f; // Right Arrow

        // multimedia or keyboard functional key
        private HotKeyModifiers Modifiers = new HotKeyModifiers();
        /// <summary>
        /// Holds a consumer code only for multimedia codes. Value writes it only while Keyboard is
        /// zero.
        /// </summary>
        private ushort Multimedia = 0;
        /// <summary>
        /// Read according to Type: a function id, a mouse bit, or a key scan code.
        /// </summary>
        private byte Keyboard = 0;
        /// <summary>
        /// Carries both the kind of code and the customized flag, which Equals, Prompt and
        /// IsCustomized read.
        /// </summary>
        private HotKeyType Type = new HotKeyType(HotKeyType.None);

        /// <summary>
        /// When non-empty, Alias overrides CodeName in Name. Prompt uses it only for codes that are
        /// not customized.
        /// </summary>
        private string Alias = "";
        private string CodeName = "";
        /// <summary>
        /// Cache filled on the first ResName call and returned unchanged by later calls.
        /// </summary>
        private string ResourceName = "";

        /// <summary>
        /// For example, Alias "Customized" and CodeName "A" give "Customized"; an empty Alias gives
        /// "A".
        /// </summary>
        internal string Name
        {
            get { return Alias != null && Alias.Length > 0 ? Alias : CodeName; }
        }

        /// <summary>
        /// The flag comes from the constructors: true for the Key constructor and for the bool
        /// constructor when passed true. The name-based constructors set it to false.
        /// </summary>
        internal bool IsCustomized
        {
            get { return Type.IsCustomized(); }
        }

        /// <summary>
        /// Builds an empty code. When customized is true, Alias is set so that Name and Prompt
        /// show it as a user-defined slot, not as "None".
        /// </summary>
        internal HotKeyCode(bool customized)
        {
            CodeName = "None";
            if (customized)
            {
                Alias = "Customized";
            }
            // The customized flag lives in the type, because Equals and Prompt test the type
            // rather than Alias.
            Type = new HotKeyType(HotKeyOS.Windows, HotKeyType.None, customized);
            Multimedia = 0;
            Keyboard = 0;
        }

        /// <summary>
        /// Decodes a device pair. code0 is the key, or the low byte of a multimedia code. code1 is
        /// the modifier mask, or the high byte of a multimedia code.
        /// </summary>
        internal HotKeyCode(HotKeyEvent ev, HotKeyType type, byte code0, byte code1)
        {
            Type = type;
            if (type.IsNone())
            {
                Multimedia = 0;
                Keyboard = 0;
            }
            else if (type.IsMultimedia())
            {
                // Rebuilds the value that Value splits up, for example code0 0x8a and code1 0x01
                // give 0x18a.
                Multimedia = (ushort)(code0 + (code1 << 8));
                Keyboard = 0;
            }
            else if (type.IsCompound())
            {
                Multimedia = 0;
                Keyboard = code0;
                Modifiers = new HotKeyModifiers(code1);
            }
            else
            {
                Multimedia = 0;
                Keyboard = code0;
                // For any type other than mouse, a non-zero second byte means modifiers. The code
                // is then turned into a non-customized Compound, so a keyboard key sent with a
                // mask is stored as a key combination.
                if (code1 != 0 && !type.IsMouse())
                {
                    Modifiers = new HotKeyModifiers(code1);
                    Type = new HotKeyType(HotKeyType.Compound, false);
                }
            }

            // Only the matched entry's names are copied. This code's bytes, modifiers and Type
            // stay as decoded.
            HotKeyCode ret;
            // Locked events are looked up among locked hot keys and all others among configurable
            // ones. With no match, Alias stays empty and CodeName becomes "None".
            if (ev.IsLocked())
            {
                ret = HotKeyRegister.FindLockedHotKey(this);
                if (ret != null)
                {
                    CodeName = ret.CodeName;
                    Alias = ret.Alias;
                }
                else
                {
                    CodeName = "None";
                }
            }
            else
            {
                // Customized codes may match here through the customized shortcut that Equals
                // takes when fullMatch is false.
                ret = HotKeyRegister.FindConfigurableHotKey(this);
                if (ret != null)
                {
                    // For a customized match, the key name is derived from this code's own bytes,
                    // because all customized entries compare equal when fullMatch is false.
                    if (Type.IsCustomized())
                    {
                        Alias = "Customized";
                        CodeName = HotKeyRegister.KeyName(this);
                    }
                    else
                    {
                        CodeName = ret.CodeName;
                        Alias = ret.Alias;
                    }
                }
                else
                {
                    CodeName = "None";
                }
            }
        }

        /// <summary>
        /// Builds a Windows multimedia code with no key and no modifiers, so Value sends the code's
        /// two bytes.
        /// </summary>
        internal HotKeyCode(string name, ushort code)
        {
            CodeName = name;
            Type = new HotKeyType(HotKeyOS.Windows, HotKeyType.Multimedia, false);
            Multimedia = code;
            Keyboard = 0;
            Modifiers = new HotKeyModifiers();
        }

        /// <summary>
        /// The type byte decides how code is later read: as a function id, a mouse bit or a scan
        /// code.
        /// </summary>
        internal HotKeyCode(string name, byte type, byte code)
        {
            CodeName = name;
            Type = new HotKeyType(HotKeyOS.Windows, type, false);
            Multimedia = 0;
            Keyboard = code;
            Modifiers = new HotKeyModifiers();
        }

        /// <summary>
        /// Sets an alias, so Name, and Prompt for this non-customized code, show the alias instead
        /// of name.
        /// </summary>
        internal HotKeyCode(string name, string alias, byte type, byte code, byte modifier)
        {
            CodeName = name;
            Alias = alias;
            Type = new HotKeyType(HotKeyOS.Windows, type, false);
            Multimedia = 0;
            Keyboard = code;
            Modifiers = new HotKeyModifiers(modifier);
        }

        internal HotKeyCode(Key key, byte modifiers)
        {
            // Only the registry entry's name and its key bytes are kept. Its Type and Modifiers
            // are replaced below.
            HotKeyCode code = HotKeyRegister.KeyToHotKeyCode(key);
            CodeName = code.CodeName;
            Alias = "Customized";
            Multimedia = code.Multimedia;
            Keyboard = code.Keyboard;
            // A bare key stays a customized keyboard code, and any modifier bit makes it a
            // customized compound. Both cases still store the mask.
            if (modifiers == 0)
            {
                Type = new HotKeyType(HotKeyType.Keyboard, true);
            }
            else
            {
                Type = new HotKeyType(HotKeyType.Compound, true);
            }
            Modifiers = new HotKeyModifiers(modifiers);
        }

        /// <summary>
        /// Returns the raw Keyboard byte. It is a scan code only for keyboard and compound types;
        /// for function or mouse types it is the id or bit.
        /// </summary>
        internal byte ScanCode()
        {
            return Keyboard;
        }

        /// <summary>
        /// Packs the code into three bytes for the device: the type, then either the key and its
        /// modifier mask, or the multimedia code low byte first. A code with neither a key nor a
        /// multimedia code still carries its modifier mask.
        /// </summary>
        internal byte[] Value()
        {
            byte[] codes = new byte[3];
            codes[0] = Type.Value();
            // Keyboard takes precedence: the multimedia bytes are written only when Keyboard is
            // zero and Multimedia is non-zero. For example, key 0x04 with mask m gives [type,
            // 0x04, m].
            if (Keyboard != 0 || Multimedia == 0)
            {
                codes[1] = Keyboard;
                codes[2] = Modifiers.Value();
            }
            else
            {
                codes[1] = (byte)(Multimedia & 0xff);
                codes[2] = (byte)((Multimedia >> 8) & 0xff);
            }
            return codes;
        }

        /// <summary>
        /// A customized code never equals a built-in one. Two customized codes are equal without
        /// comparing bytes unless fullMatch is set, so that registry lookups can match any
        /// customized slot.
        /// </summary>
        internal bool Equals(HotKeyCode code, bool fullMatch)
        {
            if ((code.Type.IsCustomized() && !Type.IsCustomized())
                || (!code.Type.IsCustomized() && Type.IsCustomized())) {
                return false;
            } else if (code.Type.IsCustomized() && Type.IsCustomized() && !fullMatch) {
                return true;
            }

            // Past the customized check, the function and mouse flags must agree. Keyboard,
            // compound and multimedia types are not separated here, so those compare on their
            // bytes alone.
            if ((code.Type.IsFunction() && !Type.IsFunction())
                || (!code.Type.IsFunction() && Type.IsFunction())) {
                return false;
            } else if ((code.Type.IsMouse() && !Type.IsMouse())
                || (!code.Type.IsMouse() && Type.IsMouse())) {
                return false;
            } else if (this.Multimedia == code.Multimedia
                && this.Keyboard == code.Keyboard
                && this.Modifiers.Value() == code.Modifiers.Value()) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Applies the same category and byte checks as Equals but ignores modifiers and the
        /// customized flag. A key therefore matches the same key with any mask.
        /// </summary>
        internal bool NameEquals(HotKeyCode code)
        {
            if ((code.Type.IsFunction() && !Type.IsFunction())
                || (!code.Type.IsFunction() && Type.IsFunction())) {
                return false;
            } else if ((code.Type.IsMouse() && !Type.IsMouse())
                || (!code.Type.IsMouse() && Type.IsMouse())) {
                return false;
            } else if (this.Multimedia == code.Multimedia
                && this.Keyboard == code.Keyboard) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// For a code with modifier description M and CodeName "A", the result is "M + A". With
        /// CodeName "None", only M is returned. With no modifiers, CodeName alone is returned.
        /// </summary>
        internal string Prompt()
        {
            // Customized codes skip Alias, which is "Customized", so the actual key is shown
            // instead.
            if (Alias != null && Alias.Length > 0 && !IsCustomized) {
                return Alias;
            } else if (CodeName.Length == 0) {
                return "None";
            }
            string modifiers = Modifiers.Description();
            if (modifiers.Length > 0) {
                if (CodeName == "None") {
                    return modifiers;
                }
                return modifiers + " + " + CodeName;
            }
            return CodeName;
        }

        /// <summary>
        /// The result is cached in ResourceName, so a later call returns the first result even if
        /// Prompt would now differ.
        /// </summary>
        internal string ResName()
        {
            if (ResourceName != null && ResourceName != "") return ResourceName;

            // The resource key is "Hotkey" followed by Name, for example "HotkeyX" for Name "X".
            // An empty, null or "String Resource Not Defined" result falls back to Name itself.
            ResourceName = StaticMethods.GetResource("Hotkey" + Name);
            if (ResourceName == null || ResourceName.Length == 0 || ResourceName == "String Resource Not Defined")
            {
                ResourceName = Name;
            }
            // Customized codes get their Prompt appended in parentheses, unless it is "None", so
            // the label shows which key was chosen.
            if (IsCustomized) {
                string prom = Prompt();
                if (prom != null && prom != "None") {
                    ResourceName += string.Format("({0})", prom);
                }
            }
            return ResourceName;
        }

        /// <summary>
        /// CodeDescription returns null for keyboard scan codes that KeyToString does not list.
        /// string.Format renders a null argument as empty text.
        /// </summary>
        internal string Description()
        {
            return string.Format("类型：{0}, 键值: {1}",
                Type.Description(), CodeDescription());
        }

        /// <summary>
        /// Checks the function type first, then mouse, keyboard and compound. Any other type,
        /// including multimedia, returns "无" without reading Multimedia.
        /// </summary>
        internal string CodeDescription()
        {
            if (Type.IsFunction())
            {
                switch (Keyboard)
                {
                    case Laser:
                        return "物理激光";
                    case AirMouse:
                        return "空中鼠标";
                    case SceneOpen:
                        return "打开场景";
                    case SceneClose:
                        return "关闭场景";
                    case SceneSwitch:
                        return "场景切换";
                    case SceneZoomIn:
                        return "光圈放大";
                    case SceneZoomOut:
                        return "光圈缩小";
                    case SilenceToggle:
                        return "黑屏";
                    case SilenceOpen:
                        return "打开黑屏";
                    case SilenceClose:
                        return "退出黑屏";
                    case PresenterToggle:
                        return "PPT全屏";
                    case PresenterShow:
                        return "PPT播放";
                    case PresenterQuit:
                        return "PPT退出";
                    case PresenterMarkup:
                        return "PPT标注";
                    case PresenterRubber:
                        return "橡皮擦";
                    case PresenterClear:
                        return "清屏擦";
                    case PresenterInk:
                        return "墨迹擦";
                    case Microphone:
                        return "麦克风";
                    case MotionVolume:
                        return "手腕音控";
                    case AnnotationToggle:
                        return "切换无痕标注";
                    case AnnotationOpen:
                        return "无痕标注";
                    case AnnotationClose:
                        return "退出无痕标注";
                    case WhiteboardToggle:
                        return "切换电子白板";
                    case WhiteboardOpen:
                        return "电子白板";
                    case WhiteboardClose:
                        return "退出电子白板";
                    case WheelToggle:
                        return "水平滚轮切换";
                    case WheelOpen:
                        return "水平滚轮开启";
                    case WheelClose:
                        return "水平滚轮关闭";
                    case AirMouseToggle:
                        return "空鼠切换";
                    case AirMouseOpen:
                        return "空鼠开启";
                    case AirMouseClose:
                        return "空鼠关闭";
                    case ShutterVolume:
                        return "音量快门";
                    case ShutterClick:
                        return "屏幕快门";
                    case ShutterSmart:
                        return "智能快门";
                    case Upvote:
                        return "点赞";
                    case WheelVolume:
                        return "滚轮音控";
                    case WheelBrightness:
                        return "滚轮亮控";
                    case WheelZoom:
                        return "滚轮变焦";
                    case PausePlay:
                        return "暂停/播放";
                    case AudioToggle:
                        return "音乐模式切换";
                    case AudioOpen:
                        return "音乐模式开启";
                    case AudioClose:
                        return "音乐模式关闭";
                    case GoBack:
                        return "返回上一级";
                    case GoHome:
                        return "返回桌面";
                    case GoLock:
                        return "锁/解锁屏幕";
                    case UpvoteSwitch:
                        return "点赞/切换摄像头";
                    case CameraSwitch:
                        return "切换摄像头";

                    // Zero is the empty function id and is described as "无" rather than as an
                    // error.
                    case None:
                        return "无";
                    default:
                        // Unknown ids are shown in lower-case hex, for example 0x7f gives "错误定义:
                        // 0x7f".
                        return string.Format("错误定义: 0x{0:x}", Keyboard);
                }
            }
            if (Type.IsMouse())
            {
                switch (Keyboard)
                {
                    case MouseLeft:
                        return "鼠标左键";
                    case MouseRight:
                        return "鼠标右键";
                    case MouseScrollUp:
                        return "滚轮上滚";
                    case MouseScrollDown:
                        return "滚轮下滚";
                    case MouseDrag:
                        return "鼠标拖拽";
                    default:
                        return string.Format("错误定义: 0x{0:x}", Keyboard);
                }
            }
            else if (Type.IsKeyboard())
            {
                return KeyToString(Keyboard);
            }
            else if (Type.IsCompound())
            {
                return CompoundToString();
            }
            return "无";
        }

        /// <summary>
        /// Maps scan codes back to text. Values not listed return null, for example F13 at 0x68 or
        /// CapsLock at 0x39. The PrintScreen case also covers PRTSCR, since both are 0x46.
        /// </summary>
        internal string KeyToString(byte KeyCode)
        {
            switch (KeyCode)
            {
                case Enter: return "Enter";
                case A: return "A";
                case B: return "B";
                case C: return "C";
                case D: return "D";
                case E: return "E";
                case F: return "F";
                case G: return "G";
                case H: return "H";
                case I: return "I";
                case J: return "J";
                case K: return "K";
                case L: return "L";
                case M: return "M";
                case N: return "N";
                case O: return "O";
                case P: return "P";
                case Q: return "Q";
                case R: return "R";
                case S: return "S";
                case T: return "T";
                case U: return "U";
                case V: return "V";
                case W: return "W";
                case X: return "X";
                case Y: return "Y";
                case Z: return "Z";
                case D0: return "0";
                case D1: return "1";
                case D2: return "2";
                case D3: return "3";
                case D4: return "4";
                case D5: return "5";
                case D6: return "6";
                case D7: return "7";
                case D8: return "8";
                case D9: return "9";
                case EqualSign: return "=";
                case Hyphen: return "-";
                case Slash: return "/";
                case Comma: return ",";
                case Period: return ".";
                case OpenBracket: return "[";
                case Quote: return "'";
                case Semicolon: return ";";
                case GraveAccentAndTilde: return "`";
                case Backslash: return "\\";
                case CloseBracket: return "]";
                case Tab: return "Tab";
                case Space: return "Space";
                case NumPad0: return "Num0";
                case NumPad1: return "Num1";
                case NumPad2: return "Num2";
                case NumPad3: return "Num3";
                case NumPad4: return "Num4";
                case NumPad5: return "Num5";
                case NumPad6: return "Num6";
                case NumPad7: return "Num7";
                case NumPad8: return "Num8";
                case NumPad9: return "Num9";
                case PadHyphen: return "Num-";
                case PadPlus: return "Num+";
                case PadPeriod: return "Num.";
                case PadSlash: return "Num/";
                case PadAsterisk: return "Num*";
                case F1: return "F1";
                case F2: return "F2";
                case F3: return "F3";
                case F4: return "F4";
                case F5: return "F5";
                case F6: return "F6";
                case F7: return "F7";
                case F8: return "F8";
                case F9: return "F9";
                case F10: return "F10";
                case F11: return "F11";
                case F12: return "F12";
                case Up: return "Up";
                case Down: return "Down";
                case Left: return "Left";
                case Right: return "Right";
                case PgUp: return "PageUp";
                case PgDn: return "PageDown";
                case Home: return "Home";
                case End: return "End";
                case Insert: return "Insert";
                case Del: return "Delete";
                case Backspace: return "Backspace";
                case Escape: return "Escape";
                case NumLock: return "NumLock";
                case Pause: return "Pause";
                case PrintScreen: return "PrintScreen";
            }
            return null;
        }

        /// <summary>
        /// Builds the text in a fixed order, Ctrl, Alt, Win, Shift and then the key, with " + "
        /// only between parts. For example, Ctrl and Shift with scan code 0x04 give "Ctrl + Shift +
        /// A".
        /// </summary>
        internal string CompoundToString()
        {
            StringBuilder desc = new StringBuilder();
            if (Modifiers.HasControl()) desc.Append("Ctrl");
            if (Modifiers.HasAlter())
            {
                if (desc.Length > 0) desc.Append(" + ");
                desc.Append("Alt");
            }
            if (Modifiers.HasWindows())
            {
                if (desc.Length > 0) desc.Append(" + ");
                desc.Append("Win");
            }
            if (Modifiers.HasShift())
            {
                if (desc.Length > 0) desc.Append(" + ");
                desc.Append("Shift");
            }

            string keys = KeyToString(Keyboard);
            // A key that KeyToString does not list leaves only the modifier names.
            if (keys != null)
            {
                if (desc.Length > 0) desc.Append(" + ");
                desc.Append(keys);
            }

            // With no modifiers and no listed key, the result is "None" rather than empty text.
            if (desc.Length == 0)
            {
                return "None";
            }
            return desc.ToString();
        }
    }
}
