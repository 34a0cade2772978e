/*
 * Keeps one Magnifier window per display and passes scale, cursor, refresh and close calls on to
 * each. The first SceneOpen works out a spot size range from the primary screen and creates a
 * window per entry of Screen.AllScreens with its screen and that range. Reopens call the existing
 * windows with null and zeros. OnDisplaySettingsChanged closes and drops the windows, so the next
 * SceneOpen rebuilds the set for the current displays. The constructor hooks SceneRefresh to the
 * application's refresh event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Presenter
{
    class VirtualMagnifier
    {
        List<Magnifier> winList;

        internal VirtualMagnifier()
        {
            winList = new List<Magnifier>();
            ((App)System.Windows.Application.Current).SceneRefresh += new App.SceneRefreshCallback(SceneRefresh);
        }

        /// <summary>
        /// Each window's scene is shut before the window is closed. The new list then makes the
        /// next SceneOpen create fresh windows.
        /// </summary>
        internal void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            foreach (Magnifier win in winList)
            {
                win.SceneClose();
                win.Close();
            }

            winList = new List<Magnifier>();
        }

        internal void SceneRefresh(object sender, EventArgs e)
        {
            foreach (Magnifier win in winList)
            {
                win.SceneRefresh(sender, e);
            }
        }

        internal void UpdateScale(uint s)
        {
            foreach (Magnifier win in winList)
            {
                win.UpdateScale(s);
            }
        }

        internal void UpdateGray(uint g)
        {

        }

        internal void UpdateCursor(bool enable)
        {
            foreach (Magnifier win in winList)
            {
                win.UpdateCursor(enable);
            }
        }

        internal void SceneClose()
        {
            foreach (Magnifier win in winList)
            {
                win.SceneClose();
            }
        }

        /// <summary>
        /// The first screen flagged Primary decides the range. For example, 2560x1440 gives min
        /// (uint)(1440*0.05) = 72 and max 1440. The method falls back to 50..800 only when no
        /// screen is primary.
        /// </summary>
        internal void GetSpotRange(out uint min, out uint max)
        {
            foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
            {
                if (s.Primary)
                {
                    double shorterSide = s.Bounds.Width > s.Bounds.Height ? s.Bounds.Height : s.Bounds.Width;
                    min = (uint)(shorterSide * 0.05);
                    max = (uint)(shorterSide / 1);
                    return;
                }
            }

            min = 50;
            max = 800;
        }

        internal void SceneOpen()
        {
            if (winList.Count > 0)
            {
                foreach (Magnifier win in winList)
                {
                    win.SceneOpen(null, 0, 0);
                }
            }
            else
            {
                uint min = 0;
                uint max = 0;
                // Every new window gets the same min and max, taken from the primary screen.
                GetSpotRange(out min, out max);

                foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
                {
                    Magnifier win = new Magnifier();
                    win.SceneOpen(s, min, max);
                    winList.Add(win);
                }
            }
        }
    }
}
