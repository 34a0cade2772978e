/*
 * Keeps one Dark window per display and hands a scene argument through to each. The first
 * SceneOpen creates a window per entry of Screen.AllScreens with its screen. Later opens pass null
 * as the screen together with the new argument. Unlike the other managers, the constructor does
 * not subscribe to the application's refresh event, so SceneRefresh runs only when a caller
 * invokes it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Forms;
using Model = RenlaVia.Model;

namespace Presenter
{
    class VirtualSilence
    {
        List<Dark> winList;

        internal VirtualSilence()
        {
            winList = new List<Dark>();
        }

        internal void OnDisplaySettingsChanged(Object sender, EventArgs e)
        {
            foreach (Dark win in winList)
            {
                win.SceneClose();
                win.Close();
            }

            // The emptied list makes the next SceneOpen build windows for the current screens.
            winList = new List<Dark>();
        }

        internal void SceneRefresh(Object sender, EventArgs e)
        {
            foreach (Dark win in winList)
            {
                win.SceneRefresh(sender, e);
            }
        }

        internal void SceneClose()
        {
            foreach (Dark d in winList)
            {
                d.SceneClose();
            }
        }

        internal void SceneOpen(Model.SceneArg arg)
        {
            if (winList.Count > 0)
            {
                foreach (Dark win in winList)
                {
                    // The argument is passed again on every reopen, while null keeps each window's
                    // screen.
                    win.SceneOpen(null, arg);
                }
            }
            else
            {
                foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
                {
                    Dark d = new Dark();
                    d.SceneOpen(s, arg);
                    winList.Add(d);
                }
            }
        }
    }
}
