/*
 * Keeps one Spotlight window per display and passes scale, gray, cursor, refresh and close calls
 * on to each. The first SceneOpen works out a spot size range from the primary screen and builds a
 * window per entry of Screen.AllScreens with its screen and that range. Later opens call the
 * existing windows with null and zeros. OnDisplaySettingsChanged closes and drops every window so
 * the next SceneOpen rebuilds them. The constructor hooks SceneRefresh to the application's
 * refresh event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Presenter
{
    class VirtualSpotlight
    {
        List<Spotlight> winList;

        internal VirtualSpotlight()
        {
            winList = new List<Spotlight>();
            ((App)System.Windows.Application.Current).SceneRefresh += new App.SceneRefreshCallback(SceneRefresh);
        }

        internal void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            foreach (Spotlight win in winList)
            {
                win.SceneClose();
                win.Close();
            }

            winList = new List<Spotlight>();
        }

        internal void SceneRefresh(object sender, EventArgs e)
        {
            foreach (Spotlight win in winList)
            {
                win.SceneRefresh(sender, e);
            }
        }

        /// <summary>
        /// The value is passed on unchanged; Spotlight.UpdateScale reads it as 0-100 across each
        /// window's own stored spot range.
        /// </summary>
        internal void UpdateScale(uint s)
        {
            foreach (Spotlight win in winList)
            {
                win.UpdateScale(s);
            }
        }

        /// <summary>
        /// Gray 0-100 becomes overlay opacity in Spotlight.UpdateGray, from 20% black at 0 to fully
        /// opaque at 100.
        /// </summary>
        internal void UpdateGray(uint g)
        {
            foreach (Spotlight win in winList)
            {
                win.UpdateGray(g);
            }
        }

        internal void UpdateCursor(bool enable)
        {
            foreach (Spotlight win in winList)
            {
                win.UpdateCursor(enable);
            }
        }

        internal void SceneClose()
        {
            foreach (Spotlight win in winList)
            {
                win.SceneClose();
            }
        }

        /// <summary>
        /// Uses the shorter side of the first primary screen: 1280x1024 gives min (uint)(1024*0.05)
        /// = 51 and max 1024. It falls back to 50..800 when no screen is primary.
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
                foreach (Spotlight win in winList)
                {
                    // A null screen makes each Spotlight keep its stored screen and range. The
                    // zeros are ignored, because Spotlight.SceneOpen copies min and max only when
                    // a screen is given.
                    win.SceneOpen(null, 0, 0);
                }
            }
            else
            {
                uint min = 0;
                uint max = 0;
                // The range is computed once, before any window exists, and is shared by all of
                // them.
                GetSpotRange(out min, out max);

                foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
                {
                    Spotlight win = new Spotlight();
                    win.SceneOpen(s, min, max);
                    winList.Add(win);
                }
            }
        }
    }
}
