/*
 * Covers one screen with an opaque black, borderless, topmost window and can show QR timer
 * controls on it. SceneOpen places the window over the screen's bounds and, on the primary screen
 * only, lays out the QrTimer controls from SceneArg. GetLayout splits the window into cells for
 * one to five codes, and GetSquare fits a square into each cell at a chosen alignment. For two or
 * three codes the alignments are picked at random, with GetRandAlign drawing from rnd and
 * GetOppositeAlign mirroring the choice. SceneClose collapses the window and shows the cursor
 * again, and closing is cancelled so the instance is reused.
 */
using RenlaVia.Model;
using RenlaVia.Utils;
using Presenter.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WF = System.Windows.Forms;

namespace Presenter
{
    public partial class Dark : Window, IDisposable
    {
        /// <summary>
        /// 96 divided by the desktop DPI; it converts screen-pixel bounds into WPF units for window
        /// placement.
        /// </summary>
        private double scaleFactor = 1;

        /// <summary>
        /// Where GetSquare places a square inside its cell: Top and Bottom move it vertically, Left
        /// and Right move it horizontally, and Center centres it on both axes.
        /// </summary>
        enum QrAlign
        {
            Center,
            Left,
            Right,
            Top,
            Bottom
        }

        Boolean opened;
        /// <summary>
        /// The only source of randomness for GetRandAlign; it is seeded from a timestamp in the
        /// constructor.
        /// </summary>
        Random rnd;
        WF.Screen screen;

        internal Dark()
        {
            InitializeComponent();

            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0));
            this.Left = 0;
            this.Top = 0;
            this.Width = 0;
            this.Height = 0;
            this.Topmost = true;
            this.ShowInTaskbar = false;
            this.Visibility = Visibility.Hidden;

            opened = false;

            this.rnd = new Random((int)StaticMethods.GetTimeStamp(false));

