/*
 * Decodes a hot key event byte. The low bits give the kind of event, bits 0x60 the operating
 * system, and bit 0x80 the lock flag. HotKeyCode reads the lock flag to choose between locked and
 * configurable hot key lookup.
 */
namespace RenlaVia.Model.HotKey
{
    class HotKeyEvent
    {
        internal const byte None = 0x00;
        internal const byte DOWN = 0x01;
        internal const byte UP = 0x02;
        internal const byte PRESS = 0x03;
        internal const byte LONG_PRESS = 0x04;
        internal const byte CLICK = 0x05;
        internal const byte DOUBLE_CLICK = 0x06;
        internal const byte COMPOUND = 0x07;

        /// <summary>
        /// For example, 0x25 has OS bits 0x20 (MACOS), kind 0x05 (CLICK) and no lock.
        /// </summary>
        private const byte OS_MASK = 0x60;
        private const byte WINDOWS = 0x00;
        private const byte MACOS = 0x20;
        private const byte LOCK = 0x80;
        private byte Event = 0;
        private bool Locked = false;

        /// <summary>
        /// Locked is derived once here. Value still returns the raw byte, including the OS and lock
        /// bits.
        /// </summary>
        internal HotKeyEvent(byte ev)
        {
            Event = ev;
            Locked = ((ev & LOCK) == LOCK);
        }

        /// <summary>
        /// The returned byte keeps every flag bit, so it can be sent back unchanged.
        /// </summary>
        internal byte Value()
        {
            return Event;
        }

        internal bool IsWindows()
        {
            return ((Event & OS_MASK) == WINDOWS);
        }

        internal bool IsMacos()
        {
            return ((Event & OS_MASK) == MACOS);
        }

        internal bool IsConfiguration()
        {
            return !Locked;
        }

        internal bool IsLocked()
        {
            return Locked;
        }

        internal string Name()
        {
            // The lock and operating system bits are masked off, so that every event of a kind
            // gets the same name.
            switch (Event & ~(LOCK | OS_MASK))
            {
                case None: return "None";
                case DOWN: return "Down";
                case UP: return "Up";
                case PRESS: return "Press";
                case LONG_PRESS: return "LPress";
                case CLICK: return "Click";
                case DOUBLE_CLICK: return "DClick";
                case COMPOUND: return "Compound";
            }
            return "Unknow";
        }

        /// <summary>
        /// Uses the same masking as Name. For example, 0x86 is locked with kind 0x06 and gives
        /// "双击".
        /// </summary>
        internal string Description()
        {
            switch (Event & ~(LOCK | OS_MASK))
            {
                case None: return "未定义";
                case DOWN: return "按下";
                case UP: return "弹起";
                case PRESS: return "长按";
                case LONG_PRESS: return "长按(3秒)";
                case CLICK: return "点击";
                case DOUBLE_CLICK: return "双击";
                case COMPOUND: return "复合";
            }
            return "未知";
        }
    }
}
