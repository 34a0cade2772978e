/*
 * Describes one hot key by pairing a key index and type with an event and a code, and renders it
 * either as a five-byte record or as Chinese display text. The byte form and the description text
 * both read Event and Code, so those two must be set first.
 */
using RenlaVia.Utils;
using System;

namespace RenlaVia.Model.HotKey
{
    internal class HotKey
    {
        internal byte Index;
        internal HotKeyType Type;

        internal HotKeyEvent Event { get; set; }
        internal HotKeyCode Code { get; set; }
        internal string ResName
        {
            // Falls back to the 未定义 text when no Code has been assigned.
            get { if (this.Code != null) return this.Code.ResName(); else return "未定义"; }
        }
        internal bool Customized
        {
            get { return this.Code.IsCustomized; }
        }

        internal HotKey(byte index, HotKeyType type, HotKeyEvent ev, HotKeyCode code)
        {
            Type = type;
            Index = index;
            Event = ev;
            Code = code;
        }

        internal HotKey(byte index, byte type, HotKeyEvent ev, HotKeyCode code)
        {
            Type = new HotKeyType(type);
            Index = index;
            Event = ev;
            Code = code;
        }

        /// <summary>
        /// The record is the index, then the event byte, then the first three bytes of
        /// Code.Value(); Array.Copy throws if that array holds fewer than three bytes.
        /// </summary>
        internal byte[] Value()
        {
            byte[] hotkey = new byte[5];

            hotkey[0] = Index;
            hotkey[1] = Event.Value();
            Array.Copy(Code.Value(), 0, hotkey, 2, 3);

            return hotkey;
        }

        internal string Name()
        {
            return Code.Name;
        }

        internal string TypeName()
        {
            switch (Type.Value())
            {
                case HotKeyType.Function:
                    return "功能";
                case HotKeyType.Keyboard:
                    return "键盘";
                case HotKeyType.Multimedia:
                    return "多媒体";
                case HotKeyType.Compound:
                    return "复合";
                case HotKeyType.Mouse:
                    return "鼠标";
                default:
                    return "未知";
            }
        }

        internal string Description()
        {
            // Index is zero-based but the text is one-based, so index 0 prints as K1.
            return string.Format("按键: K{0}, 类型: {1}, 事件: {2}, {3}", Index + 1, this.TypeName(), this.Event.Description(), this.Code.Description());
        }

    }

}
