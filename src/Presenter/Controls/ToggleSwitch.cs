/*
 * A check box with two string properties that hold the text for its on and off states. Both are
 * empty by default, and the class only stores them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Presenter.Controls
{
    public class ToggleSwitch : CheckBox
    {
        public static readonly DependencyProperty OffContentProperty =
            DependencyProperty.Register("OffContent", typeof(string),
                                        typeof(CheckBox),
                                        new FrameworkPropertyMetadata(""));
        public static readonly DependencyProperty OnContentProperty =
           DependencyProperty.Register("OnContent", typeof(string),
                                       typeof(CheckBox),
                                       new FrameworkPropertyMetadata(""));

        public string OffContent
        {
            get { return (string)GetValue(OffContentProperty); }
            set { SetValue(OffContentProperty, value); }
        }

        public string OnContent
        {
            get { return (string)GetValue(OnContentProperty); }
            set { SetValue(OnContentProperty, value); }
        }
    }
}
