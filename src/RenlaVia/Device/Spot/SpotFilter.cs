using System;
using System.Collections.Generic;
using System.Windows;

namespace RenlaVia.Device.Spot
{
    /// <summary>
    /// The pointer position shared by the scene windows, in the coordinates of the last Reset:
    /// the union of the screens, each screen and the factor that callers divide the position by.
    /// The position always stays on one of the screens.
    /// </summary>
    internal abstract class SpotFilter
    {
        // Plain numbers rather than WPF structs, so the devices that hold a filter need no WPF
        // type until the position is asked for.
        private double X;
        private double Y;
        protected double Width;
        private double factor = 1.0;
        private readonly List<double[]> screens = new List<double[]>();

        internal void Reset(Rect screen, List<Rect> rects, Point point, double factor)
        {
            lock (screens)
            {
                screens.Clear();
                foreach (var r in rects)
                    screens.Add(new[] { r.X, r.Y, r.X + r.Width, r.Y + r.Height });
                Width = screen.Width;
                this.factor = factor;
                X = point.X;
                Y = point.Y;
                Clamp();
            }
        }

        internal Point SpotPosition(ref double factor)
        {
            lock (screens)
            {
                factor = this.factor;
                return new Point(X, Y);
            }
        }

        /// <summary>
        /// Moves the position by the offsets and keeps it on the screens; true when it had to be
        /// brought back onto a screen.
        /// </summary>
        protected bool Move(double dx, double dy)
        {
            lock (screens)
            {
                X += dx;
                Y += dy;
                return Clamp();
            }
        }

        /// <summary>
        /// Brings the position onto the nearest screen; true when it was off every screen.
        /// </summary>
        private bool Clamp()
        {
            if (screens.Count == 0)
                return false;
            double bestX = X, bestY = Y, best = double.MaxValue;
            foreach (var s in screens)
            {
                double cx = Math.Min(Math.Max(X, s[0]), s[2] - 1);
                double cy = Math.Min(Math.Max(Y, s[1]), s[3] - 1);
                double distance = (cx - X) * (cx - X) + (cy - Y) * (cy - Y);
                if (distance < best)
                {
                    best = distance;
                    bestX = cx;
                    bestY = cy;
                }
            }
            X = bestX;
            Y = bestY;
            return best > 0;
        }
    }

    /// <summary>
    /// Turns the remote's attitude into pointer movement: after Init, each degree of yaw moves the
    /// pointer right, and each degree of pitch moves it up, by the same share of the screens.
    /// </summary>
    internal class SpotScene : SpotFilter
    {
        /// <summary>
        /// Degrees of yaw that sweep the pointer across the whole width of the screens.
        /// </summary>
        private const double SweepDegrees = 30.0;

        private double lastYaw;
        private double lastPitch;

        internal void Init(double yaw, double pitch)
        {
            lastYaw = yaw;
            lastPitch = pitch;
        }

        internal bool SpotUpdate(double yaw, double pitch, bool move)
        {
            // Yaw wraps at +-180 degrees, so a step across it is taken the short way round.
            double dyaw = yaw - lastYaw;
            if (dyaw > 180) dyaw -= 360;
            if (dyaw < -180) dyaw += 360;
            double dpitch = pitch - lastPitch;
            lastYaw = yaw;
            lastPitch = pitch;
            if (!move)
                return false;
            double perDegree = Width / SweepDegrees;
            return Move(dyaw * perDegree, -dpitch * perDegree);
        }
    }

    /// <summary>
    /// Moves the pointer of the simulated device by the mouse's own movement, in the filter's
    /// units.
    /// </summary>
    internal class SpotMouse : SpotFilter
    {
        internal bool SpotUpdate(double movx, double movy)
        {
            return Move(movx, movy);
        }
    }
}
