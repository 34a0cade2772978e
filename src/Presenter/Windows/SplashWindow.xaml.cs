/*
 * Splash window with a bundled image stretched over its background. It closes itself after 5
 * seconds on the first launch and after 1 second otherwise. It also closes on any key press or on
 * its close button. A click elsewhere opens a web page in the default browser before closing.
 */
using RenlaVia.Utils;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Presenter.Windows {
    /// <summary>
    /// SplashWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SplashWindow : Window {

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so TimeoutHandler can call Close directly.
        /// </summary>
        private DispatcherTimer TimeoutTimer;
        internal SplashWindow() {
            InitializeComponent();
            BitmapImage bg_src = new BitmapImage(new Uri(StaticMethods.GetBinaryUri("Loading.png"), UriKind.RelativeOrAbsolute));
            double width = bg_src.Width * bg_src.DpiX / 96;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ImageBrush brush = new ImageBrush();
            brush.ImageSource = bg_src;
            brush.Stretch = Stretch.Fill;
            this.Background = brush;
            TimeoutTimer = new DispatcherTimer();
            this.TimeoutTimer.Tick += new EventHandler(TimeoutHandler);
            // LocalConfig decides whether this is the first launch, which gets the longer 5-second
            // display.
            if(LocalConfig.GetFirstLaunch()) {
                this.TimeoutTimer.Interval = new TimeSpan(0, 0, 5);

            } else {
                this.TimeoutTimer.Interval = new TimeSpan(0, 0, 1);
            }
            this.TimeoutTimer.Start();

        }
        private void TimeoutHandler(Object sender, EventArgs e) {
            // The timer is stopped before closing, so the single timeout does not fire again.
            TimeoutTimer.Stop();
            Close();
        }


        private void OnKeyDown(object sender, KeyEventArgs e) {
            Close();
        }
        private void OnMouseDown(object sender, MouseButtonEventArgs e) {
            // With UseShellExecute set, the OS opens the address with its default handler. This is
            // needed on .NET Core and later, where it defaults to false.
            var ps = new ProcessStartInfo("https://www.presenter-vendor.example") { UseShellExecute = true };
            // The returned Process is discarded, and the splash closes without waiting for the
            // browser.
            _ = Process.Start(ps);
            Close();
        }

#pragma warning disable IDE1006 // 命名样式
        private void onClickbtnCloseWin(object sender, RoutedEventArgs e) {
            Close();

        }
#pragma warning restore IDE1006 // 命名样式

    }
}
