/*
 * Runs the application's main settings window. The constructor builds and localizes the UI, shows
 * a version label taken from the assembly version, and wires link and slider handlers so a setting
 * is applied when the mouse is released. When the window has loaded, a Win32 message hook is
 * added. Through it, device-change broadcasts and a private reopen message reach WndProc. Timer
 * labels, tooltips and numeric boxes are switched between one-shot and cycle modes according to
 * the locally stored timer mode.
 */
namespace Presenter
{
    using RenlaVia.Device;
    using RenlaVia.Model;
    using RenlaVia.Utils;
    using CSCore;
    using CSCore.CoreAudioAPI;
    using CSCore.MediaFoundation;
    using CSCore.SoundIn;
    using CSCore.SoundOut;
    using Presenter.Controls;
    using System;
    using System.Diagnostics;
    using System.Media;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        // OS constants for device detection

        internal const int WM_DEVICECHANGE = 537;
        /// <summary>
        /// These are the standard Win32 device-change event codes, carried in wParam of
        /// WM_DEVICECHANGE: 0x8000 for arrival and 0x8004 for removal complete.
        /// </summary>
        internal const int DBT_DEVICEARRIVAL = 32768;
        internal const int DBT_DEVICEREMOVECOMPLETE = 32772;

        private string vender = "RenlaVia";
        private string model = "T100";
        private string lastDeviceId = "";

        private bool reconfiguration = true;
        /// <summary>
        /// Each scene mode is a single bit, so several can be combined in one byte; for example,
        /// laser plus magnifier is 0x1 | 0x4 = 0x5.
        /// </summary>
        private const byte SCENE_MODE_LASER = 0x1;
        private const byte SCENE_MODE_SPOTLIGHT = 0x2;
        private const byte SCENE_MODE_MAGNIFIER = 0x4;
        private const byte SCENE_MODE_INKMARK = 0x8;
        private const byte SCENE_MODE_WHITEBOARD = 0x10;

        private DispatcherTimer timerAntiLoss;
        private string appVersion;
        private ToolTip tooltipHelp;

        /// <summary>
        /// This value is in the WM_USER range (0x0400 and above), so it cannot clash with system
        /// messages; WndProc treats it as a request to reopen the application.
        /// </summary>
        internal const int WM_Visible_Wnd_IN = 0x0402;

        /// <summary>
        /// These CSCore objects handle audio capture, playback and Media Foundation encoding; as
        /// reference fields they are null until assigned.
        /// </summary>
        private WasapiCapture capture;
        private WasapiOut outputDevice;
        private MMDevice captureDevice;
        private MMDevice renderDevice;
        private MediaFoundationEncoder encoderWriter;
        private WaveFormat captureWaveFormat;
        private string encoderFilename;
        private Mutex microphoneMutex = new Mutex();
        private bool microphoneOn = false;
        private string dongleModel = "";

        private QrFiles qrFiles;
        private int maxQrFiles = 3;

        private SoundPlayer playerAntiLoss;

        private bool lossPreventInit = true;

        private bool MoreExpanded = false;

        private UpdateStatus updateStatus = UpdateStatus.Unknown;

