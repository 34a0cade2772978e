/*
 * Holds a DPI kind enum numbered 0 to 2 and an IntersectionSide enum that starts at None.
 */
namespace RenlaVia.Utils
{
    internal enum DpiType
    {
        EFFECTIVE = 0, 
        ANGULAR = 1,
        RAW = 2
    }
    internal enum IntersectionSide
    {
        None = 0,
        Top,
        Buttom,
        Left,
        Right
    }
}
