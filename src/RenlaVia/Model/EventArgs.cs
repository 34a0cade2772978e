/*
 * Event-argument carriers: RefreshArg holds a point, drawing and reset flags and three orientation
 * angles, and SceneArg holds a QrTimer list with flags that limit an update to the codes or the
 * timers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using Presenter.Controls;

namespace RenlaVia.Model
{
    internal class RefreshArg : System.EventArgs
    {
        internal Point Point { get; set; }
        internal bool Drawing { get; set; }
        internal bool Reset { get; set; }
        internal Double Pitch { get; set; }
        internal Double Yaw { get; set; }
        internal Double Roll { get; set; }
    }

    internal class SceneArg : System.EventArgs
    {
        internal bool QrCodeOnly { get; set; }
        internal bool TimerOnly { get; set; }
        internal List<QrTimer> QrCodes { get; set; }
    }
}
