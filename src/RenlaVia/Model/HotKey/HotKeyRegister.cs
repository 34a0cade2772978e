/*
 * Holds a fixed table that maps key names to device codes and WPF Key values, and answers lookups
 * against that table. Each entry wraps a HotKeyCode made by one of four HotKeyPair constructors,
 * and the argument types pick the constructor, which makes the code a keyboard code, a wide code,
 * a modifier-plus-key compound or a code with its own type byte. GetHotKeys builds the list of
 * codes offered for one button and event, and that list varies with the OS version and the
 * features the device reports. FindConfigurableHotKey searches that list, while the other finders
 * scan the whole table. Nothing in this class changes the table after type initialization.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;

namespace RenlaVia.Model.HotKey
{
    /// <summary>
    /// Every member is static, so the class is used without creating an instance.
    /// </summary>
    class HotKeyRegister
    {
        /// <summary>
        /// Keys must be unique, because a duplicate would make the static initializer throw the
        /// first time the class is touched. C# overload rules choose each entry's constructor. A
        /// bare literal up to 0xFF fits byte, which is the better match, so it takes the byte
        /// overload. A literal above 0xFF, such as 0x18A, fits only UInt16. An explicit (UInt16)
        /// cast, as on "Power" with 0x30, forces the UInt16 overload even though "]" holds the same
        /// 0x30 as a keyboard code.
        /// </summary>
        private static Dictionary<string, HotKeyPair> RegisterMaps = new Dictionary<string, HotKeyPair>()
        {
            { "Enter", new HotKeyPair(0x28, "Enter", Key.Return)},
            { "A", new HotKeyPair(0x04, "A", Key.A)},  
            { "B", new HotKeyPair(0x05, "B", Key.B)},  
            { "C", new HotKeyPair(0x06, "C", Key.C)},  
            { "D", new HotKeyPair(0x07, "D", Key.D)},  
            { "E", new HotKeyPair(0x08, "E", Key.E)},  
            { "F", new HotKeyPair(0x09, "F", Key.F)},  
            { "G", new HotKeyPair(0x0a, "G", Key.G)},  
            { "H", new HotKeyPair(0x0b, "H", Key.H)},  
            { "I", new HotKeyPair(0x0c, "I", Key.I)},  
            { "J", new HotKeyPair(0x0d, "J", Key.J)},  
            { "K", new HotKeyPair(0x0e, "K", Key.K)},  
            { "L", new HotKeyPair(0x0f, "L", Key.L)},  
            { "M", new HotKeyPair(0x10, "M", Key.M)},  
            { "N", new HotKeyPair(0x11, "N", Key.N)},  
            { "O", new HotKeyPair(0x12, "O", Key.O)},  
            { "P", new HotKeyPair(0x13, "P", Key.P)},  
            { "Q", new HotKeyPair(0x14, "Q", Key.Q)},  
            { "R", new HotKeyPair(0x15, "R", Key.R)},  
            { "S", new HotKeyPair(0x16, "S", Key.S)},  
            { "T", new HotKeyPair(0x17, "T", Key.T)},  
            { "U", new HotKeyPair(0x18, "U", Key.U)},  
            { "V", new HotKeyPair(0x19, "V", Key.V)},  
            { "W", new HotKeyPair(0x1a, "W", Key.W)},  
            { "X", new HotKeyPair(0x1b, "X", Key.X)},  
            { "Y", new HotKeyPair(0x1c, "Y", Key.Y)},  
            { "Z", new HotKeyPair(0x1d, "Z", Key.Z)},  
            { "0", new HotKeyPair(0x27, "0", Key.D0)},  
            { "1", new HotKeyPair(0x1e, "1", Key.D1)},  
            { "2", new HotKeyPair(0x1f, "2", Key.D2)},  
            { "3", new HotKeyPair(0x20, "3", Key.D3)},  
            { "4", new HotKeyPair(0x21, "4", Key.D4)},  
            { "5", new HotKeyPair(0x22, "5", Key.D5)},  
            { "6", new HotKeyPair(0x23, "6", Key.D6)},  
            { "7", new HotKeyPair(0x24, "7", Key.D7)},  
            { "8", new HotKeyPair(0x25, "8", Key.D8)},  
            { "9", new HotKeyPair(0x26, "9", Key.D9)}, 
            { "=", new HotKeyPair(0x2e, "=", Key.OemPlus)}, 	
            { "-", new HotKeyPair(0x2d, "-", Key.OemMinus)}, 
            { "/", new HotKeyPair(0x38, "/", Key.Oem2)}, 
            { ",", new HotKeyPair(0x36, ",", Key.OemComma)}, 
            { ".", new HotKeyPair(0x37, ".", Key.OemPeriod)}, 
            { "[", new HotKeyPair(0x2f, "[", Key.Oem4)}, 
            { "'", new HotKeyPair(0x34, "'", Key.Oem7)}, 	
            { ";", new HotKeyPair(0x33, ";", Key.Oem1)}, 
            { "`", new HotKeyPair(0x35, "`", Key.Oem3)}, 
            { "\\", new HotKeyPair(0x31, "\\", Key.Oem5)}, 
            { "]", new HotKeyPair(0x30, "]", Key.Oem6)},	
            { "Tab", new HotKeyPair(0x2B, "Tab", Key.Tab)}, 
            { "Space", new HotKeyPair(0x2C, "Space", Key.Space)},	
            { "Num0", new HotKeyPair(0x62, "Num0", Key.NumPad0)},	
            { "Num1", new HotKeyPair(0x59, "Num1", Key.NumPad1)},  
            { "Num2", new HotKeyPair(0x5A, "Num2", Key.NumPad2)},  
            { "Num3", new HotKeyPair(0x5B, "Num3", Key.NumPad3)},  
            { "Num4", new HotKeyPair(0x5C, "Num4", Key.NumPad4)},  
            { "Num5", new HotKeyPair(0x5D, "Num5", Key.NumPad5)},  
            { "Num6", new HotKeyPair(0x5E, "Num6", Key.NumPad6)},  
            { "Num7", new HotKeyPair(0x5F, "Num7", Key.NumPad7)},  
            { "Num8", new HotKeyPair(0x60, "Num8", Key.NumPad8)},  
            { "Num9", new HotKeyPair(0x61, "Num9", Key.NumPad9)}, 
            { "Num-", new HotKeyPair(0x56, "Num-", Key.Subtract)},  
            { "Num+", new HotKeyPair(0x57, "Num+", Key.Add)},  
            { "Num.", new HotKeyPair(0x63, "Num.", Key.Decimal)},  
            { "Num/", new HotKeyPair(0x54, "Num/", Key.Divide)},  
            { "Num*", new HotKeyPair(0x55, "Num*", Key.Multiply)},  
            { "F1", new HotKeyPair(0x3A, "F1", Key.F1)},	
            { "F2", new HotKeyPair(0x3B, "F2", Key.F2)},	
            { "F3", new HotKeyPair(0x3C, "F3", Key.F3)},	
            { "F4", new HotKeyPair(0x3D, "F4", Key.F4)},	
            { "F5", new HotKeyPair(0x3E, "F5", Key.F5)},	
            { "F6", new HotKeyPair(0x3F, "F6", Key.F6)},	
            { "F7", new HotKeyPair(0x40, "F7", Key.F7)},	
            { "F8", new HotKeyPair(0x41, "F8", Key.F8)},	
            { "F9", new HotKeyPair(0x42, "F9", Key.F9)}, 
            { "F10", new HotKeyPair(0x43, "F10", Key.F10)}, 
            { "F11", new HotKeyPair(0x44, "F11", Key.F11)}, 
            { "F12", new HotKeyPair(0x45, "F12", Key.F12)}, 
            { "Up", new HotKeyPair(0x52, "Up", Key.Up)}, 
            { "Down", new HotKeyPair(0x51, "Down", Key.Down)},
            { "Left", new HotKeyPair(0x50, "Left", Key.Left)},
            { "Right", new HotKeyPair(0x4F, "Right", Key.Right)}, 
            { "PageUp", new HotKeyPair(0x4B, "PageUp", Key.Prior)},
            { "PageDown", new HotKeyPair(0x4E, "PageDown", Key.Next)},
            { "Home", new HotKeyPair(0x4A, "Home", Key.Home)},	
            { "End", new HotKeyPair(0x4D, "End", Key.End)},		
            { "Insert", new HotKeyPair(0x49, "Insert", Key.Insert)}, 
            { "Delete", new HotKeyPair(0x4C, "Delete", Key.Delete)}, 
            { "Backspace", new HotKeyPair(0x2A, "Backspace", Key.Back)},
            { "Escape", new HotKeyPair(0x29, "Escape", Key.Escape)},	
            { "NumLock", new HotKeyPair(0x53, "NumLock", Key.NumLock)},
            { "Pause", new HotKeyPair(0x48, "Pause", Key.Pause)},	
            { "PrintScreen", new HotKeyPair(0x46, "PrintScreen", Key.Snapshot)}, 
            { "Power", new HotKeyPair((UInt16)0x30, "Power", Key.None)},	
            { "Sleep", new HotKeyPair((UInt16)0x32, "Sleep", Key.None)},
            { "NextTrack", new HotKeyPair((UInt16)0xB5, "NextTrack", Key.None)},
            { "PreviousTrack", new HotKeyPair((UInt16)0xB6, "PreviousTrack", Key.None)},
            { "Stop", new HotKeyPair((UInt16)0xB7, "Stop", Key.None)},
            { "PlayPause", new HotKeyPair((UInt16)0xCD, "PlayPause", Key.None)}, 
            { "VolumeMute", new HotKeyPair((UInt16)0xE2, "VolumeMute", Key.None)},
            { "VolumeUp", new HotKeyPair((UInt16)0xE9, "VolumeUp", Key.None)}, 
            { "VolumeDown", new HotKeyPair((UInt16)0xEA, "VolumeDown", Key.None)},
            { "Mail", new HotKeyPair(0x18A, "Mail", Key.None)},	
            { "Calculator", new HotKeyPair(0x192, "Calculator", Key.None)}, 
            { "LocalBrower", new HotKeyPair(0x194, "LocalBrower", Key.None)},
            { "FileBrower", new HotKeyPair(0x1B4, "FileBrower", Key.None)},	
            { "Logoff", new HotKeyPair(0x19C, "Logoff", Key.None)}, 	
            { "InternetBrowser", new HotKeyPair(0x196, "InternetBrowser", Key.None)},
            { "Playback", new HotKeyPair(0x193, "Playback", Key.None)}, 	
            { "Maximize", new HotKeyPair(0x205, "Maximize", Key.None)}, 	
            { "Minimize", new HotKeyPair(0x206, "Minimize", Key.None)}, 
            { "ZoomIn", new HotKeyPair(0x22D, "ZoomIn", Key.None)}, 
            { "ZoomOut", new HotKeyPair(0X22E, "ZoomOut", Key.None)}, 
            { "Zoom", new HotKeyPair(0x22F, "Zoom", Key.None)}, 
            { "Back", new HotKeyPair(0x224, "Back", Key.None)}, 
            { "Forward", new HotKeyPair(0x225, "Forward", Key.None)}, 
            { "Cortana", new HotKeyPair(0x08, 0x06, "C", "Cortana", Key.C)},
            { "HideShowDesktop", new HotKeyPair(0x08, 0x07, "D", "HideShowDesktop", Key.D)}, 
            { "Lock", new HotKeyPair(0x08, 0x0F, "L", "Lock", Key.L)}, 
            { "Laser", new HotKeyPair(0x01, 0x01, "Laser", Key.None)}, 
            { "SceneOpen", new HotKeyPair(0x01, 0x02, "SceneOpen", Key.None)}, 
            { "SceneClose", new HotKeyPair(0x01, 0x03, "SceneClose", Key.None)}, 
            { "SceneSwitch", new HotKeyPair(0x01, 0x04, "SceneSwitch", Key.None)}, 
            { "SceneZoomIn", new HotKeyPair(0x01, 0x05, "SceneZoomIn", Key.None)}, 
            { "SceneZoomOut", new HotKeyPair(0x01, 0x06, "SceneZoomOut", Key.None)},
            { "Microphone", new HotKeyPair(0x01, 0x20, "Microphone", Key.None)}, 
            { "AirMouse", new HotKeyPair(0x01, 0x21, "AirMouse", Key.None)}, 
            { "MotionVolume", new HotKeyPair(0x01, 0x22, "MotionVolume", Key.None)}, 
            { "SilenceToggle", new HotKeyPair(0x01, 0x10, "SilenceToggle", Key.None)}, 
            { "SilenceOpen", new HotKeyPair(0x01, 0x11, "SilenceOpen", Key.None)}, 
            { "SilenceClose", new HotKeyPair(0x01, 0x12, "SilenceClose", Key.None)}, 
            { "PresenterToggle", new HotKeyPair(0x01, 0x30, "PresenterToggle", Key.None)},
            { "PresenterPlay", new HotKeyPair(0x01, 0x31, "PresenterShow", Key.None)},
            { "PresenterQuit", new HotKeyPair(0x01, 0x32, "PresenterQuit", Key.None)},
            { "PresenterMarkup", new HotKeyPair(0x01, 0x33, "PresenterMarkup", Key.None)},
            { "PresenterRubber", new HotKeyPair(0x01, 0x34, "PresenterRubber", Key.None)},
            { "PresenterClear", new HotKeyPair(0x01, 0x35, "PresenterClear", Key.None)},
            { "PresenterInk", new HotKeyPair(0x01, 0x36, "PresenterInk", Key.None)}, 
            { "AnnotationToggle", new HotKeyPair(0x01, 0x40, "AnnotationToggle", Key.None)}, 
            { "AnnotationOpen", new HotKeyPair(0x01, 0x41, "AnnotationOpen", Key.None)}, 
            { "AnnotationClose", new HotKeyPair(0x01, 0x42, "AnnotationClose", Key.None)}, 
            { "WhiteboardToggle", new HotKeyPair(0x01, 0x48, "WhiteboardToggle", Key.None)}, 
            { "WhiteboardOpen", new HotKeyPair(0x01, 0x49, "WhiteboardOpen", Key.None)}, 
            { "WhiteboardClose", new HotKeyPair(0x01, 0x4A, "WhiteboardClose", Key.None)}, 
            { "MouseLeft", new HotKeyPair(0x05, 0x01, "MouseLeft", Key.None)}, 
            { "MouseRight", new HotKeyPair(0x05, 0x02, "MouseRight", Key.None)}, 
            { "MouseDrag", new HotKeyPair(0x05, 0x10, "MouseDrag", Key.None)}, 
            { "ScrollDown", new HotKeyPair(0x05, 0x08, "ScrollDown", Key.None)}, 
            { "ScrollUp", new HotKeyPair(0x05, 0x04, "ScrollUp", Key.None)}   
        };
        /// <summary>
        /// Joins a WPF Key to the code stored for it. Key.None marks the entries that have no WPF
        /// key of their own.
        /// </summary>
        private class HotKeyPair
        {
            internal Key Key;
            internal HotKeyCode Code;
            /// <summary>
            /// Reached by the cast multimedia entries and by every literal above 0xFF. It is the
            /// only constructor that passes no type byte, only the name and the code.
            /// </summary>
            internal HotKeyPair(UInt16 code, string name, Key key)
            {
                Key = key;
                Code = new HotKeyCode(name, code);
            }
            /// <summary>
            /// Every bare two-argument literal entry up to 0xFF lands here and is tagged
            /// HotKeyType.Keyboard. For example, "A" becomes code 0x04 of type Keyboard.
            /// </summary>
            internal HotKeyPair(byte code, string name, Key key)
            {
                Key = key;
                Code = new HotKeyCode(name, HotKeyType.Keyboard, code);
            }
            /// <summary>
            /// Only entries with two strings reach this constructor, modifiers first and then the
            /// key code. "Cortana" passes 0x08, which equals HotKeyModifiers.LGUI, and 0x06, the
            /// code of the "C" entry, with name "C" and alias "Cortana".
            /// </summary>
            internal HotKeyPair(byte modifiers, byte code, string name, string alias, Key key)
            {
                Key = key;
                Code = new HotKeyCode(name, alias, HotKeyType.Compound, code, modifiers);
            }
            /// <summary>
            /// In the table the first byte is 0x01, which equals HotKeyType.Function, or 0x05,
            /// which equals HotKeyType.Mouse. For example, "MouseLeft" gives type Mouse with code
            /// 0x01.
            /// </summary>
            internal HotKeyPair(byte type, byte code, string name, Key key)
            {
                Key = key;
                Code = new HotKeyCode(name, type, code);
            }
        }
        /// <summary>
        /// The lookup is exact and case-sensitive on the dictionary key, which can differ from the
        /// code's own Name: the "Cortana" entry is named "C". Unknown names return null, so callers
        /// must check. The caller gets the same HotKeyCode object the table stores.
        /// </summary>
        internal static HotKeyCode GetHotKeyCode(string name)
        {
            HotKeyPair Pair;
            if (RegisterMaps.TryGetValue(name, out Pair))
                return Pair.Code;
            else
                return null;
        }
        /// <summary>
        /// Builds the ordered choices for one button, and each entry carries the same index and
        /// event. Fixed entries cover presenter functions, volume, desktop and lock compounds,
        /// paging and mouse actions. Others are added only when the OS or the device allows them.
        /// The list always ends with a customized None entry followed by a plain None entry.
        /// </summary>
        internal static List<HotKey> GetHotKeys(byte index, HotKeyEvent ev)
        {
            List<HotKey> keys = new List<HotKey>();
            // Cortana is offered only when the reported OS major version is 10.
            if ((Environment.OSVersion.Version.Major == 10)) keys.Add(new HotKey(index, HotKeyType.Compound, ev, GetHotKeyCode("Cortana")));
            keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("PresenterToggle")));
            // The device feature is fetched once per call. When it is null, every feature-gated
            // entry (annotation, whiteboard, motion volume and ink) is left out, while the
            // remaining entries are still added.
            RenlaVia.Device.Feature f = RenlaVia.Device.DeviceHid.GetDeviceFeature();
            if (f!=null)
            {
                if (f.AnnotationEnable(RenlaVia.Device.FeatureAppVersion.Premium))
                    keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("AnnotationToggle")));
                if (f.WhiteboardEnable(RenlaVia.Device.FeatureAppVersion.Premium))
                    keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("WhiteboardToggle")));
                if (f.MotionVolumeEnable())
                {
                    // MotionVolume is offered only for events whose Name() is "Press" or "None",
                    // and only when the feature allows it.
                    if (ev.Name() == "Press" || ev.Name() == "None") keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("MotionVolume")));
                }
            }
            keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("PresenterMarkup")));
            // f is checked for null a second time because the earlier check covered only the block
            // above. Ink is added after Markup when either premium annotation or premium
            // whiteboard is enabled.
            if (f != null)
            {
            if (f.AnnotationEnable(RenlaVia.Device.FeatureAppVersion.Premium)
                ||
                f.WhiteboardEnable(RenlaVia.Device.FeatureAppVersion.Premium))
                keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("PresenterInk")));
            }
            keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("PresenterRubber")));
            keys.Add(new HotKey(index, HotKeyType.Function, ev, GetHotKeyCode("PresenterClear")));
            keys.Add(new HotKey(index, HotKeyType.Multimedia, ev, GetHotKeyCode("VolumeUp")));
            keys.Add(new HotKey(index, HotKeyType.Multimedia, ev, GetHotKeyCode("VolumeDown")));
            keys.Add(new HotKey(index, HotKeyType.Multimedia, ev, GetHotKeyCode("VolumeMute")));
            keys.Add(new HotKey(index, HotKeyType.Compound, ev, GetHotKeyCode("HideShowDesktop")));
            keys.Add(new HotKey(index, HotKeyType.Compound, ev, GetHotKeyCode("Lock")));
            keys.Add(new HotKey(index, HotKeyType.Keyboard, ev, GetHotKeyCode("PageUp")));
            keys.Add(new HotKey(index, HotKeyType.Keyboard, ev, GetHotKeyCode("PageDown")));
            keys.Add(new HotKey(index, HotKeyType.Mouse, ev, GetHotKeyCode("MouseLeft")));
            keys.Add(new HotKey(index, HotKeyType.Mouse, ev, GetHotKeyCode("MouseRight")));
            keys.Add(new HotKey(index, HotKeyType.Mouse, ev, GetHotKeyCode("ScrollUp")));
            keys.Add(new HotKey(index, HotKeyType.Mouse, ev, GetHotKeyCode("ScrollDown")));
            // HotKeyType(None, true) gives Type 0x00 | 0x40 = 0x40 and OS (HotKeyOS)(0 >> 6) = 0.
            // It is paired with HotKeyCode(true).
            HotKeyType t = new HotKeyType(HotKeyType.None, true);
            HotKeyCode c = new HotKeyCode(true);
            keys.Add(new HotKey(index, t, ev, c));
            // The plain None entry uses HotKeyCode(false), the same kind of value KeyToHotKeyCode
            // returns when no key matches.
            c = new HotKeyCode(false);
            keys.Add(new HotKey(index, HotKeyType.None, ev, c));
            return keys;
        }
        /// <summary>
        /// Scans the whole table and returns the table's own code for the first entry where
        /// Equals(code, false) holds, not the argument. Dictionary enumeration order is not
        /// documented, so when several entries match, which one comes back is not fixed. Returns
        /// null if none match.
        /// </summary>
        internal static HotKeyCode FindLockedHotKey(HotKeyCode code)
        {
            foreach (HotKeyPair p in RegisterMaps.Values)
            {
                if (p.Code.Equals(code, false)) return p.Code;
            }
            return null;
        }
        internal static HotKeyCode FindConfigurableHotKey(HotKeyCode code)
        {
            // Rebuilds the list on every call with index 255 and a None event. The answer
            // therefore follows the current OS version and device features, and can change between
            // calls.
            List<HotKey> keys = GetHotKeys(255, new HotKeyEvent(HotKeyEvent.None));
            foreach (HotKey k in keys)
            {
                if (k.Code.Equals(code, false)) return k.Code;
            }
            return null;
        }
        /// <summary>
        /// Matches entries with NameEquals and returns the table's name. Returns the string "None"
        /// when no entry matches.
        /// </summary>
        internal static String KeyName(HotKeyCode code)
        {
            foreach (HotKeyPair p in RegisterMaps.Values)
            {
                if (p.Code.NameEquals(code)) return p.Code.Name;
            }
            return "None";
        }
        /// <summary>
        /// A linear search by WPF Key. Several entries share a Key: Key.C for "C" and "Cortana",
        /// Key.D, Key.L, and Key.None for every device-only entry. The result is whichever match
        /// the dictionary enumerates first. An unmatched key gives a new HotKeyCode(false) rather
        /// than null.
        /// </summary>
        internal static HotKeyCode KeyToHotKeyCode(Key key)
        {
            foreach (HotKeyPair p in RegisterMaps.Values)
            {
                if (p.Key == key) return p.Code;
            }
            return new HotKeyCode(false);
        }
    }
}
