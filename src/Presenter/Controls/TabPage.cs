/*
 * Gives a TabItem two URI dependency properties for a selected and an unselected picture, in the
 * same shape as ShiftImage but without a Select value. Both properties share one change callback
 * whose body is empty, so setting either URI only stores it on the element.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Presenter.Controls
{
    internal class TabPage : TabItem
    {
        public static readonly DependencyProperty SelectSourceProperty = DependencyProperty.Register("SelectSource", typeof(Uri), typeof(TabPage), new FrameworkPropertyMetadata(OnImageSourceChanged));

        public static readonly DependencyProperty UnselectSourceProperty = DependencyProperty.Register("UnselectSource", typeof(Uri), typeof(TabPage), new FrameworkPropertyMetadata(OnImageSourceChanged));

        public Uri SelectSource
        {
            get 
            { 
                return (Uri)GetValue(SelectSourceProperty);
            }
            set 
            { 
                SetValue(SelectSourceProperty, value);
            }
        }

        public Uri UnselectSource
        {
            get
            {
                return (Uri)GetValue(UnselectSourceProperty);
            }
            set
            {
                SetValue(UnselectSourceProperty, value);
            }
        }

        /// <summary>
        /// Both properties use this callback, and it has no body, so it does not tell which
        /// property changed and does not update any visual.
        /// </summary>
        private static void OnImageSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
