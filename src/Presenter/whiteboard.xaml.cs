/*
 * Full-screen ink overlay for one screen that collects strokes from the mouse or from the device's
 * spot. SceneOpen sizes the window and its InkCanvas, sets the background and pen attributes and
 * nudges the cursor. SceneDrawStart hit-tests the cursor and either starts a Stroke or erases at
 * that point; later points come from OnMouseMove when the mouse started the gesture (mouseDraw),
 * or from SceneRefresh when RefreshArg.Drawing is set. whiteboardEditMode chooses ink or rubber,
 * and whiteboardStroke and whiteboardRubberPoints carry the current gesture from one call to the
 * next. The window is hidden, never closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using RenlaVia.Device;
using RenlaVia.Utils;
using EditMode = RenlaVia.Model.EditMode;
using RefreshArg = RenlaVia.Model.RefreshArg;
using Screen = System.Windows.Forms.Screen;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;


namespace Presenter
{

    public partial class Whiteboard : IDisposable
    {
        /// <summary>
        /// Set at the end of SceneOpen and cleared by SceneClose; SceneRefresh does nothing while
        /// it is false.
        /// </summary>
        private bool opened = false;

        /// <summary>
        /// True from a mouse-started gesture until the left button is released; it makes
        /// OnMouseMove feed points and makes SceneRefresh skip drawing.
        /// </summary>
        private bool mouseDraw = false;

        /// <summary>
        /// 96 / DpiX; it converts screen pixels to WPF units and, by division, back.
        /// </summary>
        private double scaleFactor = 1;

        private Screen screen = null;

        private EditMode whiteboardEditMode = EditMode.Ink;

        /// <summary>
        /// After the first refresh this is the same object as the canvas defaults; each stroke gets
        /// a clone in SceneDrawStart.
        /// </summary>
        private DrawingAttributes drawingAttributes = null;

        /// <summary>
        /// Stroke in progress; it is already in the canvas, so appending points redraws it in
        /// place.
        /// </summary>
        private Stroke whiteboardStroke = null;

        /// <summary>
        /// Null until a rubber gesture starts; replaced by a new list after every erase.
        /// </summary>
        private List<Point> whiteboardRubberPoints = null;

        #region "Window Init"

        internal Whiteboard()
        {
            InitializeComponent();

            WindowStyle = WindowStyle.None;

            AllowsTransparency = true;
            // Alpha 1 keeps the transparent window hit-testable for mouse input.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));

            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;

            Topmost = true;
            ShowInTaskbar = false;

            Visibility = Visibility.Hidden;

            opened = false;

            Loaded += OnWinLoaded;
        }

        private void OnWinLoaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            // Adds WS_EX_TOOLWINDOW once a native handle exists, keeping the window out of
            // Alt+Tab.
            var exStyle = NativeMethods.GetWindowLong(helper.Handle, (int)NativeMethods.GetWindowLongFields.GWL_EXSTYLE);
            exStyle |= (int)NativeMethods.WindowStylesEx.WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(helper.Handle, (int)NativeMethods.GetWindowLongFields.GWL_EXSTYLE, exStyle);
        }

        // 禁/启光标
        private void EnableCursor(bool enable)
        {
            // ShowCursor's counter shows the cursor at 0 or more; each pass calls it twice, and
            // 100 passes cap the loop.
            var t = 100;
            if (enable)
            {
                while (t-- > 0 && (NativeMethods.ShowCursor(1) < 0))
                {
                    NativeMethods.ShowCursor(1);
                }
            }
            else
            {
                while (t-- > 0 && (NativeMethods.ShowCursor(0) >= 0))
                {
                    NativeMethods.ShowCursor(0);
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling keeps the instance for reuse; SceneClose hides it instead.
            e.Cancel = true;
            base.OnClosing(e);
        }

        #endregion

        #region "Scene"

        /// <summary>
        /// 白板关
        /// </summary>
        internal void SceneClose()
        {
            // Child elements are cleared but Strokes are not, so ink survives a close and reopen;
            // SceneClear removes both.
            if (!opened) return;
            opened = false;
            Width = 0;
            Height = 0;
            Visibility = Visibility.Hidden;
            inkCanvas.Children.Clear();
        }

        private double InkWidth()
        {
            return LocalConfig.WhiteboardPenWidth();
        }

        byte InkAlpha()
        {
            // 0 stands for a normal pen; any other value is the highlighter alpha from the
            // settings, and DrawingAttributeRefresh treats nonzero as highlighter mode.
            if (LocalConfig.WhiteboardMode == 0)
            {
                return 0;
            }
            else
            {
                return LocalConfig.Settings.Whiteboard.Highlighter.Alpha;
            }
        }

        private void DrawingAttributeRefresh()
        {
            if (drawingAttributes == null)
            {
                // The canvas defaults are shared, not copied; each stroke takes its own copy, so
                // later changes reach only new strokes.
                drawingAttributes = inkCanvas.DefaultDrawingAttributes;
            }
           
            // Re-read on each refresh so that settings changes reach the next stroke.
            drawingAttributes.Color = LocalConfig.WhiteboardPenColor();

            var alpha = InkAlpha();
            // For example, an alpha of 128 with a red pen gives a half-transparent red highlighter
            // of the configured width.
            if (alpha != 0)
            {
                drawingAttributes.Height = InkWidth();
                drawingAttributes.Width = InkWidth();
                var r = drawingAttributes.Color.R;
                var g = drawingAttributes.Color.G;
                var b = drawingAttributes.Color.B;
                // Only the alpha is swapped in; the RGB values stay from the whiteboard pen color
                // set above.
                drawingAttributes.Color = Color.FromArgb(alpha, r, g, b);
                drawingAttributes.IsHighlighter = true;
                inkCanvas.DefaultDrawingAttributes.IsHighlighter = true;
            }
            else
            {
                drawingAttributes.Height = InkWidth();
                drawingAttributes.Width = InkWidth();
                drawingAttributes.IsHighlighter = false;
                inkCanvas.DefaultDrawingAttributes.IsHighlighter = false;
            }
        }

        /// <summary>
        /// 白板打开
        /// </summary>
        /// <param name="s"></param>
        internal void SceneOpen(Screen s)
        {
            // A null screen reuses the last one; if there never was one, the call only logs and
            // the window stays hidden.
            if (s != null)
            {
                screen = s;
            }
            if (screen == null)
            {
                Trace.WriteLine("场景打开错误： 无屏幕信息");
                return;
            }

            /*2019-07-08 解决屏幕缩放比不准确,WPF获取缩放比*/
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                scaleFactor = 96.0 / graphics.DpiX;
            }

            // Pixel bounds times scaleFactor give WPF units for the window position and size.
            Left = screen.Bounds.X * scaleFactor;
            Top = screen.Bounds.Y * scaleFactor;
            Width = screen.Bounds.Width * scaleFactor;
            Height = screen.Bounds.Height * scaleFactor;

            // The canvas is sized to match the window so the whole screen can take ink.
            inkCanvas.Width = Width;
            inkCanvas.Height = Height;
            inkCanvas.Background = new SolidColorBrush(LocalConfig.WhiteboardBackgroundColor());

            // Runs on every open, so pen color, width and highlighter settings apply from this
            // open on.
            DrawingAttributeRefresh();
            inkCanvas.EditingMode = InkCanvasEditingMode.Ink;

            opened = true;

            Visibility = Visibility.Visible;

            // 解决正常状态下，打开白板后，白板和Laser必须移动才能拿到激光笔信号的问题
            NativeMethods.GetCursorPos(out NativeMethods.POINT p);
            // The cursor stays one pixel to the right of where it was.
            NativeMethods.SetCursorPos(p.X+1, p.Y);
        }

        /// <summary>
        /// 清除当前屏幕批注
        /// </summary>
        /// <param name="s"></param>
        internal void SceneClear(Screen s)
        {
            // The screen argument is not used; strokes and child elements are both removed.
            inkCanvas.Strokes.Clear();
            inkCanvas.Children.Clear();
        }

        #endregion

        #region "SceneDraw"

        /// <summary>
        /// Walks up the visual tree recursively from the child's parent and returns the first
        /// ancestor of type T, or null at the root; the child itself is never checked.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null) return null;

            var parent = parentObject as T;
            return parent ?? FindVisualParent<T>(parentObject);
        }

        internal void SceneDrawStart(bool byMouse = false)
        {
            // Uses the mouse position even for device input, because SceneRefresh has already
            // moved the cursor to the spot.
            var pt = Mouse.GetPosition(this);
            var hitTestResults = VisualTreeHelper.HitTest(this, pt);
            if (hitTestResults == null || hitTestResults.VisualHit == null) return;
            var ink = FindVisualParent<InkCanvas>(hitTestResults.VisualHit);
            // Outside an InkCanvas nothing changes, mouseDraw included.
            if (ink == null) return;

            if (whiteboardEditMode == EditMode.Ink)
            {
                //*2019-07-09 解决因缩放比导致鼠标绘制位置偏移*/
                var point = Mouse.GetPosition(this);
                // The stroke starts with a single point; it gets a clone of the attributes so that
                // later refreshes leave it unchanged.
                whiteboardStroke = new Stroke(new StylusPointCollection(new[] { new Point(point.X, point.Y) }));
                whiteboardStroke.DrawingAttributes = drawingAttributes.Clone();
                ink.Strokes.Add(whiteboardStroke);
            }
            else
            {
                // The first erase uses a 20x20 ellipse, while later erases use the 20x20 rectangle
                // from GetAnnotationRubberStylus.
                var stylus = new EllipseStylusShape(20, 20);
                /*2019-07-09 解决因缩放比导致鼠标绘制位置偏移*/
                var point = Mouse.GetPosition(this);
                whiteboardRubberPoints = new List<Point> { point };

                inkCanvas.Strokes.Erase(whiteboardRubberPoints, stylus);
            }
            // Set last, so a gesture rejected by the hit test leaves the mode unchanged.
            mouseDraw = byMouse;
        }

        // 笔记擦除  AnnotationRubberEraser
        StylusShape GetAnnotationRubberStylus()
        {
            return new RectangleStylusShape(20, 20);
        }

        internal void SceneRefresh(object sender, EventArgs e)
        {
            // A direct cast: any argument that is not a RefreshArg throws InvalidCastException.
            var arg = (RefreshArg)e;
            if (opened)
            {
                double factor = 1;
                var pt = DeviceHid.SpotPosition(ref factor);

                /*调整光标位置*/
                pt.X -= Left;
                pt.Y -= Top;

                /*解决光标位置显示错位问题*/
                var p = new Point(pt.X / factor, pt.Y / factor);
                var rt = new Rect(0, 0, Width, Height);
                // Cursor following is skipped while DeviceHid.IsEvalOpen() is true; Activate runs
                // only when SetCursorPos returns 0.
                if (!DeviceHid.IsEvalOpen() && rt.Contains(p) &&
                    NativeMethods.SetCursorPos((int)((p.X + Left) / scaleFactor), (int)((p.Y + Top) / scaleFactor)) == 0)
                {
                    Activate();
                }
                // Device points are added only when the device reports drawing and no mouse
                // gesture is active.
                if (arg.Drawing && !mouseDraw)
                {
                    if (whiteboardEditMode == EditMode.Rubber)
                    {
                        //*2019-07-09 解决因缩放比导致鼠标绘制位置偏移*/
                       var point = Mouse.GetPosition(this);
                       // The list still holds the start point on the first pass, so that erase
                       // covers the segment; after the reset each later erase covers only the
                       // newest point.
                       whiteboardRubberPoints.Add(point);
                        inkCanvas.Strokes.Erase(whiteboardRubberPoints, GetAnnotationRubberStylus());                        

                        whiteboardRubberPoints = new List<Point>();
                    }
                    else if (whiteboardEditMode == EditMode.Ink && whiteboardStroke != null)
                    {
                        //其实这覆盖SceneDrawStart() 绘制代码就可以了。利用解决SceneDrawStart，SceneRefresh中线条重合的办法
                        var point = Mouse.GetPosition(this);                        
                        // Appending to the live stroke extends the line on screen at once.
                        whiteboardStroke.StylusPoints.Add(new StylusPoint(point.X, point.Y));
                    }
                }
            }
        }
        // MouseMove状态中进行绘制

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Only mouse-started gestures are continued here; device gestures go through
            // SceneRefresh.
            if (!mouseDraw)
            {
                return;
            }

            if (whiteboardEditMode == EditMode.Rubber)
            {
                /*2019-07-09 解决因缩放比导致鼠标绘制位置偏移*/
                var point = Mouse.GetPosition(this);
                whiteboardRubberPoints.Add(point);

                inkCanvas.Strokes.Erase(whiteboardRubberPoints, GetAnnotationRubberStylus());

                whiteboardRubberPoints = new List<Point>();
            }
            else if (whiteboardEditMode == EditMode.Ink && whiteboardStroke != null)
            {
                //*2019-07-09 解决因缩放比导致鼠标绘制位置偏移*/
                var point = Mouse.GetPosition(this);
                whiteboardStroke.StylusPoints.Add(new StylusPoint(point.X, point.Y));

            }
        }


        // 响应状态下，鼠标左键按下   MouseLeftButtonDown
        private void OnMouseLButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a gesture with byMouse set, so later points come from OnMouseMove.
            SceneDrawStart(true);

        }

        //响应状态下，鼠标左键抬起   MouseLeftButtonUp 
        private void OnMouseLButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only the flag is cleared; whiteboardStroke still refers to the finished stroke.
            mouseDraw = false;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
        }

        #endregion

        #region "IDisposable Support"

        private bool disposedValue = false;

        /// <summary>
        /// Only records that disposal happened; no resource is released, and later calls do
        /// nothing.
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
