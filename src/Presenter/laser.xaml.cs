/*
 * Shows a borderless, topmost, almost transparent window over one screen and draws a laser-pointer
 * spot at the position reported by DeviceHid.SpotPosition. SceneOpen places and sizes the window
 * from the screen bounds and the DPI factor, picks the solid or the three-layer "natural" spot
 * from LocalConfig.LaserMode, sets size and colors, hides the system cursor and only then sets
 * opened. SceneRefresh, an event-style handler, moves the spot and, while opened, the real cursor.
 * SceneClose shrinks and hides the window and shows the cursor again; the window itself is never
 * closed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Ink;
using System.Windows.Interop;
using RenlaVia.Device;
using RenlaVia.Model;
using RenlaVia.Utils;
using Graphics = System.Drawing.Graphics;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace Presenter
{
    /// <summary>
    /// 激光笔窗口
    /// </summary>
    public partial class Laser
    {
        /// <summary>
        /// Spot size setting: in UpdateScale a value of 0 maps to spotMin and 100 maps to spotMax,
        /// before the DPI factor and halving.
        /// </summary>
        private uint scale;

        /// <summary>
        /// True only between SceneOpen and SceneClose; SceneRefresh moves the system cursor only
        /// while it is set.
        /// </summary>
        private bool opened = false;

        /// <summary>
        /// Equals 96 / DpiX, so 144 DPI gives about 0.667; it turns pixel bounds into WPF units,
        /// and dividing by it turns them back.
        /// </summary>
        private double scaleFactor = 1;

        /// <summary>
        /// Diameter range for the spot; the defaults set in the constructor are replaced by
        /// SceneOpen whenever it gets a screen.
        /// </summary>
        private uint spotMin;

        private uint spotMax;

        /// <summary>
        /// 显示的屏幕
        /// </summary>
        private Screen screen;

        #region "Window Init"

        internal Laser()
        {
            InitializeComponent();

            WindowStyle = WindowStyle.None;

            AllowsTransparency = true;
            // Alpha 1 instead of 0 keeps the layered window hit-testable, since fully transparent
            // pixels of a WPF window with AllowsTransparency let mouse input pass through.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));

            // Zero size keeps the window out of the way until SceneOpen sizes it to a screen.
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;

            Topmost = true;
            ShowInTaskbar = false;
            Visibility = Visibility.Hidden;
            opened = false;

            this.spotMin = 50;
            this.spotMax = 800;
            Loaded += OnWinLoaded;
        }

        private void OnWinLoaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            // WS_EX_TOOLWINDOW keeps the window out of the Alt+Tab list; this needs a native
            // handle, which exists once Loaded fires.
            var exStyle = NativeMethods.GetWindowLong(helper.Handle, (int)NativeMethods.GetWindowLongFields.GWL_EXSTYLE);
            exStyle |= (int)NativeMethods.WindowStylesEx.WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(helper.Handle, (int)NativeMethods.GetWindowLongFields.GWL_EXSTYLE, exStyle);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling keeps this instance alive for reuse; hiding is done by SceneClose.
            e.Cancel = true;
            base.OnClosing(e);
        }

        #endregion

        #region "Scene"

        internal void SceneRefresh(object sender, EventArgs e)
        {
            double factor = 1;
            // The factor filled in by the call is the divisor used below to turn the
            // window-relative point into spot coordinates.
            var pt = DeviceHid.SpotPosition(ref factor);

            /*调整光标位置*/
            pt.X -= Left;
            pt.Y -= Top;

            /*解决光标位置显示错位问题*/
            var p = new Point(pt.X / factor, pt.Y / factor);
            // All four centers move together, so whichever spot style SceneOpen made visible
            // follows the point.
            laserEllipse.Center = p;
            laserNaturalOuterCircle.Center = p;
            laserNaturalInneCircler.Center = p;
            laserNaturalCenterCircle.Center = p;
            var rt = new Rect(0, 0, Width, Height);
            // The point is converted back to screen pixels by adding Left/Top and dividing by
            // scaleFactor; SetCursorPos is only tried when the scene is open and the point lies
            // inside the window, and Activate runs only when that call returns 0.
            if (opened && rt.Contains(p) &&
                NativeMethods.SetCursorPos((int)((p.X + Left) / scaleFactor), (int)((p.Y + Top) / scaleFactor)) == 0)
            {
                Activate();
            }
        }

        internal void UpdateScale(uint s)
        {
            scale = s;
            // Worked case: scale 50, bounds 50 to 800, scaleFactor 1 gives (50*750/100 + 50) * 0.5
            // = 212.5.
            var width = ((double)scale * (spotMax - spotMin) / 100 + spotMin) * scaleFactor * 0.5;
            // Floor so that a tiny scale or high DPI still leaves a visible spot.
            var min = 20;
            if (width < min)
            {
                width = min;
            }
            
            // The ellipse takes radii, so half of the width; 212.5 becomes 106.25.
            var wh = width / 2;
            laserEllipse.RadiusX = laserEllipse.RadiusY = wh;
            var color =LocalConfig.GetLaserColor();

            // From 30 up the solid spot is drawn as a colored outline, below 30 as a filled disc;
            // the glow takes the same color in both cases.
            if (scale >= 30)
            {
                laserSolidPath.Fill = null;
                laserSolidPath.Stroke = new SolidColorBrush(color);
                sceneLaserSolidEffect.Color = color;
            }
            else
            {
                laserSolidPath.Fill = new SolidColorBrush(color);
                laserSolidPath.Stroke = null;
                sceneLaserSolidEffect.Color = color;
            }
        }

        // 禁/启光标
        private void EnableCursor(bool enable)
        {
            // ShowCursor keeps a display counter, and the cursor is visible while it is 0 or more;
            // each pass calls it twice (test and body), and 100 passes cap the loop.
            var t = 100;
            if (enable)
            {
                while (t-- > 0 && (NativeMethods.ShowCursor(1) < 0)) { NativeMethods.ShowCursor(1); }
            }
            else
            {
                while (t-- > 0 && (NativeMethods.ShowCursor(0) >= 0)) { NativeMethods.ShowCursor(0); }
            }
        }

        /// <summary>
        /// 关闭场景
        /// </summary>
        internal void SceneClose()
        {
            // Only an open scene is collapsed, but the cursor is shown in every case, so extra
            // calls are harmless.
            if (opened)
            {
                opened = false;
                Width = 0;
                Height = 0;
                Visibility = Visibility.Hidden;
            }
            EnableCursor(true);
        }

        /// <summary>
        /// 开启场景
        /// </summary>
        /// <param name="s"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        internal void SceneOpen(Screen s, uint min, uint max)
        {
            // A null screen keeps the screen and spot bounds from the previous open.
            if (s != null)
            {
                screen = s;
                this.spotMin = min;
                this.spotMax = max;
            }


            /*2019-07-08 解决屏幕缩放比不准确,WPF获取缩放比*/
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                // DPI of the desktop device context (null window handle); 120 DPI gives 0.8.
                scaleFactor = 96.0 / graphics.DpiX;
            }

            /*默认显示样式*/
            if (LocalConfig.LaserMode == 0)
            {
                // Mode 0 shows the three natural layers; any other value shows only the solid
                // path.
                laserSolidPath.Visibility = Visibility.Hidden;
                laserNaturalOuterPath.Visibility = Visibility.Visible;
                laserNaturalInnerPath.Visibility = Visibility.Visible;
                laserNaturalCenterPath.Visibility = Visibility.Visible;
            }
            else
            {
                laserSolidPath.Visibility = Visibility.Visible;
                laserNaturalOuterPath.Visibility = Visibility.Hidden;
                laserNaturalInnerPath.Visibility = Visibility.Hidden;
                laserNaturalCenterPath.Visibility = Visibility.Hidden;
            }

            // Screen bounds are in device pixels; multiplying by scaleFactor gives the WPF units
            // the window uses.
            Left = screen.Bounds.X * scaleFactor;
            Top = screen.Bounds.Y * scaleFactor;
            Width = screen.Bounds.Width * scaleFactor;
            Height = screen.Bounds.Height * scaleFactor;

            // Runs while opened may still be false, so a first open places the spot without moving
            // the cursor.
            SceneRefresh(null, null);

            scale = LocalConfig.LaserScale;
            UpdateScale(scale);

            // Color is a struct, so changing A after a brush is made leaves that brush as it was:
            // full color on the inner ring, 0x40 in the center, and an outer ring that is clear at
            // both edges and 0x60 in the middle.
            var color = LocalConfig.GetLaserColor();
            laserNaturalInnerPath.Stroke = new SolidColorBrush(color);
            color.A = 0x40;
            laserNaturalCenterPath.Fill = new SolidColorBrush(color);
            var rb = new RadialGradientBrush();
            color.A = 0x00;
            rb.GradientStops.Add(new GradientStop(color, 0.0));
            color.A = 0x60;
            rb.GradientStops.Add(new GradientStop(color, 0.5));
            color.A = 0x00;
            rb.GradientStops.Add(new GradientStop(color, 1.0));
            laserNaturalOuterPath.Stroke = rb;

            // The cursor is hidden before the window shows and the opened flag is set.
            EnableCursor(false);
            Visibility = Visibility.Visible;
            opened = true;
        }


        #endregion

    }
}
