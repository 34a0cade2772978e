/*
 * A user control that shows either a QR code, with an optional remark, password and logo, or a
 * countdown read from the device. The property setters keep the two modes apart, and each one ends
 * in Refresh. Refresh sizes the two grid columns from Width, and hides the panel when neither mode
 * applies or QR display is off in LocalConfig. Enabling the timer starts a 200 ms DispatcherTimer
 * whose CountDownTimer ticks poll DeviceHid for remaining and total seconds. Each tick updates the
 * label and progress bar, and starts a looping alarm sound when the count reaches zero. Dispose
 * stops the timer and releases the sound.
 */
using RenlaVia.Device;
using RenlaVia.Utils;
using QRCoder;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using Presenter.Controls;
using System.Windows.Media.Imaging;

namespace Presenter.Controls
{
    /// <summary>
    /// Interaction logic for QrTimer.xaml
    /// </summary>
    public partial class QrTimer : UserControl
    {
        #region Property
        #region TimerEnable
        /// <summary>
        /// The timer and the QR code are exclusive: enabling the timer empties QrCode. SetValue
        /// runs first so that Refresh sees the new state. Every assignment of true runs
        /// ShowScreenTimer, which replaces the DispatcherTimer; false stops it.
        /// </summary>
        public bool TimerEnable
        {
            get { return (bool)GetValue(TimerEnableProperty); }
            set
            {
                this.SetValue(TimerEnableProperty, value);
                if (value)
                {
                    if (QrCode?.Length > 0)
                    {
                        QrCode = "";
                    }
                }
                Refresh();
                if (value)
                {
                    ShowScreenTimer();
                }
                else
                {
                    timeoutTimer?.Stop();
                }
            }
        }

        public static readonly DependencyProperty TimerEnableProperty =
               DependencyProperty.Register("TimerEnable", typeof(bool),
                                           typeof(QrTimer), new PropertyMetadata(false));
        #endregion

        #region QrCode
        /// <summary>
        /// A non-empty value turns the timer off, then renders the text as a QR image at 20 pixels
        /// per module. An empty value keeps the previous image and leaves hiding to Refresh. These
        /// side effects run only through this wrapper, not through SetValue on QrCodeProperty.
        /// </summary>
        public string QrCode
        {
            get { return (string)GetValue(QrCodeProperty); }
            set
            {
                this.SetValue(QrCodeProperty, value);
                if (value.Length > 0)
                {
                    if (TimerEnable)
                    {
                        TimerEnable = false;
                    }

                    QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    // Texts of 128 characters or more use level M instead of H, which gives less
                    // error correction and fewer modules for the same data.
                    QRCodeGenerator.ECCLevel eccLevel = value.Length >= 128 ? QRCodeGenerator.ECCLevel.M : QRCodeGenerator.ECCLevel.H;
                    XamlQRCode xamlQRCode = new XamlQRCode(
                        qrGenerator.CreateQrCode(value, eccLevel, false, false));
                    var paint = xamlQRCode.GetGraphic(qrPixelsPerModule);
                    if (null != paint)
                    {
                        this.imageQrCode.Source = paint;
                    }
                }
                Refresh();
            }
        }

        public static readonly DependencyProperty QrCodeProperty =
               DependencyProperty.Register("QrCode", typeof(string),
                                           typeof(QrTimer), new PropertyMetadata(""));
        #endregion

        #region Remark
        /// <summary>
        /// The label collapses on an empty string, so it takes no space.
        /// </summary>
        public string Remark
        {
            get { return (string)GetValue(RemarkProperty); }
            set
            {
                this.SetValue(RemarkProperty, value);
                if (value.Length > 0)
                {
                    labelRemark.Content = value;
                    labelRemark.Visibility = Visibility.Visible;
                }
                else
                {
                    labelRemark.Visibility = Visibility.Collapsed;
                }
                Refresh();
            }
        }

        public static readonly DependencyProperty RemarkProperty =
               DependencyProperty.Register("Remark", typeof(string),
                                           typeof(QrTimer), new PropertyMetadata(""));
        #endregion

