/*
 * Builds the geometry for a circular progress ring from a progress value, its range, the target
 * size and the ring thickness. Convert reads six bound values in a fixed order: value, min, max,
 * width, height, thickness. It centers everything at radius + 10. Below max it traces a closed
 * ring sector starting at the top and running clockwise, using GetPointByAngle for each corner. At
 * max or above it returns two concentric circles. ConvertBack is unsupported.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Presenter.Controls
{
    internal class CircularProgressValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            double value = System.Convert.ToDouble(values[0]);
            double min = System.Convert.ToDouble(values[1]);
            double max = System.Convert.ToDouble(values[2]);
            double width = System.Convert.ToDouble(values[3]);
            double height = System.Convert.ToDouble(values[4]);

            // Example: width 100 and height 80 give radius 40, reduced to 30, so the center is
            // (40, 40) and the ring spans 10 to 70. A radius of 10 or less is not reduced, but the
            // center still adds 10.
            double radius = Math.Min(width, height) / 2;
            double radiusBorderThickness = System.Convert.ToDouble(values[5]);
            if (radius > 10)
                radius -= 10;

            if (value < max)
            {
                PathGeometry pathGeometry = new PathGeometry();
                bool isLargeArc = false;
                // Example: value 75 with min 0 and max 100 gives 270 degrees. value equal to min
                // gives 0, so the start and end points coincide.
                double valueAngle = (360 * (value - min)) / (max - min);
                // An arc between two points can take the short way or the long way round;
                // IsLargeArc selects the long way once the sweep passes 180 degrees.
                if (valueAngle > 180)
                {
                    isLargeArc = true;
                }
                double OutRadius = radius;
                double InnerRadius = radius - radiusBorderThickness;
                Point CenterPoint = new Point(radius + 10, radius + 10);
                Point StartPoint = GetPointByAngle(CenterPoint, OutRadius, 0);
                Point EndPoint = GetPointByAngle(CenterPoint, OutRadius, valueAngle);
                Point SmallStartPoint = GetPointByAngle(CenterPoint, InnerRadius, 0);
                Point SmallEndPoint = GetPointByAngle(CenterPoint, InnerRadius, valueAngle);
                PathFigure pathFigure = new PathFigure { StartPoint = StartPoint };
                // Runs clockwise along the outer edge, then moves inward, back counterclockwise
                // along the inner edge, and closes at the start.
                pathFigure.Segments.Add(new ArcSegment { Point = EndPoint, IsLargeArc = isLargeArc, Size = new Size(OutRadius,OutRadius), SweepDirection = SweepDirection.Clockwise });
                pathFigure.Segments.Add(new LineSegment { Point = SmallEndPoint });
                pathFigure.Segments.Add(new ArcSegment { Point = SmallStartPoint, IsLargeArc = isLargeArc, Size = new Size(InnerRadius, InnerRadius), SweepDirection = SweepDirection.Counterclockwise });
                pathFigure.Segments.Add(new LineSegment { Point = StartPoint });
                pathGeometry.Figures.Add(pathFigure);
                return pathGeometry;
            }
            else
            {
                // GeometryGroup fills with EvenOdd by default, so the inner circle becomes a hole
                // and a full ring remains.
                return new GeometryGroup
                {
                    Children = {
                    new EllipseGeometry(new Point(radius + 10, radius + 10),radius,radius),
                    new EllipseGeometry(new Point(radius + 10, radius + 10),radius - radiusBorderThickness,radius - radiusBorderThickness)
                }
                };
            }
        }
        /// <summary>
        /// Angle 0 points straight up, and angles grow clockwise because screen Y increases
        /// downward. Example: 90 degrees gives (cx + r, cy).
        /// </summary>
        private Point GetPointByAngle(Point CenterPoint, double r, double angle)
        {
            return new Point
            {
                X = Math.Sin(angle * Math.PI / 180) * r + CenterPoint.X,
                Y = CenterPoint.Y - Math.Cos(angle * Math.PI / 180) * r
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
