/*
 * A WPF text box that edits a whole number of minutes for one timer setting in LocalConfig.
 * TimerMode and TimerRemind pick the setting, which is stored in seconds. NumericBoxLoaded must
 * run before the box reacts to input: it shows the stored value and hooks the input, key and text
 * handlers. The arrow keys, page keys, Inc and Dec all read through the parameterless GetValue and
 * write through SetValue(uint). GetValue falls back to the stored setting when the text is not a
 * number. SetValue clamps to MinValue..MaxValue and writes both the text and the setting. Reload
 * switches TimerMode without the text handler running.
 */
using RenlaVia.Utils;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Presenter.Controls
{
    class NumericBox : TextBox
    {
        public NumericBox() : base()
        {
        }

        internal delegate void DelegateApply();

        #region PublicProperty
        /// <summary>
        /// MaxValue and MinValue bound every value that SetValue and the text handler accept; the
        /// defaults allow the full uint range.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
               DependencyProperty.Register("MaxValue", typeof(uint),
                                           typeof(NumericBox), new PropertyMetadata(uint.MaxValue));
        public static readonly DependencyProperty MinValueProperty =
               DependencyProperty.Register("MinValue", typeof(uint),
                                           typeof(NumericBox), new PropertyMetadata((uint)0));
        /// <summary>
        /// TimerMode is the key passed to LocalConfig, and TimerRemind selects its remind setting
        /// instead of its duration setting.
        /// </summary>
        public static readonly DependencyProperty TimerModeProperty =
               DependencyProperty.Register("TimerMode", typeof(uint),
                                           typeof(NumericBox), new PropertyMetadata((uint)0));
        public static readonly DependencyProperty TimerRemindProperty =
               DependencyProperty.Register("TimerRemind", typeof(bool),
                                           typeof(NumericBox), new PropertyMetadata(false));

        public uint MaxValue
        {
            get { return (uint)this.GetValue(MaxValueProperty); }
            set { this.SetValue(MaxValueProperty, value); }
        }

        public uint MinValue
        {
            get { return (uint)this.GetValue(MinValueProperty); }
            set { this.SetValue(MinValueProperty, value); }
        }

        public uint TimerMode
        {
            get { return (uint)this.GetValue(TimerModeProperty); }
            set { this.SetValue(TimerModeProperty, value); }
        }

        public bool TimerRemind
        {
            get { return (bool)this.GetValue(TimerRemindProperty); }
            set { this.SetValue(TimerRemindProperty, value); }
        }

        /// <summary>
        /// This overload has no parameters, so it is distinct from
        /// DependencyObject.GetValue(DependencyProperty) used by the wrappers above. When Text does
        /// not parse, it reloads the stored seconds as minutes (1500 seconds gives 25), rewrites
        /// Text and puts the caret at the end.
        /// </summary>
        uint GetValue()
        {
            uint ret;
            if (UInt32.TryParse(this.Text, out ret))
            {
                return ret;
            }
            if (TimerRemind)
            {
                ret = (uint)(LocalConfig.GetTimerRemind(TimerMode) / 60);
            }
            else
            {
                ret = (uint)(LocalConfig.GetTimerDuration(TimerMode) / 60);
            }
            this.Text = ret.ToString(CultureInfo.InvariantCulture);
            this.SelectionStart = this.Text.Length;
            return ret;
        }

        /// <summary>
        /// Clamps before storing, so a request of 130 with MaxValue 120 shows 120 and stores 7200
        /// seconds, the unit the getters divide by 60.
        /// </summary>
        void SetValue(uint value)
        {
            if (value > MaxValue)
            {
                value = MaxValue;
            }
            else if (value < MinValue)
            {
                value = MinValue;
            }
            this.Text = value.ToString(CultureInfo.InvariantCulture);
            if (TimerRemind)
            {
                LocalConfig.SetTimerRemind(TimerMode, value * 60);
            }
            else
            {
                LocalConfig.SetTimerDuration(TimerMode, value * 60);
            }
        }

        /// <summary>
        /// The yellow text lasts until the next text change, where NumericBoxTextChanged resets the
        /// foreground to white.
        /// </summary>
        public void ApplyTimer()
        {
            Color color = (Color)System.Windows.Media.ColorConverter.ConvertFromString("Yellow");
            this.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// Each call subscribes the three handlers again. A MinValue above MaxValue is lowered to
        /// it, so clamping always lands inside both bounds.
        /// </summary>
        public void NumericBoxLoaded()
        {
            if (this.MinValue > this.MaxValue)
            {
                this.MinValue = this.MaxValue;
            }

            uint duration;
            if (TimerRemind)
            {
                duration = (uint)(LocalConfig.GetTimerRemind(TimerMode) / 60);
            }
            else
            {
                duration = (uint)(LocalConfig.GetTimerDuration(TimerMode) / 60);
            }
            this.Text = duration.ToString(CultureInfo.InvariantCulture);
            this.SelectionStart = Text.Length;

            this.PreviewTextInput += new TextCompositionEventHandler(NumericBoxPreviewTextInput);
            this.PreviewKeyDown += new KeyEventHandler(NumericBox_PreviewKeyDown);
            this.TextChanged += new TextChangedEventHandler(NumericBoxTextChanged);
            // Turns off the input method editor for this box, so text is not composed through it
            // before reaching the filter.
            InputMethod.SetIsInputMethodEnabled(this, false);
        }

        /// <summary>
        /// TextChanged is detached while Text is replaced, so the clamp and colour logic skips the
        /// reloaded value; it is then reattached. A new delegate for the same method removes the
        /// existing subscription.
        /// </summary>
        public void Reload(uint mode)
        {
            this.TextChanged -= new TextChangedEventHandler(NumericBoxTextChanged);
            TimerMode = mode;
            uint duration;
            if (TimerRemind)
            {
                duration = (uint)(LocalConfig.GetTimerRemind(TimerMode) / 60);
            }
            else
            {
                duration = (uint)(LocalConfig.GetTimerDuration(TimerMode) / 60);
            }
            this.Text = duration.ToString(CultureInfo.InvariantCulture);
            this.SelectionStart = Text.Length;
            this.TextChanged += new TextChangedEventHandler(NumericBoxTextChanged);
        }

        /// <summary>
        /// Rejects any typed text that is not a whole number, such as "-" or "a"; digits pass, and
        /// NumericBoxTextChanged checks the range.
        /// </summary>
        void NumericBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            uint value;
            if (!UInt32.TryParse(e.Text, out value))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// An empty box shows MinValue and returns before the colour reset. A number is clamped,
        /// and the caret stays put unless clamping moves it to the end: with MaxValue 99, "120"
        /// becomes "99". Anything else, such as pasted letters or a value beyond uint range,
        /// reverts to the stored setting.
        /// </summary>
        void NumericBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            uint value;
            if (string.IsNullOrEmpty(Text))
            {
                value = MinValue;
                Text = value.ToString(CultureInfo.InvariantCulture);
                this.SelectionStart = Text.Length;
                return;
            }

            if (UInt32.TryParse(Text, out value))
            {
                int start = this.SelectionStart;
                if (value > MaxValue)
                {
                    value = MaxValue;
                    start = Text.Length;
                }
                else if (value < MinValue)
                {
                    value = MinValue;
                    start = Text.Length;
                }
                Text = value.ToString(CultureInfo.InvariantCulture);
                this.SelectionStart = start;
            }
            else
            {
                if (TimerRemind)
                {
                    value = (uint)(LocalConfig.GetTimerRemind(TimerMode) / 60);
                }
                else
                {
                    value = (uint)(LocalConfig.GetTimerDuration(TimerMode) / 60);
                }
                Text = value.ToString(CultureInfo.InvariantCulture);
                this.SelectionStart = Text.Length;
            }
            Color color = (Color)System.Windows.Media.ColorConverter.ConvertFromString("White");
            this.Foreground = new SolidColorBrush(color);
        }


        /// <summary>
        /// Takes the same step as the Up key, without moving the caret.
        /// </summary>
        public void Inc()
        {
            uint value = GetValue();
            value++;
            SetValue(value);
        }

        /// <summary>
        /// Takes the same step as the Down key; 0 stays 0, and SetValue then raises it to MinValue.
        /// </summary>
        public void Dec()
        {
            uint value = GetValue();
            if (uint.MinValue < value)
            {
                value--;
            }
            else
            {
                value = 0;
            }
            SetValue(value);
        }

        /// <summary>
        /// Up and Down step by 1, and PageUp and PageDown step by 10, before SetValue clamps the
        /// result. Setting Handled keeps the text box from moving its own caret for these keys;
        /// other keys pass through.
        /// </summary>
        void NumericBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            uint value;
            switch (e.Key)
            {
                case Key.Up:
                    value = GetValue();
                    value++;
                    SetValue(value);
                    this.SelectionStart = Text.Length;
                    e.Handled = true;
                    break;
                case Key.Down:
                    value = GetValue();
                    if (uint.MinValue < value)
                    {
                        value--;
                    }
                    else
                    {
                        value = 0;
                    }
                    SetValue(value);
                    this.SelectionStart = Text.Length;
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    value = GetValue();
                    value += 10;
                    SetValue(value);
                    this.SelectionStart = Text.Length;
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    value = GetValue();
                    // At 10 or below the subtraction is skipped so the unsigned value cannot wrap;
                    // 7 becomes 0 before clamping.
                    if (10 < value)
                    {
                        value -= 10;
                    }
                    else
                    {
                        value = 0;
                    }
                    SetValue(value);
                    this.SelectionStart = Text.Length;
                    e.Handled = true;
                    break;
                default:
                    break;
            }
        }
        #endregion PublicProperty
    }
}
