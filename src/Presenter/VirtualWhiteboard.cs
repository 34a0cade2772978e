/*
 * Keeps one Whiteboard window per display and passes open, close, refresh, draw-start and clear
 * calls on to each. The first SceneOpen creates a window for every entry of Screen.AllScreens and
 * hands it its screen. Later opens pass null to the existing windows instead.
 * OnDisplaySettingsChanged closes and drops them all so the next open matches the new layout. The
 * constructor hooks SceneRefresh to the application's refresh event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;

namespace Presenter
{
    class VirtualWhiteboard
    {
        List<Whiteboard> winList;

        internal VirtualWhiteboard()
        {
            winList = new List<Whiteboard>();
            ((App)System.Windows.Application.Current).SceneRefresh += new App.SceneRefreshCallback(SceneRefresh);
        }

        internal void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            foreach (Whiteboard win in winList)
            {
                win.SceneClose();
                win.Close();
            }

            // A new empty list makes the next SceneOpen take the branch that creates the windows.
            winList = new List<Whiteboard>();
        }

        internal void DrawLine(object sender, EventArgs e)
        {
            foreach (Whiteboard win in winList)
            {

            }
        }

        internal void SceneClose()
        {
            foreach (Whiteboard win in winList)
            {
                win.SceneClose();
            }
        }

        internal void SceneOpen()
        {
            if (winList.Count > 0)
            {
                foreach (Whiteboard win in winList)
                {
                    // Null makes each window reuse the screen it was created with.
                    win.SceneOpen(null);
                }
            }
            else
            {
                foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
                {
                    Whiteboard win = new Whiteboard();
                    win.SceneOpen(s);
                    winList.Add(win);
                }
            }
        }

        internal void SceneRefresh(object sender, EventArgs e)
        {
            foreach (Whiteboard win in winList)
            {
                win.SceneRefresh(sender, e);
            }
        }

        /// <summary>
        /// The count check only skips an empty loop; with no windows open, the call does nothing.
        /// </summary>
        internal void SceneDrawStart()
        {
            if (winList.Count > 0)
            {
                foreach (Whiteboard win in winList)
                {
                    win.SceneDrawStart(false);
                }
            }
        }

        internal void SceneClear()
        {
            if (winList.Count > 0)
            {
                foreach (Whiteboard win in winList)
                {
                    win.SceneClear(null);
                }
            }
        }
    }
}
