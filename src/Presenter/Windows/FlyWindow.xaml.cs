using System;
using System.Windows;
using System.Windows.Threading;
using RenlaVia.Utils;

namespace Presenter.Windows
{
    /// <summary>
    /// A small notice that shows over all windows, at the bottom right of the work area, for a
    /// few seconds.
    /// </summary>
    public partial class FlyWindow : Window
    {
        /// <summary>
        /// Popup kind for the remote's low battery.
        /// </summary>
        internal const int POPUP_POWER_LOW = 1;

        private readonly DispatcherTimer hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        internal FlyWindow()
        {
            InitializeComponent();
            hideTimer.Tick += (s, e) =>
            {
                hideTimer.Stop();
                Hide();
            };
        }

        /// <summary>
        /// Shows the notice of the given kind; kinds without a text are ignored.
        /// </summary>
        internal void Popup(int kind)
        {
            if (kind != POPUP_POWER_LOW)
                return;
            labelMessage.Content = StaticMethods.GetResource("PopupPowerLow");
            var area = SystemParameters.WorkArea;
            Left = area.Right - Width - 16;
            Top = area.Bottom - Height - 16;
            Show();
            hideTimer.Stop();
            hideTimer.Start();
        }
    }
}
