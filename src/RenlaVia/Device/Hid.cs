/*
 * Collects small device-related enums, namely connection kind, device kind, mode, scene, inner app
 * and feature tier, plus a struct holding a model string and two byte arrays.
 */
namespace RenlaVia.Device
{
    internal enum DeviceType
    {
        USB = 1,
        Bluetooth = 2,
        Eval = 3
    }
    /// <summary>
    /// Dongle, Remote and Ring are numbered 0 to 2 implicitly. Default and NotDongle sit apart from
    /// them at the top of the byte range.
    /// </summary>
    internal enum HidDeviceType
    {
        Dongle = 0,
        Remote,
        Ring,
        /// <summary>
        /// No device sends this type.
        /// </summary>
        Default = 0xFE,
        NotDongle = 0xFF
    }
    internal enum Mode
    {
        None = 0,
        Prompt = 1,
        Config = 2,
        Scene = 3
    }
    internal enum Scene
    {
        None = 0,
        Laser = 1,
        Spotlight = 2,
        Magnifier = 3,
        Inkmark = 4,
        Whiteboard = 5,
        /// <summary>
        /// Silence jumps to 8, so casting 6 or 7 to Scene gives a value with no name.
        /// </summary>
        Silence = 8
    }
    internal enum InnerApp
    {
        None = 0,
        Annotation = 1,
        Writeboard = 2
    }
    internal enum FeatureAppVersion
    {
        None = 0,
        Base = 1,
        Premium = 2,
        Advance = 3,
        Professional = 4
    }
    internal struct EvalProfile
    {
        internal string Model;
        internal byte[] Feature;
        internal byte[] KeyMap;
    }
}
