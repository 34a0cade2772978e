/*
 * Keeps one Laser window per display and passes refresh, scale and close calls on to each of them.
 * The first SceneOpen works out a spot size range from the primary screen and builds one window
 * per entry of Screen.AllScreens, giving each its screen and that range. Later opens call the
 * existing windows with null and zeros instead. OnDisplaySettingsChanged closes and drops every
 * window so the next open rebuilds them. The constructor hooks SceneRefresh to the application's
 * refresh event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Presenter
{
    class VirtualLaser
    {
        List<Laser> winList;

        internal VirtualLaser()
        {
            winList = new List<Laser>();
            ((App)System.Windows.Application.Current).SceneRefresh += new App.SceneRefreshCallback(SceneRefresh);
        }

        internal void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            foreach (Laser win in winList)
            {
                win.SceneClose();
                win.Close();
            }

            // With a fresh list, the next SceneOpen creates windows for the screens as they are
            // now.
            winList = new List<Laser>();
        }

        internal void SceneRefresh(object sender, EventArgs e)
        {
            foreach (Laser win in winList)
            {
                win.SceneRefresh(sender, e);
            }
        }

        internal void UpdateScale(uint s)
        {
            foreach (Laser win in winList)
            {
                win.UpdateScale(s);
            }
        }

        internal void SceneClose()
        {
            foreach (Laser win in winList)
            {
                win.SceneClose();
            }
        }

        /// <summary>
        /// The range comes from the shorter side of the primary screen. A 1920x1080 primary gives
        /// min (uint)(1080*0.05) = 54 and max 1080. If no screen reports Primary, the fixed range
        /// 50..800 is used.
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
                foreach (Laser win in winList)
                {
                    win.SceneOpen(null, 0, 0);
                }
            }
            else
            {
                uint min = 0;
                uint max = 0;
                // The range is worked out once per build, so every window gets the primary
                // screen's range, not one based on its own screen.
                GetSpotRange(out min, out max);

                foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
                {
                    Laser win = new Laser();
                    win.SceneOpen(s, min, max);
                    winList.Add(win);
                }
            }
        }
    }
}
