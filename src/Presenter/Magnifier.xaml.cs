/*
 * Draws a zoomed view of one screen in a borderless, topmost window that is nearly transparent.
 * SceneOpen takes a single screenshot into screenBitmap, sizes the window over that screen, hides
 * the cursor and asks for a redraw; SceneRefresh and UpdateScale ask for more redraws. Each render
 * reads the spot position from DeviceHid and moves the system cursor there while the window is
 * open. It then either zooms the whole window around the spot or draws a round lens whose size
 * comes from scale. SceneClose collapses the window and shows the cursor again, and closing is
 * cancelled so the same instance is reused.
 */
using RenlaVia.Device;
using RenlaVia.Utils;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WF = System.Windows.Forms;

namespace Presenter
{
    /// <summary>
    /// Magnifier.xaml 的交互逻辑
    /// </summary>
    public partial class Magnifier : Window
    {
        /// <summary>
        /// Used as a percentage when sizing the lens: 0 gives spotMin and 100 gives spotMax.
        /// SceneOpen reloads it from config and UpdateScale replaces it.
        /// </summary>
        UInt32 scale;
        /// <summary>
        /// True when LocalConfig.MagnifierMode is non-zero, which selects the round lens instead of
        /// the full-window zoom.
        /// </summary>
        Boolean magnifier;
        /// <summary>
        /// True between SceneOpen and SceneClose; cursor moves happen only while it is set.
        /// </summary>
        Boolean opened;
        /// <summary>
        /// A still capture made once per SceneOpen; every render crops from this image, not from
        /// the live screen.
        /// </summary>
        BitmapSource screenBitmap;
        UInt32 spotMin;
        UInt32 spotMax;
        WF.Screen screen;
        /// <summary>
        /// 96 divided by the desktop DPI, e.g. 0.8 at 120 DPI; it converts screen pixels to WPF
        /// units and back.
        /// </summary>
        private double scaleFactor = 1;

        internal Magnifier()
        {
            InitializeComponent();

            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Left = 0;
            this.Top = 0;
            this.Width = 0;
            this.Height = 0;
            this.Topmost = true;
            this.ShowInTaskbar = false;
            this.Visibility = Visibility.Hidden;

            opened = false;
            // An alpha of 1 keeps the window almost invisible, while a WPF layered window would
            // let input fall through pixels that are fully transparent.
            this.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 0, 0, 0));

            spotMin = 50;
            spotMax = 800;

