/*
 * A text box extended with dependency properties for a waiting indicator and a logo. The class
 * stores them and reads none, so they take effect only through whatever binds to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Presenter.Controls
{
    class ShareInputBox : TextBox
    {
        public ShareInputBox() : base()
        {
        }

        #region Property

        #region WaitingVisibility
        /// <summary>
        /// Hidden by default, so the waiting state starts out of view.
        /// </summary>
        public static readonly DependencyProperty WaitingVisibilityProperty =
               DependencyProperty.Register("WaitingVisibility", typeof(System.Windows.Visibility),
                                           typeof(ShareInputBox), new PropertyMetadata(System.Windows.Visibility.Hidden));
        public Visibility WaitingVisibility
        {
            get { return (Visibility)GetValue(WaitingVisibilityProperty); }
            set { SetValue(WaitingVisibilityProperty, value); }
        }
        #endregion

        #region WaitingWidth
        /// <summary>
        /// WaitingWidth and the percent below are plain ints with no range check; nothing here
        /// limits WaitingPercent to 0..100.
        /// </summary>
        public static readonly DependencyProperty WaitingWidthProperty =
               DependencyProperty.Register("WaitingWidth", typeof(int),
                                           typeof(ShareInputBox), new PropertyMetadata(0));
        public int WaitingWidth
        {
            get { return (int)GetValue(WaitingWidthProperty); }
            set { SetValue(WaitingWidthProperty, value); }
        }
        #endregion

        #region WaitingPercent
        public static readonly DependencyProperty WaitingPercentProperty =
               DependencyProperty.Register("WaitingPercent", typeof(int),
                                           typeof(ShareInputBox), new PropertyMetadata(0));
        public int WaitingPercent
        {
            get { return (int)GetValue(WaitingPercentProperty); }
            set { SetValue(WaitingPercentProperty, value); }
        }
        #endregion

        #region Logo
        /// <summary>
        /// The default is a single BitmapImage held in the metadata and shared by every
        /// ShareInputBox that does not set its own Logo.
        /// </summary>
        public static readonly DependencyProperty LogoProperty =
               DependencyProperty.Register("Logo", typeof(ImageSource),
                                           typeof(ShareInputBox), new PropertyMetadata(new BitmapImage()));
        public ImageSource Logo
        {
            get { return (ImageSource)GetValue(LogoProperty); }
            set { SetValue(LogoProperty, value); }
        }
        #endregion

        #endregion
    }
}
