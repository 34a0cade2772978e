using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Presenter.Controls;
using RenlaVia.Device;
using RenlaVia.Model;
using RenlaVia.Utils;
using Screen = System.Windows.Forms.Screen;

namespace Presenter
{
    /// <summary>
    /// The remote's in-app annotation (a transparent sheet over the screen) and whiteboard (a
    /// coloured board), with a tool bar and an overlay for the share QR codes. The remote's
    /// pointer, from DeviceHid, moves the cursor and draws or erases while the pen is down.
    /// </summary>
    public partial class InkWindow : Window
    {
        private Feature feature;
        private InnerApp openApp = InnerApp.None;
        private EditMode editMode = EditMode.Ink;
        private bool drawing;
        private Stroke stroke;
        private double scaleFactor = 1;
        private Point lastPointer;
        private readonly DispatcherTimer pointerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };

        internal InkWindow()
        {
            InitializeComponent();

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            Visibility = Visibility.Hidden;

            pointerTimer.Tick += OnPointerTick;
            Loaded += OnWinLoaded;
        }

        private void OnWinLoaded(object sender, RoutedEventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            var exStyle = NativeMethods.GetWindowLong(helper.Handle, NativeMethods.GWL_EXSTYLE);
            exStyle |= NativeMethods.WS_EX_TOOLWINDOW;
            NativeMethods.SetWindowLong(helper.Handle, NativeMethods.GWL_EXSTYLE, exStyle);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The window is reused: closing only hides it.
            e.Cancel = true;
            AppClose(InnerApp.None);
            base.OnClosing(e);
        }

        internal void SetFeature(Feature feature)
        {
            this.feature = feature;
        }

        /// <summary>
        /// Opens the app on the screen under the cursor, if the device's features include it.
        /// </summary>
        internal void AppOpen(InnerApp app)
        {
            if (feature == null ||
                (app == InnerApp.Annotation && !feature.AnnotationEnable()) ||
                (app == InnerApp.Writeboard && !feature.WhiteboardEnable()) ||
                app == InnerApp.None)
            {
                return;
            }
            AppClose(InnerApp.None);
            openApp = app;

            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                scaleFactor = 96.0 / graphics.DpiX;
            }
            var screen = Screen.FromPoint(System.Windows.Forms.Cursor.Position);
            Left = screen.Bounds.X * scaleFactor;
            Top = screen.Bounds.Y * scaleFactor;
            Width = screen.Bounds.Width * scaleFactor;
            Height = screen.Bounds.Height * scaleFactor;

            var attributes = new DrawingAttributes();
            if (app == InnerApp.Annotation)
            {
                // An alpha of 1 looks transparent yet still takes the mouse.
                inkCanvas.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
                attributes.Color = LocalConfig.AnnotationPenColor();
                attributes.Width = attributes.Height = LocalConfig.AnnotationPenWidth();
                attributes.IsHighlighter = LocalConfig.AnnotationMode != (uint)AnnotationMode.ANNOTATION_WATERCOLOUR_PEN;
                if (attributes.IsHighlighter)
                    attributes.Color = Color.FromArgb(LocalConfig.Settings.Annotation.Highlighter.Alpha, attributes.Color.R, attributes.Color.G, attributes.Color.B);
            }
            else
            {
                inkCanvas.Background = new SolidColorBrush(LocalConfig.WhiteboardBackgroundColor());
                attributes.Color = LocalConfig.WhiteboardPenColor();
                attributes.Width = attributes.Height = LocalConfig.WhiteboardPenWidth();
                attributes.IsHighlighter = LocalConfig.WhiteboardMode != (uint)WhiteboardPenMode.WHITEBOARD_WATERCOLOUR_PEN;
                if (attributes.IsHighlighter)
                    attributes.Color = Color.FromArgb(LocalConfig.Settings.Whiteboard.Highlighter.Alpha, attributes.Color.R, attributes.Color.G, attributes.Color.B);
            }
            inkCanvas.DefaultDrawingAttributes = attributes;
            SetEditMode(EditMode.Ink);