        #region Password
        /// <summary>
        /// A non-empty value is shown after a fixed prefix in the label; an empty one collapses the
        /// label.
        /// </summary>
        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set
            {
                this.SetValue(PasswordProperty, value);
                if (value.Length > 0)
                {
                    labelPassword.Content = $"提取码: {value}";
                    labelPassword.Visibility = Visibility.Visible;
                }
                else
                {
                    labelPassword.Visibility = Visibility.Collapsed;
                }
                Refresh();
            }
        }

        public static readonly DependencyProperty PasswordProperty =
               DependencyProperty.Register("Password", typeof(string),
                                           typeof(QrTimer), new PropertyMetadata(""));
        #endregion

        #region Logo
        /// <summary>
        /// Null collapses the logo canvas; any other image is shown and sized by Refresh in QR
        /// mode.
        /// </summary>
        public BitmapImage Logo
        {
            get { return (BitmapImage)GetValue(LogoProperty); }
            set
            {
                this.SetValue(LogoProperty, value);
                if (null != value)
                {
                    imageQrLogo.Source = value;
                    canvasQrLogo.Visibility = Visibility.Visible;
                }
                else
                {
                    canvasQrLogo.Visibility = Visibility.Collapsed;
                }
                Refresh();
            }
        }

        public static readonly DependencyProperty LogoProperty =
               DependencyProperty.Register("Logo", typeof(BitmapImage),
                                           typeof(QrTimer), new PropertyMetadata(new BitmapImage()));
        #endregion
        #endregion

        #region Construct / Destruct
        private const int qrPixelsPerModule = 20;
        /// <summary>
        /// InitializeComponent runs first because passing false enters timer mode at once through
        /// the TimerEnable setter, which touches the named grids and labels.
        /// </summary>
        public QrTimer(bool qrcode = true)
        {
            this.InitializeComponent();
            // Starting at 0 means a first tick that reads 0 remaining seconds does not sound the
            // alarm.
            timerCount = 0;
            if (!qrcode)
            {
                TimerEnable = true;
            }
        }

