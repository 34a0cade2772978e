using System.Windows;

namespace RenlaVia.Utils
{
    /// <summary>
    /// A 2-D segment from (x1, y1) to (x2, y2), for the intersection tests in StaticMethods.
    /// </summary>
    internal struct LineSegment
    {
        internal double x1;
        internal double y1;
        internal double x2;
        internal double y2;

        internal LineSegment(Point p1, Point p2)
        {
            x1 = p1.X;
            y1 = p1.Y;
            x2 = p2.X;
            y2 = p2.Y;
        }

        /// <summary>
        /// The given edge of the rectangle; the edges run to X + Width and Y + Height. None gives
        /// the empty segment at the origin.
        /// </summary>
        internal LineSegment(Rect bound, IntersectionSide side)
        {
            x1 = y1 = x2 = y2 = 0;
            switch (side)
            {
                case IntersectionSide.Left:
                    x1 = bound.X; y1 = bound.Y;
                    x2 = bound.X; y2 = bound.Y + bound.Height;
                    break;
                case IntersectionSide.Top:
                    x1 = bound.X; y1 = bound.Y;
                    x2 = bound.X + bound.Width; y2 = bound.Y;
                    break;
                case IntersectionSide.Right:
                    x1 = bound.X + bound.Width; y1 = bound.Y;
                    x2 = bound.X + bound.Width; y2 = bound.Y + bound.Height;
                    break;
                case IntersectionSide.Buttom:
                    x1 = bound.X; y1 = bound.Y + bound.Height;
                    x2 = bound.X + bound.Width; y2 = bound.Y + bound.Height;
                    break;
            }
        }
    }
}