            Loaded += OnWinLoaded;
        }

        private void OnWinLoaded(object sender, RoutedEventArgs e)
        {
            // WS_EX_TOOLWINDOW can only be added once the native handle exists, which is why this
            // runs on Loaded; it keeps the window out of Alt+Tab.
            var hwnd = new WindowInteropHelper(this);
            var val = NativeMethods.GetWindowLong(hwnd.Handle, NativeMethods.GWL_EXSTYLE);
            val |= NativeMethods.WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(hwnd.Handle, NativeMethods.GWL_EXSTYLE, val);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Width and Height stay 0 while the window is closed, so nothing is drawn.
            if(this.Width == 0 || this.Height == 0)
            {
                return;
            }

            if (magnifier)
            {
                OnRenderMagnifierMode(dc);
                return;
            }

            double factor = 1.0f;
            // The spot is turned into window-relative coordinates by taking away Left and Top and
            // then dividing by the factor that SpotPosition fills in.
            var pos = DeviceHid.SpotPosition(ref factor);
            pos.X -= this.Left;
            pos.Y -= this.Top;
            pos.X = pos.X / factor;
            pos.Y = pos.Y / factor;

            var screenRect = new Rect(0, 0, this.Width, this.Height);

            if (opened && screenRect.Contains(pos))
            {
                // SetCursorPos expects physical pixels, so the point is shifted back by Left and
                // Top and divided by scaleFactor; a zero return (failure) leads to Activate.
                if (NativeMethods.SetCursorPos((int)((pos.X + this.Left) / scaleFactor), (int)((pos.Y + this.Top) / scaleFactor)) == 0)
                {
                    Activate();
                }
            }

            // MagnifierFactor is a percentage: 200 gives a zoom of 2, so the source region is half
            // the window in each direction, and w and h are half of that region.
            var zoom = (double)LocalConfig.MagnifierFactor;
            zoom = zoom / 100;

            var w = (this.Width / zoom) / 2;
            var h = (this.Height / zoom) / 2;


            // With a width of 1920 and a zoom of 2, w is 480. A spot at X 200 gives left 0, and a
            // spot at X 1800 gives 1320, which is clamped to 960, so the region stays inside the
            // image. Both values are then divided by the window size, because Viewbox uses
            // relative units by default.
            var left = (pos.X >= w) ? (pos.X - w) : 0;
            if (left > (this.Width - (w * 2)))
            {
                left = this.Width - (w * 2);
            }

            left = (double)left / (double)this.Width;

            var top = (pos.Y >= h) ? (pos.Y - h) : 0;
            if (top > (this.Height - (h * 2)))
            {
                top = this.Height - (h * 2);
            }

            top = (double)top / (double)this.Height;

            var brush = new ImageBrush(screenBitmap);
            brush.Stretch = Stretch.UniformToFill;
            brush.Viewbox = new Rect(left, top, (w * 2) / this.Width, (h * 2) / this.Height);

            var geometry = new RectangleGeometry(new Rect(0, 0, this.Width, this.Height));
            dc.DrawGeometry(brush, null, geometry);
        }

        /// <summary>
        /// Uses the same spot and cursor handling as OnRender, but draws a black ring and a round
        /// lens centred on the spot.
        /// </summary>
        protected void OnRenderMagnifierMode(DrawingContext dc)
        {
            double factor = 1.0f;
            var pos = DeviceHid.SpotPosition(ref factor);
            pos.X -= this.Left;
            pos.Y -= this.Top;
            pos.X = pos.X / factor;
            pos.Y = pos.Y / factor;

            var screenRect = new Rect(0, 0, this.Width, this.Height);
            if (opened && screenRect.Contains(pos))
            {
                if (NativeMethods.SetCursorPos((int)((pos.X + this.Left) / scaleFactor), (int)((pos.Y + this.Top) / scaleFactor)) == 0)
                {
                    Activate();
                }
            }
            const double borderWidth = 4;
            // Linear interpolation: with scale 50 and the default range of 50 to 800,
            // 50*750/100+50 gives a diameter of 425 before scaleFactor is applied.
            var r = (((double)scale) * (spotMax - spotMin) / (double)100.0f) + spotMin;
            r = r * scaleFactor;
            // A pen stroke is centred on the edge of the geometry. Making the ellipse r+4 wide
            // with a 4-wide pen puts the inner edge of the ring exactly at the lens edge.
            var geometry = new EllipseGeometry(new Rect(pos.X - (r / 2) - (borderWidth / 2), pos.Y - (r / 2) - (borderWidth / 2), r + borderWidth, r + borderWidth));
            System.Windows.Media.Pen borderPen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, borderWidth);
            dc.DrawGeometry(null, borderPen, geometry);


            var zoom = (double)LocalConfig.MagnifierFactor;
            zoom = zoom / 100;

            // The source square is r/zoom on a side, e.g. 212.5 for r 425 at zoom 2, centred on
            // the spot. Unlike OnRender, this region follows the spot without clamping.
            var w = r / zoom;

            var left = (double)(pos.X - w / 2) / (double)this.Width;
            var top = (double)(pos.Y - w / 2) / (double)this.Height;


            var left_w = (double)(w / (double)this.Width);
            var top_h = (double)(w / (double)this.Height);
            var brush = new ImageBrush(screenBitmap);
            brush.Stretch = Stretch.UniformToFill;
            brush.Viewbox = new Rect(left, top, left_w, top_h);

            geometry = new EllipseGeometry(new Rect(pos.X - (r / 2), pos.Y -(r / 2) , r, r));
            dc.DrawGeometry(brush, null, geometry);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled; SceneClose hides the window instead, so the instance stays
            // usable.
            e.Cancel = true;
            base.OnClosing(e);
        }

        internal void SceneRefresh(object sender, System.EventArgs e)
        {
            this.InvalidateVisual();
        }

        internal void UpdateScale(UInt32 s)
        {
            scale = s;
            this.InvalidateVisual();
        }

        internal void UpdateCursor(Boolean enable)
        {
        }

        /// <summary>
        /// ShowCursor changes a display counter and returns the new value, and the cursor is
        /// visible when that value is 0 or more. The loop keeps pushing the counter across zero,
        /// for at most 100 passes.
        /// </summary>
        private void EnableCursor(Boolean enable)
        {
            var retry = 100;
            if (enable)
            {
                while (retry-- > 0 && (NativeMethods.ShowCursor(1) < 0))
                {
                    NativeMethods.ShowCursor(1);
                }
            }
            else
            {
                while (retry-- > 0 && (NativeMethods.ShowCursor(0) >= 0))
                {
                    NativeMethods.ShowCursor(0);
                }
            }
        }

        internal void SceneClose()
        {
            // A zero size makes OnRender return early. The cursor is restored even when the window
            // was not open.
            if (opened)
            {
                opened = false;
                this.Width = 0;
                this.Height = 0;
                this.Visibility = Visibility.Hidden;
            }

            EnableCursor(true);
        }

        internal void SceneOpen(WF.Screen s, UInt32 min, UInt32 max)
        {
            // A null screen keeps the previous screen and spot range, so the first call must pass
            // one, since screen is used below.
            if (s != null)
            {
                screen = s;
                spotMin = min;
                spotMax = max;
            }

            this.magnifier = LocalConfig.MagnifierMode == 0 ? false : true;

            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // DpiX is 96 at 100% scaling and 144 at 150%, which gives 0.667.
                scaleFactor = 96.0f / g.DpiX;
            }
            var monitorSize = new System.Windows.Size();
            RenlaVia.Utils.NativeMethods.GetMonitorSize(screen.DeviceName, ref monitorSize);
            // The bitmap takes the monitor size from GetMonitorSize, and the capture origin is the
            // screen's bounds scaled by scaleFactor.
            using (var bitmap = new Bitmap((int)monitorSize.Width, (int)monitorSize.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen((int)(screen.Bounds.X * scaleFactor), (int)(screen.Bounds.Y * scaleFactor), 0, 0, bitmap.Size);
                    // The GDI bitmap from GetHbitmap is converted to a WPF BitmapSource, which holds
                    // its own copy, and then deleted before the Bitmap is disposed.
                    IntPtr hBitmap = bitmap.GetHbitmap();
                    this.screenBitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    NativeMethods.DeleteObject(hBitmap);
                }
            }

            this.Left = screen.Bounds.X * scaleFactor;
            this.Top = screen.Bounds.Y * scaleFactor;
            this.Width = screen.Bounds.Width * scaleFactor;
            this.Height = screen.Bounds.Height * scaleFactor;

            // The lens size is reset from config each time the window opens, whatever UpdateScale
            // set before.
            this.scale = LocalConfig.MagnifierScale;

            this.opened = true;

            this.Visibility = Visibility.Visible;

            EnableCursor(false);

            this.InvalidateVisual();
        }
    }
}
