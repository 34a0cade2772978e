/*
 * Keeps one Inkmark drawing window per display and passes each scene command on to all of them.
 * The first SceneOpen builds the list from Screen.AllScreens and gives each window its screen.
 * Later opens reuse the list and pass null, so each window keeps its stored screen.
 * OnDisplaySettingsChanged closes and drops every window, so the next open rebuilds for the new
 * layout. The constructor hooks SceneRefresh to the application's refresh event, so refresh ticks
 * reach every window without any caller passing them on.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;

namespace Presenter
{
    class VirtualInkmark
    {
        /// <summary>
        /// Holds the windows in Screen.AllScreens order from when they were built; it is empty
        /// until the first SceneOpen and again after a display change.
        /// </summary>
        List<Inkmark> winList;

        internal VirtualInkmark()
        {
            winList = new List<Inkmark>();
            ((App)System.Windows.Application.Current).SceneRefresh += new App.SceneRefreshCallback(SceneRefresh);
        }

        internal void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            foreach (Inkmark win in winList)
            {
                win.SceneClose();
                win.Close();
            }

            // An empty list makes the next SceneOpen take the branch that creates the windows.
            winList = new List<Inkmark>();
        }

        internal void DrawLine(object sender, EventArgs e)
        {
            foreach (Inkmark win in winList)
            {

            }
        }

        internal void SceneClose()
        {
            foreach (Inkmark win in winList)
            {
                win.SceneClose();
            }
        }

        internal void SceneOpen()
        {
            if (winList.Count > 0)
            {
                foreach (Inkmark win in winList)
                {
                    // Passing null makes each window reuse its stored screen while it reads the
                    // DPI again and resizes.
                    win.SceneOpen(null);
                }
            }
            else
            {
                foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
                {
                    Inkmark win = new Inkmark();
                    win.SceneOpen(s);
                    winList.Add(win);
                }
            }
        }

        internal void SceneRefresh(object sender, EventArgs e)
        {
            foreach (Inkmark win in winList)
            {
                win.SceneRefresh(sender, e);
            }
        }

        internal void SceneDrawStart()
        {
            if (winList.Count > 0)
            {
                foreach (Inkmark win in winList)
                {
                    win.SceneDrawStart(false);
                }
            }
        }

        internal void SceneClear()
        {
            if (winList.Count > 0)
            {
                foreach (Inkmark win in winList)
                {
                    win.SceneClear(null);
                }
            }
        }
    }
}
