/*
 * Draws notes in ink on a nearly transparent, topmost window that covers one screen. Input comes
 * from the mouse or from the pointing device's position on each scene refresh. SceneOpen sizes the
 * window to its screen in DPI-scaled units, loads the pen settings and switches the canvas to ink.
 * SceneDrawStart then begins a stroke or an erase at the pointer, and SceneRefresh (device) or
 * OnMouseMove (mouse) extends it. The mouseDraw flag picks which of the two adds points. Closing
 * only hides the window; SceneClose clears canvas children but keeps strokes, while SceneClear
 * removes the strokes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Drawing;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Interop;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Utils = RenlaVia.Utils;
using Model = RenlaVia.Model;
using Device = RenlaVia.Device;
using EditMode = RenlaVia.Model.EditMode;

namespace Presenter
{
    /// <summary>
    /// Inkmark.xaml 的交互逻辑
    /// </summary>
    public partial class Inkmark : Window, IDisposable
    {
        /// <summary>
        /// True between SceneOpen and SceneClose; SceneRefresh does nothing while it is false.
        /// </summary>
        private bool opened;
        /// <summary>
        /// Set from SceneDrawStart's argument and cleared when the left button is released. While
        /// it is true, mouse moves extend the drawing and device ticks do not.
        /// </summary>
        private bool mouseDraw;
        /// <summary>
        /// Holds the screen from the last non-null SceneOpen argument, so a reopen with null reuses
        /// it.
        /// </summary>
        private Screen screen;
        private DrawingAttributes drawingAttributes;

        private bool disposedValue;

        /// <summary>
        /// This is 96 divided by the system DPI; device pixels are multiplied by it to get window
        /// units and divided by it to go back. At 144 DPI it is about 0.667.
        /// </summary>
        private double scaleFactor = 1;

        /// <summary>
        /// Ink makes SceneDrawStart begin a stroke; Rubber makes it erase strokes under the
        /// pointer.
        /// </summary>
        private EditMode annotationEditMode = EditMode.Ink;
        /// <summary>
        /// The stroke being extended; it is null until the first ink start on the canvas.
        /// </summary>
        private Stroke annotationStroke;
        /// <summary>
        /// After a rubber start it holds the start point. Each later rubber step adds one point,
        /// erases along the points held and then starts an empty list.
        /// </summary>
        private List<Point> annotationRubberPoints;

        internal Inkmark()
        {
            InitializeComponent();

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Alpha 1 rather than 0 keeps the layered window hit-testable, so it gets mouse input
            // while looking transparent.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));

            Left = 0;
            Top = 0;
            // The window has zero size until SceneOpen applies the screen bounds.
            Width = 0;
            Height = 0;
            Topmost = true;
            ShowInTaskbar = false;

            Visibility = Visibility.Hidden;
            opened = false;

            this.Loaded += OnWinLoaded;
        }

        void OnWinLoaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper hwnd = new WindowInteropHelper(this);
            // Adding WS_EX_TOOLWINDOW once the native handle exists keeps the window out of the
            // Alt+Tab list.
            int style = Utils.NativeMethods.GetWindowLong(hwnd.Handle, Utils.NativeMethods.GWL_EXSTYLE);
            style |= Utils.NativeMethods.WS_EX_TOOLWINDOW;
            Utils.NativeMethods.SetWindowLong(hwnd.Handle, Utils.NativeMethods.GWL_EXSTYLE, style);
        }

        /// <summary>
        /// ShowCursor moves a display counter and returns its new value; the cursor shows while the
        /// counter is at least 0. Each pass may call it twice. Example with the counter at -3 and
        /// enable true: the calls return -2 and -1, then the next pass returns 0 and breaks. The
        /// 100-pass cap bounds the loop.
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

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true; // 取消关闭事件，仅隐藏。
            base.OnClosing(e);
        }

        /// <summary>
        /// Acts only when open. Child elements are removed, but the strokes stay and show again on
        /// the next SceneOpen.
        /// </summary>
        internal void SceneClose()
        {
            if (opened)
            {
                opened = false;
                Width = 0;
                Height = 0;
                Visibility = Visibility.Hidden;
                inkCanvas.Children.Clear();
            }
        }

        /// <summary>
        /// Read from local config on every call, so a settings change applies from the next
        /// DrawingAttributeRefresh.
        /// </summary>
        double InkWidth()
        {
            return Utils.LocalConfig.AnnotationPenWidth();
        }

        /// <summary>
        /// Returns 0 for plain pen mode (AnnotationMode 0); otherwise it returns the highlighter
        /// alpha from settings.
        /// </summary>
        byte InkAlpha()
        {
            if (Utils.LocalConfig.AnnotationMode == 0)
            {
                return 0;
            }
            return Utils.LocalConfig.Settings.Annotation.Highlighter.Alpha;
        }

        /// <summary>
        /// Changes the canvas's own DefaultDrawingAttributes object after the first call; each
        /// stroke takes its own copy, so later edits here reach only new strokes.
        /// </summary>
        void DrawingAttributeRefresh()
        {
            if (drawingAttributes == null)
            {
                drawingAttributes = inkCanvas.DefaultDrawingAttributes;
            }
            drawingAttributes.Color = Utils.LocalConfig.AnnotationPenColor();

            // A non-zero alpha selects the highlighter; a configured highlighter alpha of 0 also
            // falls through to the plain pen.
            byte alpha = InkAlpha();
            if (alpha != 0)
            {
                drawingAttributes.Height = InkWidth();
                drawingAttributes.Width = InkWidth();
                byte r = drawingAttributes.Color.R;
                byte g = drawingAttributes.Color.G;
                byte b = drawingAttributes.Color.B;

                // Only the alpha is replaced and RGB keep the configured pen color; for example,
                // alpha 128 with pure red gives ARGB 128,255,0,0.
                drawingAttributes.Color = Color.FromArgb(alpha, r, g, b);
                drawingAttributes.IsHighlighter = true; // 必须
                inkCanvas.DefaultDrawingAttributes.IsHighlighter = true; // 必须
            }
            else
            {
                drawingAttributes.Height = InkWidth();
                drawingAttributes.Width = InkWidth();
                drawingAttributes.IsHighlighter = false; // 必须
                inkCanvas.DefaultDrawingAttributes.IsHighlighter = false; // 必须
            }
        }

        internal void SceneOpen(Screen s)
        {
            // A null screen keeps the one from an earlier call, so the first call must pass a
            // screen, since screen.Bounds is read below.
            if (s != null)
            {
                screen = s;
            }

            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // The DPI is read from the desktop device context and is the same for every
                // screen. At 120 DPI the factor is 0.8, so a 1920-pixel-wide screen becomes 1536
                // window units.
                scaleFactor = 96 / g.DpiX;
            }

            Left = screen.Bounds.X * scaleFactor;
            Top = screen.Bounds.Y * scaleFactor;
            Width = screen.Bounds.Width * scaleFactor;
            Height = screen.Bounds.Height * scaleFactor;

            // The canvas matches the window, so the hit test in SceneDrawStart can find it
            // anywhere on the screen.
            inkCanvas.Width = Width;
            inkCanvas.Height = Height;


            opened = true;
            Visibility = Visibility.Visible;

            // The attributes are refreshed on every open, so config changes since the last open
            // reach the strokes that follow.
            DrawingAttributeRefresh();

            inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
            
            Utils.NativeMethods.POINT curPos;
            Utils.NativeMethods.GetCursorPos(out curPos);
            Utils.NativeMethods.SetCursorPos(curPos.X + 1, curPos.Y);
        }

        /// <summary>
        /// The screen argument is not read; only this window's strokes and children are cleared.
        /// </summary>
        internal void SceneClear(Screen s)
        {
            inkCanvas.Strokes.Clear();
            inkCanvas.Children.Clear();
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the nearest ancestor of type
        /// T, or null at the root. The starting element itself is not tested.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;

            T parentEle = parent as T;
            if (parentEle != null)
                return parentEle;

            return FindVisualParent<T>(parent);
        }
        /// <summary>
        /// Works only when the pointer is over this window's InkCanvas. If the hit test misses, or
        /// the hit visual has no InkCanvas ancestor, it returns before mouseDraw changes.
        /// </summary>
        internal void SceneDrawStart(bool byMouse = false)
        {
            Point pt = Mouse.GetPosition(this);
            HitTestResult hitResult = VisualTreeHelper.HitTest(this, pt);
            if (hitResult == null || hitResult.VisualHit == null)
            {
                return;
            }

            InkCanvas drawingObj = FindVisualParent<InkCanvas>(hitResult.VisualHit);
            if (drawingObj == null)
            {
                return;
            }

            if (annotationEditMode == EditMode.Ink)
            {
                Point point = Mouse.GetPosition(this);
                // A one-point stroke is added at once, so the start point shows before any
                // movement.
                annotationStroke = new Stroke(new StylusPointCollection(new Point[]{new Point(point.X, point.Y)}));
                // Each stroke gets its own clone, so later changes to the default attributes leave
                // earlier strokes as they are.
                annotationStroke.DrawingAttributes = drawingAttributes.Clone();
                drawingObj.Strokes.Add(annotationStroke);
            }
            else
            {
                // The start uses a 20x20 ellipse; later rubber steps use the 20x20 rectangle from
                // GetAnnotationRubberStylus.
                StylusShape shape = new EllipseStylusShape(20, 20);
                Point point = Mouse.GetPosition(this);
                annotationRubberPoints = new List<Point>();
                annotationRubberPoints.Add(point);
                inkCanvas.Strokes.Erase(annotationRubberPoints, shape);
            }

            // This is set last, so an early return above leaves the previous mode in place.
            mouseDraw = byMouse;
        }

        private StylusShape GetAnnotationRubberStylus()
        {
            return new RectangleStylusShape(20, 20);
        }

        /// <summary>
        /// Runs on every refresh tick. It turns the device spot into window units, moves the system
        /// cursor there when the spot lies inside this window, and extends the current stroke or
        /// erase while the device reports drawing and the mouse is not drawing.
        /// </summary>
        internal void SceneRefresh(object sender, EventArgs e)
        {
            // e must be a Model.RefreshArg; another EventArgs type throws here, even while the
            // window is closed.
            Model.RefreshArg arg = (Model.RefreshArg)e;
            if (opened)
            {
                double scale = 1;
                Point point = Device.DeviceHid.SpotPosition(ref scale);
                // Example with Left 1536, scaleFactor 0.8, scale 1 and a spot at X 2000: local X
                // is 464, and the cursor is set to (464 + 1536) / 0.8 = 2500 pixels.
                point.X -= Left;
                point.Y -= Top;

                Point newPoint = new Point(point.X / scale, point.Y / scale);

                Rect rect = new Rect(0, 0, Width, Height);
                // The cursor moves only while DeviceHid.IsEvalOpen() is false and the spot lies on
                // this window, so each screen's window moves it only over its own area.
                if (!Device.DeviceHid.IsEvalOpen() && rect.Contains(newPoint))
                {
                    if (Utils.NativeMethods.SetCursorPos(
                        (int)((newPoint.X + Left) / scaleFactor),
                        (int)((newPoint.Y + Top) / scaleFactor)) == 0)
                    {
                        Activate();
                    }
                }

                if (arg.Drawing && !mouseDraw)
                {
                    if (annotationEditMode == EditMode.Rubber)
                    {
                        // The point comes from Mouse.GetPosition, not from newPoint.
                        Point point2 = Mouse.GetPosition(this);
                        annotationRubberPoints.Add(point2);
                        inkCanvas.Strokes.Erase(annotationRubberPoints, GetAnnotationRubberStylus());
                        annotationRubberPoints = new List<Point>();
                    }
                    else if (annotationEditMode == EditMode.Ink)
                    {
                        // This stays null until SceneDrawStart has begun an ink stroke on the
                        // canvas.
                        if (annotationStroke != null)
                        {
                            Point point2 = Mouse.GetPosition(this);
                            annotationStroke.StylusPoints.Add(new StylusPoint(point2.X, point2.Y));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the device branch of SceneRefresh for mouse drags. It acts only after a
        /// left-button SceneDrawStart(true) that hit the canvas, and until the button is released.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!mouseDraw)
            {
                return;
            }
            if (annotationEditMode == EditMode.Rubber)
            {
                Point point = Mouse.GetPosition(this);
                annotationRubberPoints.Add(point);
                inkCanvas.Strokes.Erase(annotationRubberPoints, GetAnnotationRubberStylus());
                annotationRubberPoints = new List<Point>();
            }
            else if (annotationEditMode == EditMode.Ink)
            {
                if (annotationStroke != null)
                {
                    Point point = Mouse.GetPosition(this);
                    annotationStroke.StylusPoints.Add(new StylusPoint(point.X, point.Y));
                }
            }
        }

        private void OnMouseLButtonDown(object sender, MouseButtonEventArgs e)
        {
            SceneDrawStart(true);
        }

        private void OnMouseLButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends mouse drawing; annotationStroke stays set, and device ticks can extend it
            // again.
            mouseDraw = false;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
        }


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
    }

}
