/*
 * Handles the settings controls for ink annotation, the electronic whiteboard, remote-control key
 * mapping and microphone recording. The two enable checkboxes write their flag to LocalConfig and
 * then call SceneMapSync; if that fails, they put the old value back later through the dispatcher.
 * Pen radio buttons set the pen mode and load that mode's saved colour onto a slider. Moving the
 * slider only previews the colour, and the mouse-up handler saves it under the current mode. Key
 * combo boxes are matched to a key number and event by their names, filled from HotKeyRegister,
 * and pushed to DeviceHid when the list closes. Recording shares microphoneMutex between the UI
 * thread and the capture thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Web;
using CSCore;
using Presenter.Windows;
using Presenter.Controls;

using RenlaVia.Device;
using RenlaVia.Utils;
using RenlaVia.Model.HotKey;

namespace Presenter
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 墨迹设置

        /// <summary>
        /// Runs when the ink checkbox changes. The new flag is stored before SceneMapSync runs, so
        /// the sync works with the requested state. A false result means the change would leave no
        /// scene enabled.
        /// </summary>
        private void OnCheckboxInkmarkEnable(object sender, RoutedEventArgs e)
        {
            bool enable = checkboxInkmarkEnable.IsChecked == true;
            LocalConfig.AnnotationEnable = enable; // 这里提前更新状态值, 是为了后续按钮回滚处理
            
            if (SceneMapSync() == false)
            {
                // The rollback is queued rather than done inside this handler, so the checkbox is
                // reset after the current change has finished. The handler is taken off Checked
                // while IsChecked is reverted, so a revert back to true does not run this method
                // again.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LocalConfig.AnnotationEnable = !enable;

                    checkboxInkmarkEnable.Checked -= OnCheckboxInkmarkEnable;
                    checkboxInkmarkEnable.IsChecked = !enable;
                    checkboxInkmarkEnable.Checked += OnCheckboxInkmarkEnable;
                    
                    MsgWnd.Show(this, "MessageTitleWarning", "DisableAllSceneIsForbidden", MSG_ICON_TYPE.MSG_ICON_WARNING);
                }));
                Trace.WriteLine("无法关闭所有场景");
                return;
            }

            // The label is only updated on the success path, so after a rollback it keeps the text
            // of the earlier state.
            labelInkmarkEnable.Content = LocalConfig.AnnotationEnable ? StaticMethods.GetResource("LabelInkmarkEnable") : StaticMethods.GetResource("LabelInkmarkDisable");
            Trace.WriteLine(string.Format("墨迹功能: {0} ", enable? "开启" : "关闭"));
        }

        /// <summary>
        /// Both pen radio buttons share this handler, which tells them apart by the sender. Any
        /// other sender changes nothing.
        /// </summary>
        private void buttonMarkupPenChecked(object sender, RoutedEventArgs e)
        {
            RadioButton button = (RadioButton)sender;
            if (button == buttonInkmarkFluorescent)
            {
                Trace.WriteLine("无痕标注: 荧光笔");

                // The highlighter preview uses a thickness of 10 and the watercolour pen uses 2.
                sceneInkmark.StrokeThickness = 10;

                // The mode is stored before the slider is moved, so that OnInkmarkColorFinalChange
                // later saves the colour into this mode's slot. The slider then shows the colour
                // that was last saved for the highlighter.
                LocalConfig.AnnotationMode = (uint)AnnotationMode.ANNOTATION_HIGHLIGHTER;
                sliderInkmarkColor.Value =  LocalConfig.AnnotationHighlighterCustomColor;
            }
            else if (button == buttonInkmarkPencil)
            {
                Trace.WriteLine("无痕标注: 水彩笔");

                sceneInkmark.StrokeThickness = 2;

                LocalConfig.AnnotationMode = (uint)AnnotationMode.ANNOTATION_WATERCOLOUR_PEN;
                sliderInkmarkColor.Value =  LocalConfig.AnnotationWaterCustomColor;
            }
        }

        /// <summary>
        /// Saves the colour on mouse-up only, because dragging only previews it. The slider value
        /// is rounded to a whole position, so 37.6 is saved as 38.
        /// </summary>
        private void OnInkmarkColorFinalChange(object sender, MouseButtonEventArgs e)
        {
            uint tmp = (uint)Math.Round(sliderInkmarkColor.Value);
            // Only the watercolour mode writes to its own slot. Every other mode value, including
            // the highlighter, writes the highlighter slot.
            if (LocalConfig.AnnotationMode == (uint)AnnotationMode.ANNOTATION_WATERCOLOUR_PEN)
            {
                LocalConfig.AnnotationWaterCustomColor = tmp;
            }
            else
            {
                LocalConfig.AnnotationHighlighterCustomColor = tmp;
            }

            // The logged colour comes from AnnotationCustomColor, which reads the colour back from
            // the saved settings rather than from the slider.
            System.Windows.Media.Color clr = LocalConfig.AnnotationCustomColor();
            Trace.WriteLine(string.Format("保存墨迹颜色: {0} RGB:{1},{2},{3}", tmp, clr.R, clr.G, clr.B));
        }

        /// <summary>
        /// Previews the colour while the slider moves. The null check covers the handler firing
        /// while the window's XAML is still loading, before the slider field has been assigned.
        /// </summary>
        private void OnInkmarkColorChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderInkmarkColor == null)
            {
                return;
            }

            uint tmp = (uint)Math.Round(sliderInkmarkColor.Value);
            // The slider's Maximum is passed as the length of the colour line, so the same
            // position can give a different colour if the slider range changes.
            System.Windows.Media.Color clr = LocalConfig.LineToColor(tmp, (uint)sliderInkmarkColor.Maximum);

            rectangleInkmarkColor.Fill = new SolidColorBrush(clr);
            // The same brush colour is used both for the swatch and for the stroke of the ink
            // preview.
            sceneInkmark.Stroke = new SolidColorBrush(clr);

            Trace.WriteLine(string.Format("墨迹颜色: {0} RGB:{1},{2},{3}", tmp, clr.R, clr.G, clr.B));
        }

        #endregion

        #region 电子白板设置

        /// <summary>
        /// Works the same way as the ink checkbox: the flag is set before SceneMapSync, and a
        /// failure reverts it through the dispatcher without running this handler again.
        /// </summary>
        private void OnCheckboxWhiteboardEnable(object sender, RoutedEventArgs e)
        {
            bool enable = checkboxWhiteboardEnable.IsChecked == true;
            LocalConfig.WhiteboardEnable = enable; // 这里提前更新状态值, 是为了后续按钮回滚处理
            
            if (SceneMapSync() == false)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LocalConfig.WhiteboardEnable = !enable;

                    checkboxWhiteboardEnable.Checked -= OnCheckboxWhiteboardEnable;
                    checkboxWhiteboardEnable.IsChecked = !enable;
                    checkboxWhiteboardEnable.Checked += OnCheckboxWhiteboardEnable;
                    
                    MsgWnd.Show(this, "MessageTitleWarning", "DisableAllSceneIsForbidden", MSG_ICON_TYPE.MSG_ICON_WARNING);
                }));
                Trace.WriteLine("无法关闭所有场景");
                return;
            }

            labelWhiteboardEnable.Content = LocalConfig.WhiteboardEnable ? StaticMethods.GetResource("LabelWhiteboardEnable") : StaticMethods.GetResource("LabelWhiteboardDisable");

            Trace.WriteLine(string.Format("电子白板功能: {0} ", enable? "开启" : "关闭"));
        }

        /// <summary>
        /// Shows the whiteboard sample. Its background comes from whichever colour radio button is
        /// checked, and its pen colour comes from the current slider position. If no radio button
        /// is checked, the existing fill stays.
        /// </summary>
        private void WhiteboardSample()
        {
            sceneWhiteboard.Visibility = Visibility.Visible;

            // 白板样本的颜色
            if (buttonWhiteboardWhite.IsChecked == true)
            {
                Trace.WriteLine("电子白板颜色: 白色");
                // These fixed RGB values are used only by the sample. buttonWhiteboardColorChecked
                // fills the same path from WhiteboardBackgroundColor instead.
                sceneWhiteboardPath.Fill = new SolidColorBrush(Color.FromRgb(255, 255, 224));
            }
            else if (buttonWhiteboardBlack.IsChecked == true)
            {
                Trace.WriteLine("电子白板颜色: 黑色");
                sceneWhiteboardPath.Fill = new SolidColorBrush(Color.FromRgb(16, 16, 0));
            }
            else if (buttonWhiteboardGreen.IsChecked == true)
            {
                sceneWhiteboardPath.Fill = new SolidColorBrush(Color.FromRgb(52, 105, 28));
                Trace.WriteLine("电子白板颜色: 绿色");
            }

            // 白板样本画笔颜色
            uint tmp = (uint)Math.Round(sliderWhiteboardPenColor.Value);
            // The pen colour is worked out the same way as in OnWhiteboardPenColorChange. The
            // swatch and the demo text are only updated when the swatch exists.
            System.Windows.Media.Color clr = LocalConfig.LineToColor(tmp, (uint)sliderWhiteboardPenColor.Maximum);
            if (rectangleWhiteboardPenColor != null)
            {
                rectangleWhiteboardPenColor.Fill = new SolidColorBrush(clr);
                labelWhiteboardDemo.Foreground = new SolidColorBrush(clr);
            }
            Trace.WriteLine(string.Format("白板画笔颜色: {0} RGB:{1},{2},{3}", tmp, clr.R, clr.G, clr.B));
        }

        /// <summary>
        /// The pen mode is shown on the demo text by its weight: bold for the highlighter, normal
        /// for the watercolour pen. The mode is stored before the slider is loaded with that mode's
        /// saved colour.
        /// </summary>
        private void buttonWhiteboardPenChecked(object sender, RoutedEventArgs e)
        {
            RadioButton button = (RadioButton)sender;
            if (button == buttonWhiteboardFluorescent)
            {
                Trace.WriteLine("电子白板: 荧光笔");

                labelWhiteboardDemo.FontWeight = FontWeights.Bold;

                LocalConfig.WhiteboardMode = (uint)WhiteboardPenMode.WHITEBOARD_HIGHLIGHTER;
                sliderWhiteboardPenColor.Value =  LocalConfig.WhiteboardHighlighterCustomColor;
            }
            else if (button == buttonWhiteboardPencil)
            {
                Trace.WriteLine("电子白板: 水彩笔");

                labelWhiteboardDemo.FontWeight = FontWeights.Normal;

                LocalConfig.WhiteboardMode = (uint)WhiteboardPenMode.WHITEBOARD_WATERCOLOUR_PEN;
                sliderWhiteboardPenColor.Value =  LocalConfig.WhiteboardWaterCustomColor;
            }
        }

        /// <summary>
        /// Saves the rounded slider position under the current pen mode on mouse-up. The
        /// watercolour mode has its own slot, and every other mode writes the highlighter slot.
        /// </summary>
        private void OnWhiteboardPenColorFinalChange(object sender, MouseButtonEventArgs e)
        {
            uint tmp = (uint)Math.Round(sliderWhiteboardPenColor.Value);
            if (LocalConfig.WhiteboardMode == (uint)WhiteboardPenMode.WHITEBOARD_WATERCOLOUR_PEN)
            {
                LocalConfig.WhiteboardWaterCustomColor = tmp;
            }
            else
            {
                LocalConfig.WhiteboardHighlighterCustomColor = tmp;
            }

            // The logged colour is worked out again from the slider rather than read back from the
            // settings.
            System.Windows.Media.Color clr = LocalConfig.LineToColor(tmp, (uint)sliderWhiteboardPenColor.Maximum);

            Trace.WriteLine(string.Format("保存白板画笔颜色: {0} RGB:{1},{2},{3}", tmp, clr.R, clr.G, clr.B));
        }

        /// <summary>
        /// Previews the pen colour while dragging. It is guarded against running before the slider
        /// and the swatch have been created.
        /// </summary>
        private void OnWhiteboardPenColorChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderWhiteboardPenColor == null)
            {
                return;
            }

            uint tmp = (uint)Math.Round(sliderWhiteboardPenColor.Value);
            System.Windows.Media.Color clr = LocalConfig.LineToColor(tmp, (uint)sliderWhiteboardPenColor.Maximum);

            if (rectangleWhiteboardPenColor != null)
            {
                rectangleWhiteboardPenColor.Fill = new SolidColorBrush(clr);
                labelWhiteboardDemo.Foreground = new SolidColorBrush(clr);
            }

            Trace.WriteLine(string.Format("白板画笔颜色: {0} RGB:{1},{2},{3}", tmp, clr.R, clr.G, clr.B));
        }

        /// <summary>
        /// Stores the chosen background and repaints the sample from the colour the settings give
        /// for it. Marking the event handled stops the Checked event from bubbling further up the
        /// element tree.
        /// </summary>
        private void buttonWhiteboardColorChecked(object sender, RoutedEventArgs e)
        {
            RadioButton button = (RadioButton)sender;
            if (button == buttonWhiteboardGreen)
            {
                Trace.WriteLine("电子白板颜色: 绿色");
                LocalConfig.WhiteboardBackground = (uint)WhiteboardMode.WHITEBOARD_GREEN;
            }
            else if (button == buttonWhiteboardWhite)
            {
                Trace.WriteLine("电子白板颜色: 白色");
                LocalConfig.WhiteboardBackground = (uint)WhiteboardMode.WHITEBOARD_WHITE;
            }
            else if (button == buttonWhiteboardBlack)
            {
                Trace.WriteLine("电子白板颜色: 黑色");
                LocalConfig.WhiteboardBackground = (uint)WhiteboardMode.WHITEBOARD_BLACK;
            }

            // The fill is read back through WhiteboardBackgroundColor, so the sample shows the
            // colour the settings give for the stored value. An unknown sender leaves the stored
            // value as it was.
            sceneWhiteboardPath.Fill = new SolidColorBrush(LocalConfig.WhiteboardBackgroundColor());

            e.Handled = true;
        }

        /// <summary>
        /// Saves in the same way as OnWhiteboardPenColorFinalChange, but logs the colour read back
        /// from WhiteboardCustomColor.
        /// </summary>
        private void OnWhiteboardColorFinalChange(object sender, MouseButtonEventArgs e)
        {
            uint tmp = (uint)Math.Round(sliderWhiteboardPenColor.Value);
            if (LocalConfig.WhiteboardMode == (uint)WhiteboardPenMode.WHITEBOARD_WATERCOLOUR_PEN)
            {
                LocalConfig.WhiteboardWaterCustomColor = tmp;
            }
            else
            {
                LocalConfig.WhiteboardHighlighterCustomColor = tmp;
            }


            System.Windows.Media.Color clr = LocalConfig.WhiteboardCustomColor();

            Trace.WriteLine(string.Format("保存白板画笔颜色: {0} RGB:{1},{2},{3}", tmp, clr.R, clr.G, clr.B));
        }

        /// <summary>
        /// Previews the slider position on the swatch only. Unlike OnWhiteboardPenColorChange, it
        /// leaves the demo text colour alone.
        /// </summary>
        private void OnWhiteboardColorChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            uint tmp = (uint)Math.Round(sliderWhiteboardPenColor.Value);
            System.Windows.Media.Color clr = LocalConfig.LineToColor(tmp, (uint)sliderWhiteboardPenColor.Maximum);
            rectangleWhiteboardPenColor.Fill = new SolidColorBrush(clr);

            Trace.WriteLine(string.Format("白板画笔颜色: {0} RGB:{1},{2},{3}", tmp, clr.R, clr.G, clr.B));
        }

        #endregion

        #region 遥控器按键设置

        /// <summary>
        /// Positions and shows key controls by name. Only Absolute entries are applied: the key is
        /// the control's name, its prefix decides whether a Label or a ComboBox is looked up, and X
        /// and Y become the left and top margins.
        /// </summary>
        private void KeyControlsLayout(Dictionary<string, KeyControlLayout> layouts)
        {
            foreach(KeyValuePair<string, KeyControlLayout> item in layouts)
            {
                if (item.Value.Mode == LayoutMode.Absolute)
                {
                    if (item.Key.StartsWith("label"))
                    {
                        var label = LogicalTreeHelper.FindLogicalNode(this, item.Key) as System.Windows.Controls.Label;
                        if (label != null)
                        {
                            // Names that are not found, or that are found with a different control
                            // type, are skipped without notice. Hidden, rather than Collapsed,
                            // keeps each control's space in the layout.
                            label.Margin = new Thickness(item.Value.X, item.Value.Y, 0, 0);
                            label.Visibility = item.Value.Enable ? Visibility.Visible : Visibility.Hidden;
                        }
                    }
                    else if (item.Key.StartsWith("combox"))
                    {
                        var box = LogicalTreeHelper.FindLogicalNode(this, item.Key) as System.Windows.Controls.ComboBox;
                        if (box != null)
                        {
                            box.Margin = new Thickness(item.Value.X, item.Value.Y, 0, 0);
                            box.Visibility = item.Value.Enable ? Visibility.Visible : Visibility.Hidden;
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Looks for an exact model match first. If there is none, it takes the first layout key
        /// that appears anywhere inside the model string; for example, a key "H116" would match the
        /// model "H116A". When several keys fit, the dictionary's enumeration order decides which
        /// one wins.
        /// </summary>
        private string GetKeyLayoutImage(string model)
        {
            ModelKeyControlLayout layout;
            if (ModelLayout.TryGetValue(model, out layout) == true)
            {
                return layout.ImageName;
            }

            // 容忍度带问题，Part-A型号只关注到数字名称
            foreach (var item in ModelLayout)
            {
                if (model.Contains(item.Key))
                {
                    return ModelLayout[item.Key].ImageName;
                }
            }

            // This fixed image name is returned for models that match no layout at all.
            return "KeyH116.png";
        }

        /// <summary>
        /// Uses the same exact-then-substring matching as GetKeyLayoutImage, but returns the whole
        /// layout. When it returns false, layout keeps the default value that TryGetValue gave it.
        /// </summary>
        private bool GetKeyLayoutByModel(string model, out ModelKeyControlLayout layout)
        {
            if (ModelLayout.TryGetValue(model, out layout) == true)
            {
                return true;
            }

            // 容忍度带问题，Part-A型号只关注到数字名称
            foreach (var item in ModelLayout)
            {
                if (model.Contains(item.Key))
                {
                    layout = ModelLayout[item.Key];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies a model's key layout and returns its demo image, or null for an unknown model.
        /// The detail sets of the Anchor entries are applied first and the top-level entries last,
        /// so a control named in both ends up where the top-level entry puts it.
        /// </summary>
        private string KeyConfigurationLayout(string model)
        {
            if (GetKeyLayoutByModel(model, out ModelKeyControlLayout layout) == false)
            {
                return null;
            }

            foreach (var item in layout.Layout)
            {
                if (item.Value.Mode == LayoutMode.Anchor)
                {
                    var details = item.Value.GetDetails();
                    if (details != null)
                    {
                        KeyControlsLayout(details);
                    }
                }
            };

            KeyControlsLayout(layout.Layout);

            return layout.ImageDemo;
        }

        /// <summary>
        /// Resets the key tab. Every combo box and every label whose name starts with labelK is
        /// hidden, and they only become visible again when KeyControlsLayout applies an enabled
        /// entry for them. Only enabled combo boxes whose names can be parsed get their item lists.
        /// </summary>
        private void KeyConfigurationInit()
        {
            foreach (var item in tabKeyGrid.Children)
            {
                if (item is ComboBox)
                {
                    ComboBox combobox = item as ComboBox;
                    combobox.Visibility = Visibility.Hidden;

                    if (combobox.IsEnabled)
                    {
                        // These values are only the starting point; ComboxGetBindKey overwrites
                        // them when it parses the name.
                        byte index = 0;
                        HotKeyEvent ev = new HotKeyEvent(HotKeyEvent.None);
                        if (ComboxGetBindKey(combobox.Name, ref index, ref ev))
                        {
                            ComboxInitialItems(ref combobox, index, ev);
                        }
                    }
                }
                else if (item is System.Windows.Controls.Label)
                {
                    System.Windows.Controls.Label label = (System.Windows.Controls.Label)item;
                    if (label.Name.StartsWith("labelK"))
                    {
                        label.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
            };
        }

        /// <summary>
        /// Makes the box fit the selected item's text: the measured width at size 14, plus 28 more.
        /// A box with no selected ComboBoxItem keeps its current width.
        /// </summary>
        private void ComboxAutoWidth(ref ComboBox combobox)
        {
            ComboBoxItem item = combobox.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                combobox.Width = LocalConfig.MeasureTextWidth(item.Content.ToString(), 14, "Microsoft YaHei") + 28;
            }
        }

        /// <summary>
        /// Fills a box with the hot keys registered for this key index and event. Each item keeps
        /// its HotKey in DataContext, which OnComboxDropDownClosed reads back.
        /// </summary>
        private void ComboxInitialItems(ref ComboBox combobox, byte index, HotKeyEvent ev)
        {
            var list = HotKeyRegister.GetHotKeys(index, ev);

            combobox.Items.Clear();
            int i = 0, default_select = 0;
            foreach (var key in list)
            {
                var item = new ComboBoxItem();
                
                // 按键说明文字设定
                item.Content = key.ResName;
                item.DataContext = key;
                combobox.Items.Add(item);

                // The default is the last entry whose code name is "Inkmark". If there is no such
                // entry, it is the first item.
                if (key.Code.Name == "Inkmark")
                {
                    default_select = i;
                }
                i++;
            }

            // The default is only applied when nothing is selected. Clearing Items above normally
            // resets the selection, so a refilled box lands on the default.
            if (combobox.SelectedIndex < 0)
            {
                combobox.SelectedIndex = default_select;
            }

            ComboxAutoWidth(ref combobox);
        }

        /// <summary>
        /// Splits a control name into a key index and an event. In "comboxK3DClick" the key group
        /// is "3" and the event group is "DClick", giving index 2 and DOUBLE_CLICK. A name that
        /// does not match returns false and leaves both outputs unchanged.
        /// </summary>
        private bool ComboxGetBindKey(string name, ref byte index, ref HotKeyEvent ev)
        {
            Regex regex = new Regex(@"\w+K(?<key>\d+)(?<event>\w+)$");
            Match match = regex.Match(name);
            if (match.Success)
            {
                // Names are numbered from 1 and indexes from 0. The number is narrowed to a byte,
                // and the subtraction wraps, so K0 gives 255. Because the index is written before
                // the event is checked, an unknown event returns false with the index already
                // changed.
                index = (byte)Convert.ToUInt16(match.Groups["key"].Value);
                index -= 1;

                switch(match.Groups["event"].Value)
                {
                    case "Down":
                        ev = new HotKeyEvent(HotKeyEvent.DOWN);
                        break;
                    case "Up":
                        ev = new HotKeyEvent(HotKeyEvent.UP);
                        break;
                    case "Click":
                        ev = new HotKeyEvent(HotKeyEvent.CLICK);
                        break;
                    case "DClick":
                        ev = new HotKeyEvent(HotKeyEvent.DOUBLE_CLICK);
                        break;
                    case "Press":
                        ev = new HotKeyEvent(HotKeyEvent.PRESS);
                        break;
                    case "LPress":
                        ev = new HotKeyEvent(HotKeyEvent.LONG_PRESS);
                        break;
                    default:
                        Trace.WriteLine(string.Format("无法确定事件({0})名称", name));
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the selected hot key to the device when the list closes. Closing while the pointer
        /// is not over the box does nothing, so no mapping is sent and the width is not recomputed.
        /// </summary>
        private void OnComboxDropDownClosed(object sender, EventArgs e)
        {
            ComboBox box = sender as ComboBox;
            if (box.IsMouseOver == false)
            {
                return;
            }

            byte index = 0;
            HotKeyEvent ev = new HotKeyEvent(HotKeyEvent.None);
            if (ComboxGetBindKey(box.Name, ref index, ref ev) == false)
            {
                return;
            }

            ComboBoxItem item = box.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                HotKey key = item.DataContext as HotKey;
                if (key != null)
                {
                    // A customizable key opens the custom dialog with the key's current code. The
                    // device and the item text are only updated when the dialog is confirmed and
                    // the code has actually changed.
                    if (key.Customized == true)
                    {
                        var window = new CustomWindow(key.Code);

                        if (window.ShowDialog() == true)
                        {
                            if (key.Code.Equals(window.Code, true) == false)
                            {
                                key.Code = window.Code;
                                DeviceHid.SetKeymap(key);
                                item.Content = key.ResName;
                                Trace.WriteLine(string.Format("按键： {0}，事件： {1}， 配置为快捷键： {2}", index, ev.Description(), item.Content));
                            }
                        }
                    }
                    else
                    {
                        // A fixed key is sent every time the list closes over the box, even when
                        // the same item is chosen again.
                        DeviceHid.SetKeymap(key);
                        Trace.WriteLine(string.Format("按键： {0}，事件： {1}， 配置为快捷键： {2}", index, ev.Description(), item.Content));
                    }
                }
            }
            // The width is recomputed because a custom key can change the item text.
            ComboxAutoWidth(ref box);
        }

        private ComboBox FindComboxByHotKey(HotKey key)
        {
            // The keys tab holds the Windows keys only; events of another operating system have
            // no control.
            if (!key.Event.IsWindows())
                return null;
            // Builds the name that ComboxGetBindKey parses, turning the 0-based index back into
            // the 1-based number used in the name. Only the grid's direct children are searched,
            // and null means no match.
            string comboName = string.Format("comboxK{0}{1}", key.Index + 1, key.Event.Name());

            foreach (var combox in tabKeyGrid.Children)
            {
                if (combox is ComboBox)
                {
                    ComboBox box = combox as ComboBox;
                    if (box.Name == comboName)
                    {
                        return box;
                    }
                }
            }

            return null;
        }

    /// <summary>
    /// Finds the label the same way FindComboxByHotKey finds a box, but without the
    /// operating-system check on the event.
    /// </summary>
    private System.Windows.Controls.Label FindLabelByHotKey(HotKey key)
        {
            string labelName = string.Format("labelK{0}{1}", key.Index + 1, key.Event.Name());

            foreach (var item in tabKeyGrid.Children)
            {
                if (item is System.Windows.Controls.Label)
                {
                    System.Windows.Controls.Label label = item as System.Windows.Controls.Label;
                    if (label.Name == labelName)
                    {
                        return label;
                    }
                }
            }

            return null;
        }

        #endregion

        #region 录音模块
        /// <summary>
        /// The recordings folder is a subfolder of the user's Personal folder, named by the
        /// ApplicationName resource, and it is created on first use.
        /// </summary>
        private string GetRecorderSaveDirectory()
        {
            string directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), StaticMethods.GetResource("ApplicationName"));
            if (System.IO.Directory.Exists(directory) == false)
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            return directory;
        }

        /// <summary>
        /// Returns at once only when both devices are already known. Otherwise it looks through the
        /// active capture endpoints and takes the first one whose friendly name contains one of the
        /// fixed microphone names. It also matches the dongle model followed by " Microphone", but
        /// only when that model is not empty.
        /// </summary>
        private void MicrophoneProbe()
        {
            if (captureDevice != null && renderDevice !=  null)
            {
                return;
            }

            // 录音设备探针
            using (var deviceEnumerator = new CSCore.CoreAudioAPI.MMDeviceEnumerator())
            {
                try
                {
                    using (var deviceCollection = deviceEnumerator.EnumAudioEndpoints(CSCore.CoreAudioAPI.DataFlow.Capture, CSCore.CoreAudioAPI.DeviceState.Active))
                    {
                        foreach (var device in deviceCollection.ToList())
                        {
                            if (device.FriendlyName.Contains("RENLAVIA Microphone") || device.FriendlyName.Contains("PRSNTR Microphone")
                                || (dongleModel.Length > 0 && device.FriendlyName.Contains(dongleModel + " Microphone")))
                            {
                                captureDevice = device;
                                break;
                            }
                        }
                    }
                } catch (Exception e)
                {
                    Trace.WriteLine("打开录音设备错误: " + e.Message);
                }

                // The render device is looked up in its own try block, so a failure to find a
                // capture device does not stop the default multimedia output from being found. A
                // failure only leaves that field as it was and is written to the trace.
                try
                {
                    renderDevice = deviceEnumerator.GetDefaultAudioEndpoint(CSCore.CoreAudioAPI.DataFlow.Render, CSCore.CoreAudioAPI.Role.Multimedia);
                } catch (Exception e)
                {
                    Trace.WriteLine("打开录播放设备错误: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Finishes the current recording. The duration is read before Dispose, because the writer
        /// is dropped right after. A file of 2 seconds or less is deleted, so a 1.5 s recording is
        /// removed and a 3 s one is kept. Both callers shown here hold microphoneMutex while
        /// calling it.
        /// </summary>
        internal void encoderClose()
        {
            if (encoderWriter != null)
            {
                var duration = encoderWriter.EncodedDuration;

                encoderWriter.Dispose();
                encoderWriter= null;

                if (duration.TotalSeconds <= 2)
                {
                    Trace.WriteLine(string.Format("关闭并删除录音文件: {0}", encoderFilename));
                    try
                    {
                        File.Delete(encoderFilename);
                    } catch (Exception e)
                    {
                        Trace.WriteLine(string.Format("删除文件: {0}, 错误: {1}", encoderFilename, e.ToString()));
                    }
                }
                else
                {
                    Trace.WriteLine(string.Format("录音时长: {0}, 录音文件: {1}", duration.TotalSeconds, encoderFilename));
                }

                encoderFilename = "";
            }
        }

        /// <summary>
        /// Tears down everything the recorder uses. It must run on the UI thread, because it resets
        /// progressBarVolume.
        /// </summary>
        internal void MicrophoneInit()
        {
            microphoneMutex.WaitOne();
            encoderClose();
            progressBarVolume.Value = 0;

            // Playback Device 
            outputDevice?.Stop();
            outputDevice?.Dispose();
            outputDevice = null;

            // The capture is stopped after the mutex has been released, so OnDataAvailable, which
            // takes the same mutex on the capture thread, is not left waiting while the capture
            // shuts down.
            microphoneMutex.ReleaseMutex();

            // Microphone (RENLAVIA Microphone)
            capture?.Stop();
            capture?.Dispose();
            capture = null;

            // 探针释放
            captureDevice?.Dispose();
            captureDevice = null;
            renderDevice?.Dispose();
            renderDevice = null;
        }

        /// <summary>
        /// Brings the audio chain in line with the settings. When recording, monitoring and
        /// microphoneOn are all off, everything is torn down. Otherwise the capture is rebuilt if
        /// needed, stopped while the output and encoder are changed, and then started again. It
        /// returns false when a needed device is missing.
        /// </summary>
        private bool MicrophoneRefresh()
        {
            if (LocalConfig.GetMicrophoneRecorder() == false && LocalConfig.GetMicrophonePlayback() == false && microphoneOn == false)
            {
                MicrophoneInit();
                return true;
            }

            if (capture == null)
            {
                // 重建录音设备
                MicrophoneProbe();
                if (captureDevice == null)
                {
                    MsgWnd.Show(this, "MessageTitleInfo", "MsgMicrophoneUnexit", MSG_ICON_TYPE.MSG_ICON_ERROR, MSGBOX_BTN.MSG_BTN_OK);
                    return false;
                }

                // The capture uses shared mode with a 10 ms latency, and event sync is off. The
                // format it reports is cached in captureWaveFormat, which the encoder and the
                // level meter both use.
                capture = new CSCore.SoundIn.WasapiCapture(false, CSCore.CoreAudioAPI.AudioClientShareMode.Shared, 10);
                capture.Device = captureDevice;
                capture.Initialize();

                capture.DataAvailable += (s, e) => OnDataAvailable(s, e);
                capture.Stopped += (s, e) => OnDataStopped(s, e);

                captureWaveFormat = capture.WaveFormat;
            }

            // The capture is stopped before the output and the encoder change, and it is started
            // again at the end. It restarts even when recording and monitoring are both off, which
            // keeps OnDataAvailable feeding the level bar.
            capture?.Stop();

            // Monitoring plays the captured sound on the default output. An existing output is
            // kept as it is, and turning monitoring off stops and disposes it.
            if (LocalConfig.GetMicrophonePlayback() == true)
            {
                if (renderDevice == null)
                {
                    MsgWnd.Show(this, "MessageTitleInfo", "MsgPlaybackUnexit", MSG_ICON_TYPE.MSG_ICON_ERROR, MSGBOX_BTN.MSG_BTN_OK);
                    return false;
                }

                if (outputDevice == null)
                {
                    // The source listens to the capture, so it is made only for a new output.
                    // FillWithZeros lets the monitor output keep playing silence when no captured
                    // data is waiting, instead of ending the stream.
                    IWaveSource source = new CSCore.Streams.SoundInSource(capture)
                    {
                        FillWithZeros = true
                    };
                    outputDevice = new CSCore.SoundOut.WasapiOut(false, CSCore.CoreAudioAPI.AudioClientShareMode.Shared, 10);
                    outputDevice.Device = renderDevice;
                    outputDevice.Initialize(source);
                    outputDevice.Play();
                }
            }
            else
            {
                Trace.Write("关闭监听");
                outputDevice?.Stop();
                outputDevice?.Dispose();
                outputDevice = null;
            }

            // The encoder is only created or closed while holding microphoneMutex, because
            // OnDataAvailable writes to it from the capture thread.
            microphoneMutex.WaitOne();
            try
            {
                if (LocalConfig.GetMicrophoneRecorder() == true)
                {
                    // Use 128 kbit/s bit rate
                    if (encoderWriter == null)
                    {
                    
                        // Windows with a major version of 10 or higher records to MP3, and older
                        // versions record to AAC. The file name is the local time, written as
                        // year, month and day, a hyphen, then hour, minute and second. An encoder
                        // that already exists is kept, so a refresh does not start a new file.
                        if (System.Environment.OSVersion.Version.Major >= 10)
                        {
                            string filename = string.Format("{0:yyyyMMdd-HHmmss}.mp3", DateTime.Now);
                            encoderFilename = System.IO.Path.Combine(GetRecorderSaveDirectory(), filename);
                        
                            encoderWriter = CSCore.MediaFoundation.MediaFoundationEncoder.CreateMP3Encoder(captureWaveFormat, encoderFilename, 128000);
                        }
                        else
                        {
                            string filename = string.Format("{0:yyyyMMdd-HHmmss}.aac", DateTime.Now);
                            encoderFilename = System.IO.Path.Combine(GetRecorderSaveDirectory(), filename);

                            encoderWriter = CSCore.MediaFoundation.MediaFoundationEncoder.CreateAACEncoder(captureWaveFormat, encoderFilename, 128000);
                        }
                    }
                }
                else
                {
                    encoderClose(); // 如果正在录音, 则关闭encoder
                }
            }
            finally
            {
                // Released on an encoder error too, so the capture thread's next write goes on.
                microphoneMutex.ReleaseMutex();
            }

            // 如果直接开始录音, 波形会有噪音, 延时100ms后开始录音
            Thread.Sleep(100);

            capture?.Start();

            return true;
        }


        /// <summary>
        /// Runs on the capture thread. The buffer is written to the encoder under the mutex, and
        /// the encoded duration is read while the lock is still held.
        /// </summary>
        private void OnDataAvailable(object sender, CSCore.SoundIn.DataAvailableEventArgs e)
        {
            TimeSpan duration = TimeSpan.Zero;
            microphoneMutex.WaitOne();
            if (encoderWriter != null)
            {
                encoderWriter.Write(e.Data, e.Offset, e.ByteCount);
                duration = encoderWriter.EncodedDuration;
            }
            microphoneMutex.ReleaseMutex();

            // Each sample offset is read as a 32-bit float, and the largest value becomes the
            // level. The maximum is taken over signed values, so negative peaks are not counted. A
            // peak of 0.42 shows as 42 on the bar. An empty buffer makes Max throw.
            int bytesPerSample = (captureWaveFormat.BitsPerSample / 8);
            var max = Enumerable.Range(0, e.ByteCount / bytesPerSample).Select(i => BitConverter.ToSingle(e.Data, i * bytesPerSample)).ToArray().Max();
            double percent = max;
            
            // Controls are updated through the dispatcher because this handler runs off the UI
            // thread. encoderFilename is only read when the queued action runs, so the duration
            // goes to the item for whichever file is current at that moment.
            this.Dispatcher.BeginInvoke(new Action(() => {
                progressBarVolume.Value = (percent * 100);

                var renderItem = stackRecoderFiles.Children.OfType<RenderItem>().FirstOrDefault(b => b.AudioFile == encoderFilename);
                if (renderItem != null)
                {
                    renderItem.UpdateRecordingDuration(duration);
                }
            }));
        }

        /// <summary>
        /// Clears the level bar when the capture stops. This also goes through the dispatcher,
        /// because the event is not raised on the UI thread.
        /// </summary>
        private void OnDataStopped(object sender, CSCore.SoundIn.RecordingStoppedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() => {
                progressBarVolume.Value = 0;
            }));
        }
        #endregion

    }
}
