/*
 * Wraps two single bytes used by hot-key codes. One is a bit set of modifier keys. The other packs
 * the kind of action, a customized flag and an OS value. Both expose the raw byte through Value()
 * and build a readable Description() from the bits.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Text;

namespace RenlaVia.Model.HotKey
{
    /// <summary>
    /// Each modifier is one bit, with left-hand keys in the low nibble and right-hand keys in the
    /// high nibble. Control, Alter, Shift and Windows alias the left bits.
    /// </summary>
    class HotKeyModifiers
    {
        internal const byte None = 0x00;
        internal const byte LControl = 0x01;
        internal const byte LShift = 0x02;
        internal const byte LAlter = 0x04;
        internal const byte LGUI = 0x08;
        internal const byte RControl = 0x10;
        internal const byte RShift = 0x20;
        internal const byte RAlter = 0x40;
        internal const byte RGUI = 0x80;
        internal const byte Control = LControl;
        internal const byte Alter = LAlter;
        internal const byte Shift = LShift;
        internal const byte Windows = LGUI;
        internal const byte Menu = RGUI;
        /// <summary>
        /// 0x08 | 0x01 = 0x09.
        /// </summary>
        internal const byte WinCtrl = (LGUI | LControl);
        private byte Modifiers;

        internal HotKeyModifiers()
        {
            Modifiers = 0;
        }

        internal HotKeyModifiers(byte code)
        {
            Modifiers = code;
        }

        /// <summary>
        /// The Has methods test only left-hand bits, so a value holding only RControl (0x10)
        /// reports no control.
        /// </summary>
        internal bool HasControl()
        {
            return ((Modifiers & LControl) == LControl);
        }

        internal bool HasAlter()
        {
            return ((Modifiers & LAlter) == LAlter);
        }

        internal bool HasShift()
        {
            return ((Modifiers & LShift) == LShift);
        }

        internal bool HasWindows()
        {
            return ((Modifiers & LGUI) == LGUI);
        }

        internal byte Value()
        {
            return Modifiers;
        }

        /// <summary>
        /// Joins names in the fixed order Ctrl, Alt, Win, Shift, with " + " only between names. For
        /// example, 0x0B (LControl | LShift | LGUI) gives "Ctrl + Win + Shift". The result is an
        /// empty string when no left-hand bit is set.
        /// </summary>
        internal string Description()
        {
            StringBuilder builder = new StringBuilder();
            if (HasControl()) builder.Append("Ctrl");
            if (HasAlter())
            {
                if (builder.Length > 0) builder.Append(" + ");
                builder.Append("Alt");
            }
            if (HasWindows())
            {
                if (builder.Length > 0) builder.Append(" + ");
                builder.Append("Win");
            }
            if (HasShift())
            {
                if (builder.Length > 0) builder.Append(" + ");
                builder.Append("Shift");
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// The low four bits (Mask) hold the kind, 0x40 marks a customized choice, and the OS
    /// constructors shift the OS value left by six bits.
    /// </summary>
    class HotKeyType
    {
        internal const byte None = 0;
        internal const byte Function = 1;
        internal const byte Keyboard = 2;
        internal const byte Multimedia = 3;
        internal const byte Compound = 4;
        internal const byte Mouse = 5;
        internal const byte CustomizedFlag = 0x40;
        internal const byte Mask = 0x0F;

        private byte Type;
        private HotKeyOS OS;

        /// <summary>
        /// Stores the byte unchanged and leaves OS at its default.
        /// </summary>
        internal HotKeyType(byte type)
        {
            Type = type;
        }
        internal HotKeyType(byte type, bool customized)
        {
            Type = type;
            Type |= (byte)(customized ? CustomizedFlag : 0);
            // OS is read from the argument before the flag is added, so the flag does not change
            // it. For example, type 0x02 gives Type 0x42 and OS 0.
            OS = (HotKeyOS)(type >> 6);
        }
        internal HotKeyType(HotKeyOS os, byte type, bool customized)
        {
            // Bits of type above Mask are dropped before the OS is merged in, so 0x42 keeps only
            // 0x02.
            Type = (byte)((type & Mask) | ((byte)os << 6));
            Type |= (byte)(customized ? CustomizedFlag : 0);
            OS = os;
        }
        /// <summary>
        /// The kind predicates compare only the masked bits, so the flag and OS bits never change
        /// their answer.
        /// </summary>
        internal bool IsFunction()
        {
            return ((Type & Mask) == Function);
        }
        internal bool IsKeyboard()
        {
            return ((Type & Mask) == Keyboard);
        }
        internal bool IsCompound()
        {
            return ((Type & Mask) == Compound);
        }
        internal bool IsMultimedia()
        {
            return ((Type & Mask) == Multimedia);
        }
        internal bool IsMouse()
        {
            return ((Type & Mask) == Mouse);
        }
        internal bool IsNone()
        {
            return ((Type & Mask) == None);
        }
        internal bool IsCustomized()
        {
            return ((Type & CustomizedFlag) == CustomizedFlag);
        }
        internal byte Value()
        {
            return Type;
        }
        /// <summary>
        /// Returns a Chinese label for the masked kind. Kinds 6 to 15 fall to the default label.
        /// </summary>
        internal string Description()
        {
            switch (Type & Mask)
            {
                case None:
                    return "未定义";
                case Function:
                    return "功能";
                case Keyboard:
                    return "键盘";
                case Multimedia:
                    return "多媒体";
                case Mouse:
                    return "鼠标";
                case Compound:
                    return "组合";
                default:
                    return "未知类型";
            }
        }
    }
}
