/*
 * Holds a circle as a centre point and radius alongside an ink Stroke, all three settable after
 * construction.
 */
using System.Windows;
using System.Windows.Ink;

namespace RenlaVia.Model
{
    class Circle
    {
        internal Circle(Point centroid, double r, Stroke stroke)
        {
            Centroid = centroid;
            R = r;
            Stroke = stroke;
        }
        internal Point Centroid { get; set; }
        internal double R { get; set; }
        internal Stroke Stroke { get; set; }

    }
}
