/*
 * A button whose Mode setter maps each step of an update flow to a fixed caption and an enabled
 * state.
 */
using System.Windows;
using System.Windows.Controls;

namespace Presenter.Controls
{
    public enum UpdateMode
    {
        Ready,
        Checking,
        Downloading,
        Confirm,
        Lastest,
        Updating,
    }

    class UpdateButton : Button
    {
        #region Construct
        public UpdateButton()
        {
        }
        #endregion
        #region PublicProperty

        #region Mode
        public static readonly DependencyProperty ModeProperty =
               DependencyProperty.Register("Mode", typeof(UpdateMode),
                                           typeof(UpdateButton), new PropertyMetadata(UpdateMode.Ready));

        /// <summary>
        /// Checking, Downloading and Updating disable the button while they last; Ready, Confirm
        /// and Lastest leave it clickable. A value outside the enum returns before SetValue, so
        /// Mode keeps its old value. Setting ModeProperty directly skips the caption change.
        /// </summary>
        public UpdateMode Mode
        {
            get { return (UpdateMode)this.GetValue(ModeProperty); }
            set
            {
                if (UpdateMode.Ready == value)
                {
                    this.Content = "检查更新";
                    this.IsEnabled = true;
                }
                else if (UpdateMode.Checking == value)
                {
                    this.Content = "获取更新...";
                    this.IsEnabled = false;
                }
                else if (UpdateMode.Downloading == value)
                {
                    this.Content = "下载更新...";
                    this.IsEnabled = false;
                }
                else if (UpdateMode.Confirm == value)
                {
                    this.Content = "点击更新";
                    this.IsEnabled = true;
                }
                else if (UpdateMode.Lastest == value)
                {
                    this.Content = "已经最新";
                    this.IsEnabled = true;
                }
                else if (UpdateMode.Updating == value)
                {
                    this.Content = "正在更新...";
                    this.IsEnabled = false;
                }
                else
                {
                    return;
                }
                this.SetValue(ModeProperty, value);
            }
        }
        #endregion Mode

        #endregion PublicProperty
    }
}
