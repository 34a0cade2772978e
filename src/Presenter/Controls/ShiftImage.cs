/*
 * Switches an Image between two pictures according to a numeric Select value: 1 means selected,
 * and every other value means unselected. Three dependency properties hold the two URIs and
 * Select. Each property has a change callback that checks whether the change affects the picture
 * on screen and, if it does, assigns a newly built BitmapImage to Source. The URIs and Select can
 * be set in any order, because a URI for the state not on screen is only stored until Select moves
 * to that state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Presenter.Controls
{
    /// <summary>
    /// Shows UnselectSource or SelectSource depending on Select; the picture is rebuilt when
    /// Select or the source it shows changes.
    /// </summary>
    internal class ShiftImage : Image
    {
        public static readonly DependencyProperty SelectSourceProperty = DependencyProperty.Register("SelectSource", typeof(Uri), typeof(ShiftImage), new FrameworkPropertyMetadata(OnSelectSourceChanged));

        public static readonly DependencyProperty UnselectSourceProperty = DependencyProperty.Register("UnselectSource", typeof(Uri), typeof(ShiftImage), new FrameworkPropertyMetadata(OnUnselectSourceChanged));

        /// <summary>
        /// Select has no explicit default, so as a uint it starts at 0 and the control begins
        /// unselected. For example, setting only UnselectSource shows that picture at once, while
        /// setting SelectSource only stores it.
        /// </summary>
        public static readonly DependencyProperty SelectProperty = DependencyProperty.Register("Select", typeof(uint), typeof(ShiftImage), new FrameworkPropertyMetadata(OnSelectChanged));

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

        public uint Select
        {
            get
            {
                return (uint)GetValue(SelectProperty);
            }
            set
            {
                SetValue(SelectProperty, value);
            }
        }

        /// <summary>
        /// Shows the new unselected picture unless Select is 1.
        /// </summary>
        private static void OnUnselectSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ShiftImage shiftImage = (ShiftImage)sender;
            // The test is != 1 rather than == 0, so values such as 2 also count as unselected,
            // which matches the else branch of OnSelectChanged.
            if (shiftImage.Select != 1)
                shiftImage.Source = new BitmapImage(shiftImage.UnselectSource);
        }

        /// <summary>
        /// Shows the new selected picture while Select is 1.
        /// </summary>
        private static void OnSelectSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ShiftImage shiftImage = (ShiftImage)sender;
            if (shiftImage.Select == 1)
                shiftImage.Source = new BitmapImage(shiftImage.SelectSource);
        }

        private static void OnSelectChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ShiftImage shiftImage = (ShiftImage)sender;
            // The new value comes from the event args. WPF raises this callback only when Select
            // actually changes, so a move from 0 to 2 still rebuilds the unselected picture from
            // UnselectSource.
            if ((uint)e.NewValue == 1)
            {
                shiftImage.Source = new BitmapImage(shiftImage.SelectSource);
            }
            else
            {
                shiftImage.Source = new BitmapImage(shiftImage.UnselectSource);
            }
        }
    }
}
