/*
 * Numbers the hot-key target systems 0 to 4, with Unknow as 0xFF.
 */
namespace RenlaVia.Model.HotKey
{
    internal enum HotKeyOS
    {
        Windows,
        Macos,
        Linux,
        Android,
        Ios,
        Unknow = 0xFF
    }
}
