/*
 * A slider whose Value counts milliseconds and whose drag tooltip shows it as hours, minutes and
 * seconds.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Presenter.Controls
{
    class TimeSlider : Slider
    {
        /// <summary>
        /// The formatting runs after the base call, so its text replaces what the base handler
        /// writes into the tooltip.
        /// </summary>
        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            base.OnThumbDragStarted(e);
            FormatAutoToolTipContent();
        }

        protected override void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            base.OnThumbDragDelta(e);
            FormatAutoToolTipContent();
        }

        /// <summary>
        /// Milliseconds become ticks at 10,000 ticks per millisecond: 3,723,000 shows as 01:02:03,
        /// and TotalHours lets the hours pass 24.
        /// </summary>
        private void FormatAutoToolTipContent()
        {
            long millitime = (long)Math.Round(this.Value);
            TimeSpan time = new TimeSpan(millitime * 10000);
            string TimeStampStr = string.Format("{0:D2}:{1:D2}:{2:D2}", (int)time.TotalHours, time.Minutes, time.Seconds);
            this.AutoToolTip.Content = TimeStampStr;
        }

        ToolTip _autoToolTip;
        /// <summary>
        /// Reads Slider's non-public _autoToolTip field by reflection and caches it once found.
        /// </summary>
        ToolTip AutoToolTip
        {
            get
            {
                if (_autoToolTip == null)
                {
                    FieldInfo value = typeof(Slider).GetField("_autoToolTip", BindingFlags.Instance | BindingFlags.NonPublic);
                    _autoToolTip = value.GetValue(this) as ToolTip;
                }
                return _autoToolTip;
            }
        }
    }
}