        /// <summary>
        /// Timer mode gives the whole Width to the timer column. QR mode gives it to the QR column
        /// and sizes the logo to a tenth of Width on a canvas 6 pixels larger; Width 400 gives a 40
        /// pixel image on a 46 pixel canvas.
        /// </summary>
        public void Refresh()
        {
            if (TimerEnable)
            {
                {
                    this.gridQrCode.Width = new GridLength(0);
                    this.gridTimer.Width = new GridLength(this.Width);
                    this.gridGlobal.Visibility = Visibility.Visible;
                }
            }
            else if (QrCode.Length > 0)
            {
                // QR mode still hides the whole panel when LocalConfig turns QR display off.
                if (LocalConfig.GetQrShowEnable())
                {
                    this.gridQrCode.Width = new GridLength(this.Width);
                    this.gridTimer.Width = new GridLength(0);
                    this.gridGlobal.Visibility = Visibility.Visible;

                    this.canvasQrLogo.Width = this.canvasQrLogo.Height = this.Width / 10 + 6;
                    this.imageQrLogo.Width = this.imageQrLogo.Height = this.Width / 10;
                }
                else
                {
                    gridGlobal.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                gridGlobal.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// timeoutTimer polls the device. timerCount holds the remaining seconds seen on the
        /// previous tick and is used to detect the move to zero. playerTimerCount is the alarm
        /// currently looping, if any.
        /// </summary>
        DispatcherTimer timeoutTimer;
        uint timerCount;
        SoundPlayer playerTimerCount = null;
        bool disposedValue;
        /// <summary>
        /// Runs one tick at once so the label is filled before the first 200 ms interval. The
        /// caption shows the LocalConfig duration in whole minutes. The first bar value uses
        /// integer arithmetic, while later ticks use the device's own total.
        /// </summary>
        void ShowScreenTimer()
        {
            CountDownTimer(null, null);
            uint duration = (uint)LocalConfig.GetTimerDuration(uint.MaxValue); //sec
            this.labelCountDown.Visibility = Visibility.Visible;
            this.labelAlarmCount.Visibility = Visibility.Visible;
            this.ProgressbarAlarmCount.Visibility = Visibility.Visible;
            this.labelAlarmCount.Content = string.Format(StaticMethods.GetResource("labelAlarmCount"), duration / 60);
            this.ProgressbarAlarmCount.Minimum = 0;
            this.ProgressbarAlarmCount.Maximum = 100;
            if (0 < duration)
            {
                var resTime = DeviceHid.GetAlarmResTime();
                // With a duration of 600 and 150 remaining, the bar starts at 75. The next tick
                // recomputes it from GetAlarmTime.
                this.ProgressbarAlarmCount.Value = (duration - resTime) * 100 / duration;
            }
            else
            {
                this.ProgressbarAlarmCount.Value = 0;
            }
            // Any earlier timer is stopped before it is replaced, so enabling the timer again
            // leaves one timer ticking.
            timeoutTimer?.Stop();
            timeoutTimer = new DispatcherTimer();
            timeoutTimer.Tick += new EventHandler(CountDownTimer);
            timeoutTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            timeoutTimer.Start();
        }

        /// <summary>
        /// The alarm fires only on the tick where the remaining seconds go from nonzero to zero, so
        /// a count that stays at zero does not restart it. The sound needs Alarm01.wav in the
        /// Windows media folder and timer music enabled in LocalConfig. It loops until Dispose or
        /// the next alarm.
        /// </summary>
        void CountDownTimer(object sender, EventArgs e)
        {
            this.labelCountDown.FontSize = this.Width / 3;
            uint time = DeviceHid.GetAlarmResTime(); //sec
            if ((0 != timerCount) && (0 == time))
            {
                this.ProgressbarAlarmCount.Value = 100;
                if (null != playerTimerCount)
                {
                    // Any looping player is stopped and released before a new one starts, so
                    // only one alarm plays.
                    playerTimerCount.Stop();
                    playerTimerCount.Dispose();
                    playerTimerCount = null;
                }
                string sysWavPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows) + "\\Media\\Alarm01.wav";
                if (true == File.Exists(sysWavPath))
                {
                    if (true == LocalConfig.GetTimerMusicEnable())
                    {
                        Trace.WriteLine("屏幕计时时间到");
                        playerTimerCount = new SoundPlayer(sysWavPath);
                        playerTimerCount.Load();
                        playerTimerCount.PlayLooping();
                    }
                }
            }
            timerCount = time;
            // 3725 seconds shows as 01:02:05; under an hour the hours are dropped, so 125 seconds
            // shows as 02:05.
            int hour = (int)(time / 3600);
            time -= (uint)(hour * 3600);
            int min = (int)(time / 60);
            int sec = (int)(time % 60);
            if (0 != hour)
            {
                this.labelCountDown.Content = string.Format("{0:D2}:{1:D2}:{2:D2}", hour, min, sec);
            }
            else
            {
                this.labelCountDown.Content = string.Format("{0:D2}:{1:D2}", min, sec);
            }
            // The bar shows the elapsed share of the device's alarm time: a total of 600 with 450
            // left gives 25, and a total of 0 gives an empty bar.
            var duration = DeviceHid.GetAlarmTime(); //sec
            if (0 != duration)
            {
                var resTime = DeviceHid.GetAlarmResTime();
                this.ProgressbarAlarmCount.Value = (double)((duration - resTime) * 100) / duration;
            }
            else
            {
                this.ProgressbarAlarmCount.Value = 0;
            }
        }

        /// <summary>
        /// disposedValue makes repeated calls no-ops. The countdown timer is stopped and the alarm
        /// player released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    timeoutTimer?.Stop();
                    if (null != playerTimerCount)
                    {
                        playerTimerCount.Stop();
                        playerTimerCount.Dispose();
                        playerTimerCount = null;
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// This public entry point releases managed resources through the protected overload.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
        #endregion
    }
}
