/*
 * Dims one screen with a black layer whose opacity can be set, shaped by a screen-sized rectangle
 * and a circle centered on the pointing device's spot. SceneOpen sizes the window in DPI-scaled
 * units, sets the rectangle, places the circle, applies scale and gray from local config and hides
 * the system cursor. After that, SceneRefresh moves the circle and the real cursor on every tick.
 * Closing only hides the window; SceneClose shrinks and hides it and shows the cursor again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Interop;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Utils = RenlaVia.Utils;
using Device = RenlaVia.Device;

namespace Presenter
{
    /// <summary>
    /// Spotlight.xaml 的交互逻辑
    /// </summary>
    public partial class Spotlight : Window
    {
        /// <summary>
        /// The last value passed to UpdateScale, on a 0-100 scale.
        /// </summary>
        private uint scale;

        /// <summary>
        /// The last value passed to UpdateGray, on a 0-100 scale.
        /// </summary>
        private uint gray;

        private bool cursorShow;

        /// <summary>
        /// Gates cursor moves in SceneRefresh; the circle still follows the spot while this is
        /// false.
        /// </summary>
        private bool opened;

        /// <summary>
        /// The spot diameter bounds in device pixels are 50 and 800 until SceneOpen is given a
        /// screen.
        /// </summary>
        private uint spotMin;

        private uint spotMax;

        private Screen screen;
        internal static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        internal static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        internal const uint SWP_NOMOVE = 0x2;
        internal const uint SWP_NOSIZE = 0x1;

        /// <summary>
        /// This is 96 divided by the system DPI; it converts device pixels to window units and
        /// back.
        /// </summary>
        private double scaleFactor = 1;
        internal Spotlight()
        {
            InitializeComponent();

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Alpha 1 keeps the window hit-testable even where nothing is drawn.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));

            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
            Topmost = true;
            ShowInTaskbar = false;

            Visibility = Visibility.Hidden;
            opened = false;
            spotMin = 50;
            spotMax = 800;
            this.Loaded += OnWinLoaded;
        }

        void OnWinLoaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper hwnd = new WindowInteropHelper(this);
            // WS_EX_TOOLWINDOW keeps the window out of the Alt+Tab list.
            int style = Utils.NativeMethods.GetWindowLong(hwnd.Handle, Utils.NativeMethods.GWL_EXSTYLE);
            style |= Utils.NativeMethods.WS_EX_TOOLWINDOW;
            Utils.NativeMethods.SetWindowLong(hwnd.Handle, Utils.NativeMethods.GWL_EXSTYLE, style);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true; // 取消关闭事件，仅隐藏。
            base.OnClosing(e);
        }

        /// <summary>
        /// SceneOpen calls this with null arguments, so it must not read sender or e.
        /// </summary>
        internal void SceneRefresh(object sender, EventArgs e)
        {
            double factor = 1;
            Point point = Device.DeviceHid.SpotPosition(ref factor);
            point.X -= Left;
            point.Y -= Top;
            // Dividing by the factor from SpotPosition turns the device position into window units,
            // relative to this screen.
            Point newPoint = new Point(point.X / factor, point.Y / factor);
            // The circle moves even when the spot lies off this window.
            spotlightCircle.Center = newPoint;

            Rect rect = new Rect(0, 0, Width, Height);
            // On several screens, only the window whose area holds the spot moves the cursor.
            if (opened && rect.Contains(newPoint))
            {
                // Example with Left 0, scaleFactor 0.8 and local X 800: the cursor goes to pixel
                // 1000.
                if (Utils.NativeMethods.SetCursorPos(
                    (int)((newPoint.X + Left) / scaleFactor),
                    (int)((newPoint.Y + Top) / scaleFactor)) == 0)
                {
                    Activate();
                }
            }
        }

        internal void UpdateScale(uint s)
        {
            // 0-100 光斑 min - max
            scale = s;
            // spotMax must not be below spotMin, since their difference is taken in uint first.
            // Example with min 54, max 1080, scale 50 and scaleFactor 0.8: (50 * 1026 / 100 + 54)
            // * 0.8 / 2 = 226.8 window units. Scales above 100 are not clamped.
            double radius = ((double)scale * (spotMax - spotMin) / 100 + spotMin) * scaleFactor / 2;
            spotlightCircle.RadiusX = spotlightCircle.RadiusY = radius;
        }

        internal void UpdateGray(uint g)
        {
            // 0-100 半透明黑 0 - 255
            gray = g;
            double alpha = (double)gray / 100;
            // Gray 0 gives alpha 51 (20% black), 50 gives 255 * 0.6 = 153, and 100 gives 255.
            byte alphaValue = (byte)(255 * (alpha * 0.8 + 0.2));
            spotlightPath.Fill= new SolidColorBrush(Color.FromArgb(alphaValue, 0, 0, 0));
        }

        internal void UpdateCursor(bool enable)
        {
            cursorShow = enable;
        }

        /// <summary>
        /// Each pass may call ShowCursor twice and stops once the returned counter crosses 0. With
        /// the counter at 0 and enable false, the calls return -1 and break at once.
        /// </summary>
        void EnableCursor(bool enable)
        {
            int i = 100; // 增加循环次数,保底
            if (enable)
            {
                while (i-- > 0)
                {
                    if (Utils.NativeMethods.ShowCursor(1) >= 0)
                    {
                        break; // 显示指针成功
                    }
                    Utils.NativeMethods.ShowCursor(1);
                }
            }
            else
            {
                while (i-- > 0)
                {
                    if (Utils.NativeMethods.ShowCursor(0) < 0)
                    {
                        break; // 隐藏指针成功
                    }
                    Utils.NativeMethods.ShowCursor(0);
                }
            }
        }

        internal void SceneClose()
        {
            if (opened)
            {
                opened = false;
                Width = 0;
                Height = 0;
                Visibility = Visibility.Hidden;
            }
            // The cursor is shown even when the window is already closed, undoing the hide from
            // SceneOpen.
            EnableCursor(true);
        }

        internal void SceneOpen(Screen s, uint min, uint max)
        {
            // min and max are taken only along with a screen; a reopen with null keeps the stored
            // range and ignores the zeros passed by VirtualSpotlight.
            if (s != null)
            {
                screen = s;
                spotMin = min;
                spotMax = max;
            }

            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // At 120 DPI the factor is 0.8, so a screen at X 1920 gets Left 1536.
                scaleFactor = 96 / g.DpiX;
            }

            Left = screen.Bounds.X*scaleFactor;
            Top = screen.Bounds.Y*scaleFactor;
            Width = screen.Bounds.Width*scaleFactor;
            Height = screen.Bounds.Height*scaleFactor;
            // The outer rectangle covers the whole window in window units.
            spotlightRect.Rect = new Rect(0, 0, screen.Bounds.Width*scaleFactor, screen.Bounds.Height*scaleFactor);

            // Places the circle before the window shows. opened is false at this point, so the
            // cursor does not move.
            SceneRefresh(null, null);

            // This comes after the screen setup, since UpdateScale uses the spot range and the
            // scaleFactor set above.
            UpdateScale(Utils.LocalConfig.SpotlightScale);
            UpdateGray(Utils.LocalConfig.SpotlightGray);
            // The cursor stays hidden until SceneClose calls EnableCursor(true).
            EnableCursor(false);
            opened = true;
            Visibility = Visibility.Visible;
        }
    }
}
