/*
 * Prompt window shown while waiting for a receiver. Its constructor fills in text from resources
 * and starts a one-second timer. On every tick, running on the UI thread, the timer shows the
 * more-settings button only when a dongle is found and the fix button only when exactly one
 * removable drive exists. The fix button passes that drive to App.UpdateDirect, and clearing the
 * pairing needs four confirmations in a row. Key presses and clicks hide the window instead of
 * closing it, and the timer is released when the window closes.
 */
using RenlaVia.Device;
using RenlaVia.Model;
using RenlaVia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Timer = System.Timers.Timer;

namespace Presenter.Windows {
    /// <summary>
    /// Interaction logic for PromptWindow.xaml
    /// </summary>
    public partial class PromptWindow : Window {
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why OnTimedEvent
        /// goes through the Dispatcher before touching controls.
        /// </summary>
        private Timer timer;

        internal PromptWindow() {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.labelTitle.Content = StaticMethods.GetResource("ApplicationName");
            this.textInstructions.Text = StaticMethods.GetResource("PromptWaitReceiver");
            this.labelHelp.Content = StaticMethods.GetResource("PromptLabeHelp");
            this.labelUpdate.Content = "";
            this.labelUpdate.Visibility = System.Windows.Visibility.Hidden;
            // The interval is 1000 ms, and with AutoReset it repeats. Setting Enabled to true
            // starts it at once, so the first check runs about a second after construction.
            timer = new Timer(1000);
            timer.Elapsed += OnTimedEvent;
            timer.AutoReset = true;
            timer.Enabled = true;
        }
        private void ShowHelp() {
            // The same help page as the main window's, for the device it shows.
            (Application.Current.MainWindow as MainWindow)?.ShowHelp();
        }

        private void OnKeyDown(object sender, KeyEventArgs e) {
            if(e.KeyStates == Keyboard.GetKeyStates(Key.F1)) {

                ShowHelp();
            }
            // Every key press, not only F1, hides the window and the update label. The window
            // stays open and its timer keeps running.
            this.Visibility = System.Windows.Visibility.Hidden;
            this.labelUpdate.Visibility = System.Windows.Visibility.Hidden;
        }
        private void OnMouseDown(object sender, MouseButtonEventArgs e) {
            this.Visibility = System.Windows.Visibility.Hidden;
            this.labelUpdate.Visibility = System.Windows.Visibility.Hidden;

        }

        private void labelHelp_MouseDown(object sender, MouseButtonEventArgs e) {

            ShowHelp();
            this.Visibility = System.Windows.Visibility.Hidden;
        }
        private void labelHelp_MouseEnter(object sender, MouseEventArgs e) {
            // A white highlight at alpha 40 of 255 while the pointer is over the help label,
            // cleared again by labelHelp_MouseLeave.
            this.labelHelp.Background = new SolidColorBrush(Color.FromArgb((40), 255, 255, 255));
        }

        private void labelHelp_MouseLeave(object sender, MouseEventArgs e) {
            labelHelp.Background = Brushes.Transparent;
        }

        private void buttonPairClearClick(object sender, RoutedEventArgs e) {

            // Four warnings are shown one after another. Cancel, or closing any one of them, stops
            // the chain, and the dongle reset runs only after all four are accepted.
            bool? msgret = MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm1", MSG_ICON_TYPE.MSG_ICON_WARNING, MSGBOX_BTN.MSG_BTN_OKCANCEL);
            if(msgret == true) {
                msgret = MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm2", MSG_ICON_TYPE.MSG_ICON_WARNING, MSGBOX_BTN.MSG_BTN_OKCANCEL);
                if(msgret == true) {
                    msgret = MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm3", MSG_ICON_TYPE.MSG_ICON_WARNING, MSGBOX_BTN.MSG_BTN_OKCANCEL);
                    if(msgret == true) {
                        msgret = MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm4", MSG_ICON_TYPE.MSG_ICON_WARNING, MSGBOX_BTN.MSG_BTN_OKCANCEL);
                        if(msgret == true) {
                            DeviceHid.RestoreDefault(HidDeviceType.Dongle, 1);
                        }
                    }
                }
            }
        }
        internal void UpdatePrompt(string content) {
            this.labelUpdate.Content = content;
            // A null or empty string hides the label, but the content is still assigned.
            if(content != null && content.Length > 0) {
                this.labelUpdate.Visibility = System.Windows.Visibility.Visible;
            } else {
                this.labelUpdate.Visibility = System.Windows.Visibility.Hidden;

            }
        }

#pragma warning disable IDE1006 // 命名样式
        private void buttonFixClick(object sender, RoutedEventArgs e) {
            List<UpdateDevice> devices = GetUpdateDirectDevices();
            // Nothing happens when no removable drive is present, or when there are several.
            if(devices.Count == 1) {
                App app = Application.Current as App;
                // The exact-type check rejects an Application.Current that is a subclass of App,
                // not only one that is null.
                if(app != null && typeof(App).Equals(app.GetType())) {
                    app.UpdateDirect(devices[0].Drive, devices[0].Chip);
                }

            }

        }
#pragma warning restore IDE1006 // 命名样式

        /// <summary>
        /// Every removable drive counts, whatever it holds. Each entry gets the drive's root name
        /// (for example "E:\"), the fixed chip string, and two empty strings.
        /// </summary>
        private List<UpdateDevice> GetUpdateDirectDevices() {
            List<UpdateDevice> devices = new List<UpdateDevice>();
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach(var drive in drives) {
                if(drive.DriveType == DriveType.Removable) {
                    devices.Add(new UpdateDevice(drive.Name, "AC63", "", ""));
                }
            }

            return devices;

        }


        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e) {
            // Invoke blocks the timer thread until this update finishes. The drives are listed
            // again on every tick, so the fix button follows drives as they are plugged in or
            // removed.
            this.Dispatcher.Invoke(
                new Action(() => {
                    this.btnMoreSettings.Visibility = DeviceHid.HasDongle() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    List<UpdateDevice> devices = GetUpdateDirectDevices();
                    this.btnFix.Visibility = devices.Count == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                }));
        }

        private void OnClose(object sender, EventArgs e) {
            // Releases the timer so that its ticks stop calling into the closed window's
            // Dispatcher.
            timer.Close();

        }
    }
}
