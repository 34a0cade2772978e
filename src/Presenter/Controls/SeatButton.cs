/*
 * A button for one seat in a Row and Column grid, whose Mode setter restyles it. Ready is
 * transparent with white text and a row and column caption. Called uses a fixed background colour.
 * Disable greys the text and turns the button off. The styling runs only through the Mode wrapper,
 * so values set directly on ModeProperty leave the look unchanged.
 */
using RenlaVia.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Presenter.Controls
{
    public enum SeatMode
    {
        Ready,
        Called,
        Disable,
    }

    class SeatButton : Button
    {
        #region Construct
        public SeatButton() : base()
        {
        }
        #endregion

        #region PublicProperty

        #region Row
        /// <summary>
        /// Row and Column feed only the Ready caption within this class.
        /// </summary>
        public static readonly DependencyProperty RowProperty =
               DependencyProperty.Register("Row", typeof(int),
                                           typeof(SeatButton), new PropertyMetadata(0));

        public int Row
        {
            get { return (int)this.GetValue(RowProperty); }
            set { this.SetValue(RowProperty, value); }
        }
        #endregion Row

        #region Column
        public static readonly DependencyProperty ColumnProperty =
               DependencyProperty.Register("Column", typeof(int),
                                           typeof(SeatButton), new PropertyMetadata(0));


        public int Column
        {
            get { return (int)this.GetValue(ColumnProperty); }
            set { this.SetValue(ColumnProperty, value); }
        }
        #endregion Column

        #region Mode
        public static readonly DependencyProperty ModeProperty =
               DependencyProperty.Register("Mode", typeof(SeatMode),
                                           typeof(SeatButton), new PropertyMetadata(SeatMode.Ready));

        /// <summary>
        /// Ready builds the caption from the current Row and Column, so those must be set first;
        /// Called and Disable keep whatever caption is already there. A value outside the enum
        /// returns before SetValue, leaving Mode unchanged.
        /// </summary>
        public SeatMode Mode
        {
            get { return (SeatMode)this.GetValue(ModeProperty); }
            set
            {
                if (SeatMode.Ready == value)
                {
                    this.Background = new SolidColorBrush(Colors.Transparent);
                    this.Foreground = new SolidColorBrush(Colors.White);
                    this.Content = $"{Row}排{Column}列";
                    this.IsEnabled = true;
                }
                else if (SeatMode.Called == value)
                {
                    this.Background = new SolidColorBrush(StaticMethods.StringToColor("#a6d785"));
                    this.Foreground = new SolidColorBrush(Colors.White);
                    this.IsEnabled = true;
                }
                else if (SeatMode.Disable == value)
                {
                    this.Background = new SolidColorBrush(Colors.Transparent);
                    this.Foreground = new SolidColorBrush(Colors.DarkGray);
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