            Visibility = Visibility.Visible;
            Activate();
            (Application.Current as App)?.QrCodeRefresh();
            pointerTimer.Start();
        }

        /// <summary>
        /// Closes the app if it is the one open; None closes whatever is open.
        /// </summary>
        internal void AppClose(InnerApp app)
        {
            if (openApp == InnerApp.None || (app != InnerApp.None && app != openApp))
                return;
            openApp = InnerApp.None;
            pointerTimer.Stop();
            drawing = false;
            stroke = null;
            QrCodeClose();
            inkCanvas.Strokes.Clear();
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Pen down starts a stroke (or erases) at the pointer; pen up ends it.
        /// </summary>
        internal void AppDraw(bool drawing)
        {
            if (openApp == InnerApp.None)
                return;
            this.drawing = drawing;
            stroke = null;
            if (drawing)
                DrawAt(PointerPosition());
        }

        /// <summary>
        /// Clicks the tool bar button under the pointer.
        /// </summary>
        internal void AppClick(InnerApp app)
        {
            if (!IsOpen(app))
                return;
            var hit = InputHitTest(PointerPosition()) as DependencyObject;
            while (hit != null && !(hit is Button))
                hit = VisualTreeHelper.GetParent(hit);
            var button = hit as Button;
            if (button != null && button.IsEnabled)
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        internal void AppEraseClear(InnerApp app)
        {
            if (IsOpen(app))
                inkCanvas.Strokes.Clear();
        }

        internal void AppEraseRubber(InnerApp app)
        {
            if (IsOpen(app))
                SetEditMode(EditMode.Rubber);
        }

        internal void AppEraseInk(InnerApp app)
        {
            if (IsOpen(app))
                SetEditMode(EditMode.Ink);
        }

        /// <summary>
        /// Shows the QR codes over the app, side by side.
        /// </summary>
        internal void ShowQrCode(SceneArg arg)
        {
            if (openApp == InnerApp.None || arg.QrCodes == null || arg.QrCodes.Count == 0)
                return;
            panelQrCodes.Children.Clear();
            double size = Math.Min(Height / 2, Width / (arg.QrCodes.Count + 1));
            foreach (QrTimer qr in arg.QrCodes)
            {
                qr.Width = size;
                qr.Height = size;
                qr.Margin = new Thickness(size / 10);
                qr.Refresh();
                panelQrCodes.Children.Add(qr);
            }
            gridQrCode.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The QR button is usable only while there is a valid QR code to show.
        /// </summary>
        internal void QrCodeRefresh(bool hasValidQrCode)
        {
            buttonQrCode.IsEnabled = hasValidQrCode;
        }

        internal void QrCodeClose()
        {
            gridQrCode.Visibility = Visibility.Collapsed;
            panelQrCodes.Children.Clear();
        }

        private bool IsOpen(InnerApp app)
        {
            return openApp != InnerApp.None && (app == InnerApp.None || app == openApp);
        }

        private void SetEditMode(EditMode mode)
        {
            editMode = mode;
            stroke = null;
            inkCanvas.EditingMode = mode == EditMode.Ink ? InkCanvasEditingMode.Ink : InkCanvasEditingMode.EraseByPoint;
        }

        /// <summary>
        /// The remote's pointer in this window's coordinates.
        /// </summary>
        private Point PointerPosition()
        {
            double factor = 1;
            var pt = DeviceHid.SpotPosition(ref factor);
            return new Point((pt.X - Left) / factor, (pt.Y - Top) / factor);
        }

        private void OnPointerTick(object sender, EventArgs e)
        {
            // A still pointer leaves the mouse free and adds nothing to the stroke.
            var p = PointerPosition();
            if (p == lastPointer)
                return;
            lastPointer = p;
            // The simulated device follows the mouse already; a remote takes the cursor along.
            if (!DeviceHid.IsEvalOpen() && new Rect(0, 0, Width, Height).Contains(p))
                NativeMethods.SetCursorPos((int)((p.X + Left) / scaleFactor), (int)((p.Y + Top) / scaleFactor));
            if (drawing)
                DrawAt(p);
        }

        private void DrawAt(Point p)
        {
            if (editMode == EditMode.Rubber)
            {
                int size = LocalConfig.Settings.Whiteboard.EraserSize;
                inkCanvas.Strokes.Erase(new[] { p }, new RectangleStylusShape(size, size));
            }
            else if (stroke == null)
            {
                stroke = new Stroke(new StylusPointCollection(new[] { p }), inkCanvas.DefaultDrawingAttributes.Clone());
                inkCanvas.Strokes.Add(stroke);
            }
            else
            {
                stroke.StylusPoints.Add(new StylusPoint(p.X, p.Y));
            }
        }

        private void OnPenClick(object sender, RoutedEventArgs e)
        {
            SetEditMode(EditMode.Ink);
        }

        private void OnRubberClick(object sender, RoutedEventArgs e)
        {
            SetEditMode(EditMode.Rubber);
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            inkCanvas.Strokes.Clear();
        }

        private void OnQrCodeClick(object sender, RoutedEventArgs e)
        {
            (Application.Current as App)?.ShowQrCodeInWhiteboard();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // The remote leaves the app too, so its next app key opens one again.
            DeviceHid.AppInnerQuit(openApp);
            AppClose(InnerApp.None);
        }
    }
}