            Loaded += OnWinLoaded;
        }

        /// <summary>
        /// Adds WS_EX_TOOLWINDOW once the handle exists, which keeps the window out of Alt+Tab.
        /// </summary>
        private void OnWinLoaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this);
            var val = NativeMethods.GetWindowLong(hwnd.Handle, NativeMethods.GWL_EXSTYLE);
            val |= NativeMethods.WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(hwnd.Handle, NativeMethods.GWL_EXSTYLE, val);
        }

        /// <summary>
        /// Closing is cancelled; SceneClose hides the window instead, so it can be opened again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            base.OnClosing(e);
        }

        internal void SceneRefresh(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// ShowCursor returns the new display counter, and the cursor is visible at 0 or above. The
        /// loop pushes the counter across zero for at most 100 passes.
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
            // A zero size and hidden state mark the window as closed. The cursor is shown again
            // even if the window was never opened.
            if (opened)
            {
                opened = false;
                this.Width = 0;
                this.Height = 0;
                this.Visibility = Visibility.Hidden;
            }

            EnableCursor(true);
        }

        /// <summary>
        /// The side of the square is 80% of the cell's shorter side, rounded down. When the square
        /// is aligned to an edge, its gap from that edge equals the gap left along the shorter
        /// side. For a 960x1080 cell the side is 768 and that gap is 96, so Top puts the square 96
        /// from the top and Bottom puts it 1080-768-96=216 down; it is centred horizontally at 96.
        /// The result is offset by the screen and cell origin.
        /// </summary>
        private Rect GetSquare(Rect screen, Rect r, QrAlign align)
        {
            var diameter = r.Width > r.Height ? r.Height : r.Width;
            diameter = Math.Floor(diameter * 0.8);
            switch (align)
            {
                case QrAlign.Top:
                    {
                        var top = r.Width > r.Height ? (r.Height - diameter) / 2 : (r.Width - diameter) / 2;
                        var left = Math.Floor((r.Width - diameter) / 2 + screen.Left + r.Left);
                        var topmost = Math.Floor(top + screen.Top + r.Top);
                        return new Rect(left, topmost, diameter, diameter);
                    }
                case QrAlign.Bottom:
                    {
                        var rem = r.Width > r.Height ? (r.Height - diameter) / 2 : (r.Width - diameter) / 2;
                        var left = Math.Floor((r.Width - diameter) / 2 + screen.Left + r.Left);
                        var topmost = Math.Floor(r.Height - diameter - rem + screen.Top + r.Top);
                        return new Rect(left, topmost, diameter, diameter);
                    }
                case QrAlign.Left:
                    {
                        var left = Math.Floor((r.Width > r.Height ? (r.Height - diameter) / 2 : (r.Width - diameter) / 2) + screen.Left + r.Left);
                        var topmost = Math.Floor((r.Height - diameter) / 2 + screen.Top + r.Top);
                        return new Rect(left, topmost, diameter, diameter);
                    }
                case QrAlign.Right:
                    {
                        var rem = r.Width > r.Height ? (r.Height - diameter) / 2 : (r.Width - diameter) / 2;
                        var left = Math.Floor(r.Width - diameter - rem + screen.Left + r.Left);
                        var topmost = Math.Floor((r.Height - diameter) / 2 + screen.Top + r.Top);
                        return new Rect(left, topmost, diameter, diameter);
                    }

            }
            {
                // This centring path handles Center and any value not matched above.
                var left = Math.Floor((r.Width - diameter) / 2 + screen.Left + r.Left);
                var topmost = Math.Floor((r.Height - diameter) / 2 + screen.Top + r.Top);
                return new Rect(left, topmost, diameter, diameter);
            }
        }

        /// <summary>
        /// Picks 0, 1 or 2 with nearly equal odds, and 0 means Center. When horizontal is true the
        /// result is Left or Right; otherwise it is Top or Bottom.
        /// </summary>
        private QrAlign GetRandAlign(bool horizontal)
        {
            var direction = rnd.Next(0, 1000000) % 3;
            if (horizontal)
            {
                switch (direction)
                {
                    case 1: return QrAlign.Left;
                    case 2: return QrAlign.Right;
                }
                return QrAlign.Center;
            }
            switch (direction)
            {
                case 1: return QrAlign.Top;
                case 2: return QrAlign.Bottom;
            }
            return QrAlign.Center;
        }

        /// <summary>
        /// Mirrors an alignment; Center stays Center.
        /// </summary>
        private QrAlign GetOppositeAlign(QrAlign align)
        {
            switch (align)
            {
                case QrAlign.Center: return QrAlign.Center;
                case QrAlign.Left: return QrAlign.Right;
                case QrAlign.Right: return QrAlign.Left;
                case QrAlign.Top: return QrAlign.Bottom;
                case QrAlign.Bottom: return QrAlign.Top;
            }
            return QrAlign.Center;
        }

        /// <summary>
        /// Handles counts 1 to 5; any other count, including 0, returns an empty array.
        /// </summary>
        internal Rect[] GetLayout(Rect screen, int count)
        {
            var rects = new List<Rect>();
            switch (count)
            {
                case 1:
                    rects.Add(GetSquare(screen, new Rect(0, 0, screen.Width, screen.Height), QrAlign.Center));
                    break;
                case 2:
                    // A wide screen is split into left and right halves that are taller than they
                    // are wide, so the squares shift vertically. Opposite alignments put one high
                    // and one low, or centre both.
                    if (screen.Width > screen.Height)
                    {
                        var firstAlign = GetRandAlign(false);
                        var secondAlign = GetOppositeAlign(firstAlign);
                        rects.Add(GetSquare(screen, new Rect(0, 0, screen.Width / 2, screen.Height), firstAlign));
                        rects.Add(GetSquare(screen, new Rect(screen.Width / 2, 0, screen.Width / 2, screen.Height), secondAlign));
                    }
                    else
                    {
                        var firstAlign = GetRandAlign(true);
                        var secondAlign = GetOppositeAlign(firstAlign);
                        rects.Add(GetSquare(screen, new Rect(0, 0, screen.Width, screen.Height / 2), firstAlign));
                        rects.Add(GetSquare(screen, new Rect(0, screen.Height / 2, screen.Width, screen.Height / 2), secondAlign));
                    }
                    break;
                case 3:
                    if (screen.Width > screen.Height)
                    {
                        // If the middle square is off centre, both outer squares take the opposite
                        // side, giving a zigzag. If it is centred, each outer square gets its own
                        // random alignment.
                        var midAlign = GetRandAlign(false);
                        QrAlign lastAlign;
                        QrAlign firstAlign;
                        if (midAlign != QrAlign.Center)
                        {
                            firstAlign = GetOppositeAlign(midAlign);
                            lastAlign = firstAlign;
                        }
                        else
                        {
                            firstAlign = GetRandAlign(false);
                            lastAlign = GetRandAlign(false);
                        }
                        rects.Add(GetSquare(screen, new Rect(0, 0, screen.Width / 3, screen.Height), firstAlign));
                        rects.Add(GetSquare(screen, new Rect(screen.Width / 3, 0, screen.Width / 3, screen.Height), midAlign));
                        rects.Add(GetSquare(screen, new Rect(2 * screen.Width / 3, 0, screen.Width / 3, screen.Height), lastAlign));
                    }
                    else
                    {
                        var midAlign = GetRandAlign(true);
                        QrAlign lastAlign;
                        QrAlign firstAlign;
                        if (midAlign != QrAlign.Center)
                        {
                            firstAlign = GetOppositeAlign(midAlign);
                            lastAlign = firstAlign;
                        }
                        else
                        {
                            firstAlign = GetRandAlign(true);
                            lastAlign = GetRandAlign(true);
                        }
                        rects.Add(GetSquare(screen, new Rect(0, 0, screen.Width, screen.Height / 3), firstAlign));
                        rects.Add(GetSquare(screen, new Rect(0, screen.Height / 3, screen.Width, screen.Height / 3), midAlign));
                        rects.Add(GetSquare(screen, new Rect(0, 2 * screen.Height / 3, screen.Width, screen.Height / 3), lastAlign));
                    }
                    break;
                case 4:
                    // Quadrants in the order top-left, top-right, bottom-left, bottom-right, each
                    // square centred.
                    rects.Add(GetSquare(screen, new Rect(0, 0, screen.Width / 2, screen.Height / 2), QrAlign.Center));
                    rects.Add(GetSquare(screen, new Rect(screen.Width / 2, 0, screen.Width / 2, screen.Height / 2), QrAlign.Center));
                    rects.Add(GetSquare(screen, new Rect(0, screen.Height / 2, screen.Width / 2, screen.Height / 2), QrAlign.Center));
                    rects.Add(GetSquare(screen, new Rect(screen.Width / 2, screen.Height / 2, screen.Width / 2, screen.Height /2), QrAlign.Center));
                    break;
                case 5:
                    // Five codes use thirds across the width. The outer thirds are split into a top
                    // half and a bottom half with a square each, and the middle third holds one
                    // centred square.
                    rects.Add(GetSquare(screen, new Rect(0, 0, screen.Width / 3, screen.Height / 2), QrAlign.Top));
                    // The list order is top-left, top-right, centre, bottom-left, bottom-right,
                    // and this is the order in which SceneOpen assigns codes.
                    rects.Add(GetSquare(screen, new Rect(2 * screen.Width / 3, 0, screen.Width / 3, screen.Height / 2), QrAlign.Top));
                    rects.Add(GetSquare(screen, new Rect(screen.Width / 3, 0, screen.Width / 3, screen.Height), QrAlign.Center));
                    rects.Add(GetSquare(screen, new Rect(0, screen.Height / 2, screen.Width / 3, screen.Height / 2), QrAlign.Bottom));
                    rects.Add(GetSquare(screen, new Rect(2 * screen.Width / 3, screen.Height / 2, screen.Width / 3, screen.Height / 2), QrAlign.Bottom));
                    break;
            }
            return rects.ToArray();
        }

        internal void SceneOpen(WF.Screen s, SceneArg arg)
        {
            // A null screen keeps the screen from the previous call, so the first call must pass
            // one.
            if (s != null)
            {
                screen = s;
            }

            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                scaleFactor = 96.0f / g.DpiX;
            }

            this.Left = screen.Bounds.X * scaleFactor;
            this.Top = screen.Bounds.Y * scaleFactor;
            this.Width = screen.Bounds.Width * scaleFactor;
            this.Height = screen.Bounds.Height * scaleFactor;

            // Every screen goes black; the codes show once, on the primary screen's window.
            QrScreen.Children.Clear();
            var count = 0;
            // Windows on other screens keep a count of 0, so GetLayout returns nothing and the
            // window stays plain black.
            if (arg.QrCodes != null && screen.Primary)
            {
                count = arg.QrCodes.Count;
            }

            // The rects are margins inside this window, so the layout starts at 0,0.
            var rects = GetLayout(new Rect(0, 0, this.Width, this.Height), count);
            // For counts 1 to 5 the layout has exactly one rect per code, so rects[pos] lines up
            // with each QrTimer in the list. Larger counts produce an empty layout and skip
            // placement.
            if (rects != null && rects.Length > 0)
            {
                var pos = 0;
                foreach (QrTimer qr in arg.QrCodes)
                {
                    var rect = rects[pos];
                    // Left and Top alignment makes the margin an absolute offset inside the
                    // window, so each control sits exactly on its square.
                    qr.HorizontalAlignment = HorizontalAlignment.Left;
                    qr.VerticalAlignment = VerticalAlignment.Top;
                    qr.Margin = new Thickness(rect.Left, rect.Top, 0, 0);
                    qr.Width = rect.Width;
                    qr.Height = rect.Height;
                    qr.Refresh();
                    QrScreen.Children.Add(qr);
                    pos++;
                }
            }

            this.opened = true;

            this.Visibility = Visibility.Visible;

            EnableCursor(false);
        }

        #region IDisposable Support
        private bool disposedValue = false;
        /// <summary>
        /// Only records that disposal happened; later calls do nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
