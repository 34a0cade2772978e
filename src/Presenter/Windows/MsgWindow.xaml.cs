/*
 * Shows a modal message box whose title and body are resource keys looked up at construction. The
 * icon type picks the glyphs and colours, and the button type picks the captions and whether one
 * or two buttons appear. The buttons are placed on a Canvas using the window's Width. OnLoaded
 * then centres the box over the given parent, or over the application's main window when the
 * parent is null. Show blocks until the box closes and returns true for OK or Yes, and false for
 * Cancel, No, or closing the window without a choice.
 */
using RenlaVia.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Presenter.Windows {
    /// <summary>
    /// Any value other than OK, ERROR or WARNING falls into the last branch of the constructor,
    /// which shows the info glyphs in white.
    /// </summary>
    internal enum MSG_ICON_TYPE {
        MSG_ICON_OK,
        MSG_ICON_ERROR,
        MSG_ICON_WARNING,
        MSG_ICON_INFO,
    }

    /// <summary>
    /// MSG_BTN_OKCANCEL and MSG_BTN_YESNO give the same layout and differ only in the caption
    /// resources they use.
    /// </summary>
    internal enum MSGBOX_BTN {
        MSG_BTN_OK,
        MSG_BTN_OKCANCEL,
        MSG_BTN_YESNO,
    }

    public partial class MsgWnd : Window {
        /// <summary>
        /// Used only by OnLoaded to centre the box, and may be null.
        /// </summary>
        private Window LocationWindow;

        internal MsgWnd(Window parent, string title, string msg, MSG_ICON_TYPE type, MSGBOX_BTN btn) {
            this.Topmost = true;
            this.InitializeComponent();
            // title and msg are resource keys, not display text.
            MessageTitle.Content = StaticMethods.GetResource(title);
            MsgText.Text = StaticMethods.GetResource(msg);
            if(btn == MSGBOX_BTN.MSG_BTN_YESNO) {
                buttonOK.Content = StaticMethods.GetResource("lblbuttonYes");
                buttonCancel.Content = StaticMethods.GetResource("lblbuttonNo");
            } else {
                buttonOK.Content = StaticMethods.GetResource("lblbuttonOK");
                buttonCancel.Content = StaticMethods.GetResource("lblbuttonCancel");

            }
            // Only the title icon gets a colour in this branch, so the message icon keeps whatever
            // foreground the XAML gives it.
            if(type == MSG_ICON_TYPE.MSG_ICON_OK) {


                labelTitleIcon.Foreground = new SolidColorBrush(StaticMethods.StringToColor("#a6d785"));
                labelTitleIcon.Content = "\uE930";
                labelMsgIcon.Content = "\uEC61";
            } else if(type == MSG_ICON_TYPE.MSG_ICON_ERROR) {
                labelTitleIcon.Foreground = new SolidColorBrush(Colors.Red);
                labelMsgIcon.Foreground = new SolidColorBrush(Colors.Red);
                labelTitleIcon.Content = "\uEA39";
                labelMsgIcon.Content = "\uEB90";
            } else if(type == MSG_ICON_TYPE.MSG_ICON_WARNING) {
                labelTitleIcon.Foreground = new SolidColorBrush(Colors.Yellow);
                labelMsgIcon.Foreground = new SolidColorBrush(Colors.Yellow);
                labelTitleIcon.Content = "\uE7BA";
                labelMsgIcon.Content = "\uE814";
            } else {
                labelTitleIcon.Foreground = new SolidColorBrush(Colors.White);
                labelMsgIcon.Foreground = new SolidColorBrush(Colors.White);
                labelTitleIcon.Content = "\uEA1F";
                labelMsgIcon.Content = "\uF167";
            }
            if(btn == MSGBOX_BTN.MSG_BTN_OK) {
                // This centres one button. For example, with Width 400 and a button width of 100,
                // Left is 150.
                buttonOK.SetValue(Canvas.LeftProperty, (this.Width - buttonOK.Width) / 2);
                buttonCancel.Visibility = System.Windows.Visibility.Hidden;
            } else {
                // The free width is split into three equal gaps, with Cancel on the left and OK on
                // the right, and Cancel is assumed to be as wide as OK. For example, Width 400 and
                // button 100 give 200 free: Cancel sits at 66.7 and OK at 200*2/3+100 = 233.3,
                // leaving 66.7 on each side and between the buttons.
                buttonOK.SetValue(Canvas.LeftProperty, (this.Width - buttonOK.Width * 2) * 2 / 3 + buttonOK.Width);
                buttonCancel.SetValue(Canvas.LeftProperty, (this.Width - buttonOK.Width * 2) / 3);
                buttonCancel.Visibility = System.Windows.Visibility.Visible;
            }
            LocationWindow = parent;
        }
#pragma warning disable IDE1006 // 命名样式
        private void buttonOK_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult to true is what makes ShowDialog in Show return true.
            this.DialogResult = true;
            this.Close();

        }
#pragma warning restore IDE1006 // 命名样式

        private void buttonCancel_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// The parent branch uses Width and Height, while the fallback uses ActualWidth and
        /// ActualHeight, which have values by the time Loaded fires. Example: a parent at Left 100
        /// with Width 800 and a box 400 wide gives Left 100 + (800-400)/2 = 300. The fallback needs
        /// Application.Current.MainWindow to exist.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) {
            if(LocationWindow != null) {
                this.Top = LocationWindow.Top + (LocationWindow.Height - this.Height) / 2;
                this.Left = LocationWindow.Left + (LocationWindow.Width - this.Width) / 2;
            } else {
                Window mainWindow = Application.Current.MainWindow;
                this.Left = mainWindow.Left + (mainWindow.Width - this.ActualWidth) / 2;
                this.Top = mainWindow.Top + (mainWindow.Height - this.ActualHeight) / 2;
            }
            // Focusing OK at load lets Enter or Space accept the box right away.
            buttonOK.Focus();
        }

        /// <summary>
        /// Blocks the caller until the box closes, then returns the box's DialogResult.
        /// </summary>
        internal static bool? Show(Window parent, string title, string msg, MSG_ICON_TYPE type, MSGBOX_BTN btn_type) {
            MsgWnd msgWnd = new MsgWnd(parent, title, msg, type, btn_type);
            return msgWnd.ShowDialog();
        }


        /// <summary>
        /// A one-button overload. It always shows OK alone, so it returns true after a click on OK.
        /// </summary>
        internal static bool? Show(Window parent, string title, string msg, MSG_ICON_TYPE type) {
            MsgWnd msgWnd = new MsgWnd(parent, title, msg, type, MSGBOX_BTN.MSG_BTN_OK);
            return msgWnd.ShowDialog();

        }
    }
}