        internal MainWindow()
        {
            InitializeComponent();

            // Setup that needs the native window handle waits for this event, because the handle
            // does not exist yet while the constructor runs.
            this.Loaded += MainLoaded;

            InitialBackground();
            InitialConfiguration(false);
            InitialInternational();

            this.Title = StaticMethods.GetResource("ApplicationName");
            this.Icon = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("Presenter.ico"), UriKind.RelativeOrAbsolute));

            // Set program version
            Version vers = Assembly.GetExecutingAssembly().GetName().Version;
            // Build is read as a number of days and Revision as a number of seconds, both added to
            // the fixed base date, so the label shows a build timestamp.
            DateTime versDate = new DateTime(2000, 1, 1).AddDays(vers.Build).AddSeconds(vers.Revision);
            // The label has the form "Major.Minor (yyyy/MM/dd)", so version 1.2 gives "1.2 (",
            // then the date, then ")"; in this format "/" is the culture's date separator, not
            // always a literal slash.
            appVersion = vers.Major.ToString() + "." + vers.Minor.ToString() + " (" + versDate.ToString("yyyy/MM/dd") + ")";
            Trace.WriteLine(string.Format("应用程序版本: {0}", appVersion));
            labelVersion.Content = appVersion;

            numericBoxTimerDuration.NumericBoxLoaded();
            numericBoxTimerRemind.NumericBoxLoaded();

            labelDownload.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnWebUrl), true);
            labelMail.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnEmail), true);

            Updater.Updater.Instance.UpdateEvent += UpdateEvent;

            // Passing true for handledEventsToo makes the handler run even after the slider's
            // thumb has marked the mouse-up as handled; without it these release handlers would
            // not fire.
            sliderOpticalLaserBrightness.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnOpticalLaserBrightnessFinalChange), true);
            sliderLaserColor.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnLaserColorFinalChange), true);
            sliderLaserScale.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnLaserScaleFinalChange), true);
            sliderSpotlightGray.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnSpotlightGrayFinalChange), true);
            sliderSpotlightScale.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnSpotlightScaleFinalChange), true);
            sliderMagnifierScale.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMagnifierScaleFinalChange), true);
            sliderInkmarkColor.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnInkmarkColorFinalChange), true);
            sliderWhiteboardPenColor.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnWhiteboardColorFinalChange), true);
        }

        private void MainLoaded(object sender, EventArgs e)
        {
            // The HwndSource is available only after the window has a native handle, which is why
            // the hook is added here and not in the constructor.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                var handle = source.Handle;
                // From here on, every message sent to this window goes through WndProc before WPF
                // processes it.
                source.AddHook(WndProc);
            }
            // The window is made visible only after the hook is in place.
            this.Visibility = Visibility.Visible;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The private message asks the running App instance to reopen its window.
            if (msg == WM_Visible_Wnd_IN)
            {
                ((App)App.Current).Reopen();
            }
            else
            {
                if (msg == WM_DEVICECHANGE)
                {
                    // For WM_DEVICECHANGE, wParam holds the event type; event types not listed
                    // fall through the switch and nothing happens.
                    switch (wParam.ToInt32())
                    {
                        case DBT_DEVICEARRIVAL:
                            Trace.WriteLine("设备插入");
                            // Only arrival calls DeviceHid.DevicePlugged; removal is written to
                            // the trace and does nothing else.
                            DeviceHid.DevicePlugged();
                            break;
                        case DBT_DEVICEREMOVECOMPLETE:
                            Trace.WriteLine("设备卸载");
                            break;
                    }
                }
            }
            // handled is never set, so every message, including the ones above, still reaches
            // WPF's default processing.
            return IntPtr.Zero;
        }

        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
        }

        internal string GetHelpURL()
        {
            // UrlEncode escapes characters such as spaces or ampersands in vender and model so
            // they cannot break the query; the default values contain only letters and digits and
            // pass through unchanged.
            return StaticMethods.GetResource("HelpUrlPrefix") + StaticMethods.GetResource("Helpfilename") + string.Format("?vender={0}&model={1}", WebUtility.UrlEncode(vender), WebUtility.UrlEncode(model));
        }

        /// <summary>
        /// Initial main window background
        /// </summary>
        private void InitialBackground()
        {
            // The window has a fixed size and opens centered on the screen.
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private void InitialTimerUI()
        {
            // Only an exact ModeOnce selects the one-shot texts; any other stored mode value falls
            // through to the cycle branch.
            if (LocalConfig.GetTimerMode() == TimerSettings.ModeOnce)
            {
                labelTimerDurationInterval.Content = StaticMethods.GetResource("LabelTimerOnceDurationInterval");
                labelTimerRemindInterval.Content = StaticMethods.GetResource("LabelTimerOnceRemindInterval");
                // New ToolTip objects are created on every call and replace the ones assigned
                // before.
                ToolTip tooltipTimerDuration = new ToolTip();
                tooltipTimerDuration.Content = StaticMethods.GetResource("tooltipnumericBoxTimerOnceDuration");
                numericBoxTimerDuration.ToolTip = tooltipTimerDuration;
                ToolTip tooltipTimerRemind = new ToolTip();
                tooltipTimerRemind.Content = StaticMethods.GetResource("tooltipnumericBoxTimerOnceRemind");
                numericBoxTimerRemind.ToolTip = tooltipTimerRemind;
                numericBoxTimerDuration.TimerMode = TimerSettings.ModeOnce;
                numericBoxTimerRemind.TimerMode = TimerSettings.ModeOnce;
                // TimerMode is set before Reload, and Reload is given the same mode, so both boxes
                // reload with matching settings.
                numericBoxTimerDuration.Reload(TimerSettings.ModeOnce);
                numericBoxTimerRemind.Reload(TimerSettings.ModeOnce);
            }
            else
            {
                labelTimerDurationInterval.Content = StaticMethods.GetResource("LabelTimerCycleDurationInterval");
                labelTimerRemindInterval.Content = StaticMethods.GetResource("LabelTimerCycleRemindInterval");
                ToolTip tooltipTimerDuration = new ToolTip();
                tooltipTimerDuration.Content = StaticMethods.GetResource("tooltipnumericBoxTimerCycleDuration");
                numericBoxTimerDuration.ToolTip = tooltipTimerDuration;
                ToolTip tooltipTimerRemind = new ToolTip();
                tooltipTimerRemind.Content = StaticMethods.GetResource("tooltipnumericBoxTimerCycleRemind");
                numericBoxTimerRemind.ToolTip = tooltipTimerRemind;
                numericBoxTimerDuration.TimerMode = TimerSettings.ModeCycle;
                numericBoxTimerRemind.TimerMode = TimerSettings.ModeCycle;
                numericBoxTimerDuration.Reload(TimerSettings.ModeCycle);
                numericBoxTimerRemind.Reload(TimerSettings.ModeCycle);
            }
        }
    }
}
