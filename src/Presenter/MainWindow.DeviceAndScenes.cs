/*
 * Keeps the main window and the connected presenter devices in step. One side takes device reports
 * (the scene enable mask, spot speed, key mapping, opened scene and scale) and puts them into the
 * controls. The other side takes the user's edits on the scene tabs, writes them to LocalConfig,
 * sends some of them through DeviceHid and redraws the preview shapes. When a device value is
 * written into a control, that control's handler is detached first, so the value is not sent back
 * to the device. Slider *Change handlers only redraw while the thumb moves, and the matching
 * *FinalChange mouse-button handlers save to LocalConfig. The magnifier factor is the exception:
 * it is saved on every change.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using RenlaVia.Utils;
using RenlaVia.Device;
using RenlaVia.Model.HotKey;

using Presenter.Windows;

namespace Presenter
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 设备事件操作
        /// <summary>
        /// Applies a scene enable mask reported by the device to LocalConfig and to the five scene
        /// checkboxes; a zero mask is ignored.
        /// </summary>
        internal void SceneMapUpdate(byte scenes)
        {
            if (scenes == 0)
            {
                return;
            }

            // Rebuilds the mask the config currently holds by adding the five SCENE_MODE_* values
            // of the enabled scenes. This lets a report that only repeats the config be told apart
            // from one that changes it.
            byte old_scenes = 0;
            old_scenes += (byte)(LocalConfig.LaserEnable ? SCENE_MODE_LASER : 0);
            old_scenes += (byte)(LocalConfig.SpotlightEnable ? SCENE_MODE_SPOTLIGHT : 0);
            old_scenes += (byte)(LocalConfig.MagnifierEnable ? SCENE_MODE_MAGNIFIER : 0);
            old_scenes += (byte)(LocalConfig.AnnotationEnable ? SCENE_MODE_INKMARK : 0);
            old_scenes += (byte)(LocalConfig.WhiteboardEnable ? SCENE_MODE_WHITEBOARD : 0);
            // An unchanged mask has nothing to sync, so the Checked handlers are detached while
            // the boxes are set. Setting a box to true then does not call SceneMapSync back.
            if (scenes == old_scenes)
            {
                checkboxLaserEnable.Checked -= new RoutedEventHandler(OnCheckboxLaserEnable);
                checkboxSpotlightEnable.Checked -= new RoutedEventHandler(OnCheckboxSpotlightEnable);
                checkboxMagnifierEnable.Checked -= new RoutedEventHandler(OnCheckboxMagnifierEnable);
                checkboxInkmarkEnable.Checked -= new RoutedEventHandler(OnCheckboxInkmarkEnable);
                checkboxWhiteboardEnable.Checked -= new RoutedEventHandler(OnCheckboxWhiteboardEnable);
            }
            else
            {
                // A different report is written to the config first, so the handlers that the
                // changes below run each sync the reported mask and never a partial one.
                LocalConfig.LaserEnable = ((scenes & SCENE_MODE_LASER) == SCENE_MODE_LASER);
                LocalConfig.SpotlightEnable = ((scenes & SCENE_MODE_SPOTLIGHT) == SCENE_MODE_SPOTLIGHT);
                LocalConfig.MagnifierEnable = ((scenes & SCENE_MODE_MAGNIFIER) == SCENE_MODE_MAGNIFIER);
                LocalConfig.AnnotationEnable = ((scenes & SCENE_MODE_INKMARK) == SCENE_MODE_INKMARK);
                LocalConfig.WhiteboardEnable = ((scenes & SCENE_MODE_WHITEBOARD) == SCENE_MODE_WHITEBOARD);
            }
            // Runs for both branches, so the checkboxes always show the reported mask even when
            // the config already held it.
            checkboxLaserEnable.IsChecked = ((scenes & SCENE_MODE_LASER) == SCENE_MODE_LASER);
            checkboxSpotlightEnable.IsChecked = ((scenes & SCENE_MODE_SPOTLIGHT) == SCENE_MODE_SPOTLIGHT);
            checkboxMagnifierEnable.IsChecked = ((scenes & SCENE_MODE_MAGNIFIER) == SCENE_MODE_MAGNIFIER);
            checkboxInkmarkEnable.IsChecked = ((scenes & SCENE_MODE_INKMARK) == SCENE_MODE_INKMARK);
            checkboxWhiteboardEnable.IsChecked = ((scenes & SCENE_MODE_WHITEBOARD) == SCENE_MODE_WHITEBOARD);
            // Re-attaches exactly the handlers detached above, under the same condition, so each
            // Checked event keeps a single subscription.
            if (scenes == old_scenes)
            {
                checkboxLaserEnable.Checked += new RoutedEventHandler(OnCheckboxLaserEnable);
                checkboxSpotlightEnable.Checked += new RoutedEventHandler(OnCheckboxSpotlightEnable);
                checkboxMagnifierEnable.Checked += new RoutedEventHandler(OnCheckboxMagnifierEnable);
                checkboxInkmarkEnable.Checked += new RoutedEventHandler(OnCheckboxInkmarkEnable);
                checkboxWhiteboardEnable.Checked += new RoutedEventHandler(OnCheckboxWhiteboardEnable);
            }
        }
        /// <summary>
        /// Moves the spot speed slider to the device's value without running OnSpotSpeedChange for
        /// it. As a RangeBase, the slider still clamps the value to its Minimum and Maximum.
        /// </summary>
        internal void SpeedUpdate(byte speed)
        {
            sliderSpotSpeed.ValueChanged -= new RoutedPropertyChangedEventHandler<double>(OnSpotSpeedChange);
            sliderSpotSpeed.Value = speed;
            sliderSpotSpeed.ValueChanged += new RoutedPropertyChangedEventHandler<double>(OnSpotSpeedChange);
        }
        /// <summary>
        /// Shows a key binding reported by the device in the combo box that FindComboxByHotKey
        /// returns for it.
        /// </summary>
        internal void KeyMapUpdate(HotKey key)
        {
            ComboBox combo = FindComboxByHotKey(key);
            if (combo == null)
            {
                // The logged name uses a one-based key number, so Index 0 gives "comboxK1"
                // followed by the event name.
                var comboName = string.Format("comboxK{0}{1}", key.Index + 1, key.Event.Name());
                Trace.WriteLine(string.Format("设备上报{0}, 无对应控件: {1}", key.Description(), comboName));
                return;
            }
            // A locked event cannot be reassigned: the combo is reduced to a single disabled item
            // that holds the reported key.
            if (key.Event.IsLocked())
            {
                Trace.WriteLine(string.Format("设备上报{0}, 固定控件: {1}, 键值名称: {2}", key.Description(), combo.Name, key.Code.Name));

                combo.Items.Clear();
                var item = new ComboBoxItem();
                item.Content = key.ResName;
                item.DataContext = key;
                combo.Items.Add(item);
                combo.SelectedIndex = 0;
                combo.IsEnabled = false;
                ComboxAutoWidth(ref combo);
                return;
            }

            Trace.WriteLine(string.Format("设备上报{0}, 可配置控件: {1}, 键值名称: {2}", key.Description(), combo.Name, key.Code.Name));

            // The loop expects every item to be a ComboBoxItem whose DataContext is a HotKey. It
            // finds the item for the report in one of two ways: a customized item takes over the
            // reported customized key and its name, and a non-customized item matches by its text
            // against ResName.
            var index = 0;
            foreach (ComboBoxItem item in combo.Items)
            {
                var itemKey = item.DataContext as HotKey;
                if (itemKey.Customized && itemKey.Customized == key.Customized)
                {
                    item.DataContext = key;
                    item.Content = key.ResName;
                    break;
                }
                else if (!itemKey.Customized && (string)item.Content == key.ResName)
                {
                    break;
                }
                index++;
            }
            // index is the position where the loop stopped; if no item matched, it equals the item
            // count.
            combo.SelectedIndex = index;
            combo.IsEnabled = true;
            ComboxAutoWidth(ref combo);
        }
        /// <summary>
        /// Selects the tab page of the scene the device opened; any other Scene value leaves the
        /// selection unchanged.
        /// </summary>
        internal void SceneOpen(RenlaVia.Device.Scene s)
        {
            switch (s)
            {
                case RenlaVia.Device.Scene.Laser:
                    tabpageLaser.IsSelected = true;
                    break;
                case RenlaVia.Device.Scene.Spotlight:
                    tabpageSpotlight.IsSelected = true;
                    break;
                case RenlaVia.Device.Scene.Magnifier:
                    tabpageMagnifier.IsSelected = true;
                    break;
                case RenlaVia.Device.Scene.Inkmark:
                    tabpageMarkup.IsSelected = true;
                    break;
                case RenlaVia.Device.Scene.Whiteboard:
                    tabpageWhiteBoard.IsSelected = true;
                    break;
            }
        }
        /// <summary>
        /// Moves the scale slider of the reported scene. LocalConfig is not written here, because
        /// the scale values are saved only by the *FinalChange handlers below.
        /// </summary>
        internal void UpdateScale(RenlaVia.Device.Scene scene, uint s)
        {
            switch (scene)
            {
                case RenlaVia.Device.Scene.Spotlight:
                    sliderSpotlightScale.Value = s;
                    break;
                case RenlaVia.Device.Scene.Magnifier:
                    sliderMagnifierScale.Value = s;
                    break;
                case RenlaVia.Device.Scene.Laser:
                    sliderLaserScale.Value = s;
                    break;
                default:
                    break;
            }
            // Called for every scene value, including those that the switch does not handle.
            SetSpotlightScale(s);
        }
        private void OnSliderMouseMove(object sender, MouseEventArgs e)
        {
            // Marks mouse moves over the slider as handled so they stop bubbling to parent
            // elements.
            e.Handled = true;
        }
        /// <summary>
        /// On Enter, sends the box text to the remote as a UTF-8 alias. An empty box still sends
        /// its zero-length byte array, and only then does the box show model again.
        /// </summary>
        private void OnTitleModelKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Trace.WriteLine("更新别名: " + titleModel.Text);
                var alias = System.Text.Encoding.UTF8.GetBytes(titleModel.Text);
                DeviceHid.SetAlias(HidDeviceType.Remote, alias);
                if (titleModel.Text.Length == 0)
                {
                    titleModel.Text = model;
                }
                e.Handled = true;
            }
        }
        /// <summary>
        /// The previous and next buttons are shown only when DeviceHid counts at least two devices.
        /// </summary>
        internal void DeviceRefresh()
        {
            if (1 >= DeviceHid.GetCount(true))
            {
                buttonDevicePrevious.Visibility = System.Windows.Visibility.Hidden;
                buttonDeviceNext.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                buttonDevicePrevious.Visibility = System.Windows.Visibility.Visible;
                buttonDeviceNext.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void buttonDeviceNextClick(object sender, RoutedEventArgs e)
        {
            DeviceStep(1);
        }
        private void buttonDevicePreviousClick(object sender, RoutedEventArgs e)
        {
            DeviceStep(-1);
        }
        /// <summary>
        /// Makes the connected device after (or before) the active one active, in the order
        /// DeviceHid lists them, going round at either end.
        /// </summary>
        private void DeviceStep(int step)
        {
            // Only devices that are open are taken into the cycle, and they are compared by device
            // path.
            var paths = DeviceHid.GetDevices(out string active).Where(d => d.IsDeviceOpen()).Select(d => d.DevicePath()).ToList();
            if (paths.Count == 0)
                return;
            // C# % keeps the sign of its left operand, so adding Count keeps the index
            // non-negative. With 3 paths, stepping -1 from index 0 gives (0-1+3)%3 = 2, and
            // stepping +1 from index 2 gives 0. When the active path is not in the list, IndexOf
            // returns -1: +1 then picks index 0 and -1 picks index 1.
            int index = (paths.IndexOf(active) + step + paths.Count) % paths.Count;
            DeviceHid.ChangeTo(paths[index]);
        }
        #endregion
        #region 主窗体事件响应
        /// <summary>
        /// 主窗体关闭事件
        /// </summary>
        /// <param name="sender">主窗体</param>
        /// <param name="e">事件参数</param>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Calls MicrophoneInit when the window has closed.
            MicrophoneInit();
        }
        /// <summary>
        /// 工作场景切换
        /// </summary>
        /// <param name="sender">工作场景切换控件</param>
        /// <param name="e">事件参数，包含原场景</param>
        private void OnSceneChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every preview is hidden first, so at most one is visible after the selected tab is
            // checked below. If no listed tab is selected, all of them stay hidden.
            sceneOpticalLaser.Visibility = Visibility.Hidden;

            sceneSpotlight.Visibility = Visibility.Hidden;

            sceneLaserSolid.Visibility = Visibility.Hidden;
            sceneLaserNatural.Visibility = Visibility.Hidden;

            sceneWhiteboard.Visibility = Visibility.Hidden;

            sceneMagnifierNatural.Visibility = Visibility.Hidden;
            sceneMagnifierNormal.Visibility = Visibility.Hidden;

            sceneInkmark.Visibility = Visibility.Hidden;

            if (tabpageOpticalLaser.IsSelected)
            {
                sceneOpticalLaser.Visibility = Visibility.Visible;
            }
            else if (tabpageLaser.IsSelected)
            {
                // The laser preview follows the style radio button: the natural shape when it is
                // checked, otherwise the solid one.
                if (buttonLaserNatural.IsChecked == true) sceneLaserNatural.Visibility = Visibility.Visible;
                else sceneLaserSolid.Visibility = Visibility.Visible;
            }
            else if (tabpageSpotlight.IsSelected)
            {
                sceneSpotlight.Visibility = Visibility.Visible;
            }
            else if (tabpageMagnifier.IsSelected)
            {
                // The magnifier preview is cropped again from the sample image, and
                // MagnifierSample itself sets which of its two previews is visible.
                MagnifierSample();
            }
            else if (tabpageMarkup.IsSelected)
            {
                sceneInkmark.Visibility = Visibility.Visible;
            }
            else if (tabpageWhiteBoard.IsSelected)
            {
                WhiteboardSample();
            }
            // SelectionChanged is a bubbling routed event; handling it here stops it from reaching
            // handlers on parent elements.
            e.Handled = true;
        }
        #endregion
        #region 工作场景 - 物理激光
        /// <summary>
        /// Writes a device-reported optical laser state into the checkbox, slider and config. Only
        /// values that differ from LocalConfig are written, so a repeated report moves no control.
        /// </summary>
        internal void OpticalLaserInit(bool enable, uint brightness)
        {
            if (LocalConfig.OpticalLaserEnable != enable)
            {
                checkboxOpticalLaserEnable.IsChecked = enable;
                LocalConfig.OpticalLaserEnable = enable;
            }
            if (LocalConfig.OpticalLaserBrightness != brightness)
            {
                sliderOpticalLaserBrightness.Value = brightness;
                LocalConfig.OpticalLaserBrightness = brightness;
            }
        }
        private void OnCheckboxOpticalLaserEnable(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate box counts as disabled.
            var enable = checkboxOpticalLaserEnable.IsChecked == true ? true : false;
            LocalConfig.OpticalLaserEnable = enable;
            labelOpticalLaserEnable.Content = LocalConfig.OpticalLaserEnable ? StaticMethods.GetResource("LabelOpticalLaserEnable") : StaticMethods.GetResource("LabelOpticalLaserDisable");
            // Sends the new state together with the saved brightness, since the device call takes
            // both values at once.
            DeviceHid.SetOpticalLaser(HidDeviceType.NotDongle, enable, LocalConfig.OpticalLaserBrightness);
            Trace.WriteLine(string.Format("物理激光功能启停: {0} ", enable ? "开启" : "关闭"));
        }
        private void OnOpticalLaserBrightnessFinalChange(object sender, MouseButtonEventArgs e)
        {
            if (sliderOpticalLaserBrightness == null) return;
            // Rounds the slider to a whole brightness, saves it, and sends it along with the saved
            // enable flag.
            var value = (uint)System.Math.Round(sliderOpticalLaserBrightness.Value);
            LocalConfig.OpticalLaserBrightness = value;
            DeviceHid.SetOpticalLaser(HidDeviceType.NotDongle, LocalConfig.OpticalLaserEnable, value);
            Trace.WriteLine(string.Format("保存物理激光亮度: {0}", LocalConfig.OpticalLaserBrightness));
        }
        private void OnOpticalLaserBrightnessChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderOpticalLaserBrightness == null) return;
            uint value = (uint)System.Math.Round(sliderOpticalLaserBrightness.Value);
            // Writes the rounded value back so the thumb snaps to whole steps. Setting the slider
            // to the same value raises no second change, so this handler does not run again.
            sliderOpticalLaserBrightness.Value = value;
            // The preview is red scaled by a brightness factor: 0 gives 0.5, 5 gives 1.0 and 10
            // gives 1.5.
            var factor = 0.5 + (value / 10.0);
            Color inner = RenlaVia.Model.ColorConvert.AdjustBrightness(Colors.Red, factor);
            opticalLaserNaturalInnerPath.Stroke = new SolidColorBrush(inner);
        }
        #endregion
        #region 工作场景 - 激光
        /// <summary>
        /// Saves the laser enable state and lets SceneMapSync accept or refuse it.
        /// </summary>
        private void OnCheckboxLaserEnable(object sender, RoutedEventArgs e)
        {
            var enable = checkboxLaserEnable.IsChecked == true ? true : false;
            LocalConfig.LaserEnable = enable;
            if(!SceneMapSync()) {
                // The revert is queued on the dispatcher, so it runs after the checkbox has
                // finished its own change. The laser is always put back to enabled, with the
                // Checked handler detached so this handler does not run again for it.
                this.Dispatcher.BeginInvoke((Action)(() => {
                    LocalConfig.LaserEnable = true;
                    checkboxLaserEnable.Checked -= new RoutedEventHandler(OnCheckboxLaserEnable);
                    checkboxLaserEnable.IsChecked = true;
                    checkboxLaserEnable.Checked += new RoutedEventHandler(OnCheckboxLaserEnable);
                    MsgWnd.Show(this, "MessageTitleWarning", "DisableAllSceneIsForbidden", MSG_ICON_TYPE.MSG_ICON_WARNING);
                }));
                Trace.WriteLine("无法关闭所有场景");
                return;
            }
            labelLaserEnable.Content = LocalConfig.LaserEnable ? StaticMethods.GetResource("LabelLaserEnable") : StaticMethods.GetResource("LabelLaserDisable");
            Trace.WriteLine(string.Format("激光功能启停: {0} ", enable ? "开启" : "关闭"));
        }
        private void buttonLaserStyleChecked(object sender, RoutedEventArgs e)
        {
            var button = (RadioButton)sender;
            // Mode 0 is the natural spot and has no adjustable scale, so the scale slider is
            // disabled and its label grayed. Mode 1 is the solid spot and re-enables them.
            if (button == buttonLaserNatural)
            {
                Trace.WriteLine("激光光斑: 自然");
                LocalConfig.LaserMode = 0;

                sliderLaserScale.IsEnabled = false;
                labelLaserScale.Foreground = new SolidColorBrush(Colors.Gray);
            }
            else if (button == buttonLaserSolid)
            {
                Trace.WriteLine("激光光斑: 传统");
                LocalConfig.LaserMode = 1;

                sliderLaserScale.IsEnabled = true;
                labelLaserScale.Foreground = new SolidColorBrush(Colors.White);
            }
            // The preview shapes are swapped only while the laser tab is shown; otherwise
            // OnSceneChanged picks the right one when the tab is opened.
            if (tabpageLaser.IsSelected)
            {
                if (buttonLaserNatural.IsChecked == true)
                {
                    sceneLaserNatural.Visibility = Visibility.Visible;
                    sceneLaserSolid.Visibility = Visibility.Hidden;
                }
                else
                {
                    sceneLaserNatural.Visibility = Visibility.Hidden;
                    sceneLaserSolid.Visibility = Visibility.Visible;
                }
            }
        }
        private void OnLaserColorFinalChange(object sender, MouseButtonEventArgs e)
        {
            // Saves the slider position as the color index, then reads back the color LocalConfig
            // makes of it for the log.
            var index = (uint)System.Math.Round(sliderLaserColor.Value);
            LocalConfig.LaserColor = index;
            var newColor = LocalConfig.GetLaserColor();
            Trace.WriteLine(string.Format("保存激光颜色: {0} RGB:{1},{2},{3}", index, newColor.R, newColor.G, newColor.B));
        }
        private void OnLaserColorChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderLaserColor == null) return;
            var value = (uint)System.Math.Round(sliderLaserColor.Value);
            // Maps the slider position, together with the slider's Maximum, to a color through
            // LineToColor.
            var newColor = LocalConfig.LineToColor(value, (uint)sliderLaserColor.Maximum);
            // The rectangle is checked for null because the handler can run before all named
            // elements exist.
            if (rectangleLaserColor != null)
            {
                rectangleLaserColor.Fill = new SolidColorBrush(newColor);

                // The solid preview is redrawn with the saved scale, not the current scale slider.
                LaserScaleChange(LocalConfig.LaserScale, newColor);

                laserNaturalInnerPath.Stroke = new SolidColorBrush(newColor);

                // Color is a struct, so changing A on the local copy leaves the brushes already
                // built unchanged. The outer ring fades from transparent at the center (A 0x00) to
                // A 0x60 halfway and back to transparent at the edge, and the center fill uses A
                // 0x40.
                var radial = new RadialGradientBrush();
                newColor.A = 0x00;
                radial.GradientStops.Add(new GradientStop(newColor, 0.0));
                newColor.A = 0x60;
                radial.GradientStops.Add(new GradientStop(newColor, 0.5));
                newColor.A = 0x00;
                radial.GradientStops.Add(new GradientStop(newColor, 1.0));
                laserNaturalOuterPath.Stroke = radial;
                newColor.A = 0x40;
                laserNaturalCenterPath.Fill = new SolidColorBrush(newColor);
            }
            Trace.WriteLine(string.Format("激光颜色: {0} RGB:{1},{2},{3}", value, newColor.R, newColor.G, newColor.B));
        }
        private void OnLaserScaleFinalChange(object sender, MouseButtonEventArgs e)
        {
            var value = (uint)System.Math.Round(sliderLaserScale.Value);
            LocalConfig.LaserScale = value;
            Trace.WriteLine(string.Format("保存激光光圈: {0}", value));
        }
        /// <summary>
        /// From a scale of 30 up the solid spot is drawn as an outline ring, and below 30 as a
        /// filled dot. A value of 30 gives a ring, 29 a dot, and the glow effect takes the color in
        /// both cases.
        /// </summary>
        private void LaserScaleChange(uint value, Color color)
        {
            if (value >= 30)
            {
                sceneLaserSolid.Fill = null;
                sceneLaserSolid.Stroke = new SolidColorBrush(color);
                sceneLaserSolidEffect.Color = color;
            }
            else
            {
                sceneLaserSolid.Fill = new SolidColorBrush(color);
                sceneLaserSolid.Stroke = null;
                sceneLaserSolidEffect.Color = color;
            }
        }
        private void OnLaserScaleChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderLaserScale == null) return;
            var value = (uint)System.Math.Round(sliderLaserScale.Value);
            LaserScaleChange(value, LocalConfig.GetLaserColor());
            // Uses integer division, so 25 gives a radius of 12 + 5 = 17 and 30 gives 20.
            laserSolidCircle.RadiusX = laserSolidCircle.RadiusY = (value / 2) + 5;
            Trace.WriteLine(string.Format("激光光圈: {0}", value));
        }
        #endregion
        #region 工作场景 - 聚光灯
        private void OnCheckboxSpotlightEnable(object sender, RoutedEventArgs e)
        {
            var enable = checkboxSpotlightEnable.IsChecked == true ? true : false;
            LocalConfig.SpotlightEnable = enable;
            // As for the laser, the label keeps its state when the change is refused.
            if (!SceneMapSync())
            {
                // Unlike the laser, the spotlight is reverted to the opposite of the value it was
                // just given, with its Checked handler detached while the box is set.
                this.Dispatcher.BeginInvoke((Action)(() => {
                    LocalConfig.SpotlightEnable = !enable;
                    checkboxSpotlightEnable.Checked -= new RoutedEventHandler(OnCheckboxSpotlightEnable);
                    checkboxSpotlightEnable.IsChecked = !enable;
                    checkboxSpotlightEnable.Checked += new RoutedEventHandler(OnCheckboxSpotlightEnable);
                    MsgWnd.Show(this, "MessageTitleWarning", "DisableAllSceneIsForbidden", MSG_ICON_TYPE.MSG_ICON_WARNING);
                }));
                Trace.WriteLine("无法关闭所有场景");
                return;
            }
            labelSpotlightEnable.Content = LocalConfig.SpotlightEnable ? StaticMethods.GetResource("LabelSpotlightEnable") : StaticMethods.GetResource("LabelSpotlightDisable");
            Trace.WriteLine(string.Format("聚光灯功能: {0} ", enable ? "开启" : "关闭"));
        }
        private void SetSpotlightGray(uint gray)
        {
            if (sceneSpotlight != null)
            {
                // Maps gray 0–100 to a black overlay whose alpha runs from 20% to 100%. Gray 0
                // gives 0xFF × 0.2 = 51, 50 gives 153 and 100 gives 255.
                double ratio = (double)gray / 100;// max:0.8+0.2
                byte alpha = (byte)(0xFF * (ratio * 0.8 + 0.2));
                sceneSpotlight.Fill = new SolidColorBrush(Color.FromArgb(alpha, 0x00, 0x00, 0x00));
            }
        }
        private void SetSpotlightScale(uint scale)
        {
        }
        private void OnSpotlightGrayFinalChange(object sender, MouseButtonEventArgs e)
        {
            var value = (uint)System.Math.Round(sliderSpotlightGray.Value);
            LocalConfig.SpotlightGray = value;
            Trace.WriteLine(string.Format("保存聚光灯灰度: {0}", value));
        }
        private void OnSpotlightGrayChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderSpotlightGray == null) return;
            var value = (uint)System.Math.Round(sliderSpotlightGray.Value);
            SetSpotlightGray(value);
            Trace.WriteLine(string.Format("聚光灯灰度: {0}", value));
        }
        private void OnSpotlightScaleFinalChange(object sender, MouseButtonEventArgs e)
        {
            var value = (uint)System.Math.Round(sliderSpotlightScale.Value);
            LocalConfig.SpotlightScale = value;
            Trace.WriteLine(string.Format("保存聚光灯光圈: {0}", value));
        }
        private void OnSpotlightScaleChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderSpotlightScale == null) return;
            var value = (uint)System.Math.Round(sliderSpotlightScale.Value);
            // The preview circle's radius is the scale plus 10, so 40 gives 50.
            spotlightCircle.RadiusX = spotlightCircle.RadiusY = value + 10;
            Trace.WriteLine(string.Format("聚光灯光圈: {0}", value));
        }
        #endregion
        #region 工作场景 - 放大镜
        private void OnCheckboxMagnifierEnable(object sender, RoutedEventArgs e)
        {
            var enable = checkboxMagnifierEnable.IsChecked == true ? true : false;
            LocalConfig.MagnifierEnable = enable;
            if (!SceneMapSync())
            {
                // The same deferred revert as for the spotlight: the opposite of the new value is
                // restored with the handler detached, and a warning is shown.
                this.Dispatcher.BeginInvoke((Action)(() => {
                    LocalConfig.MagnifierEnable = !enable;
                    checkboxMagnifierEnable.Checked -= new RoutedEventHandler(OnCheckboxMagnifierEnable);
                    checkboxMagnifierEnable.IsChecked = !enable;
                    checkboxMagnifierEnable.Checked += new RoutedEventHandler(OnCheckboxMagnifierEnable);
                    MsgWnd.Show(this, "MessageTitleWarning", "DisableAllSceneIsForbidden", MSG_ICON_TYPE.MSG_ICON_WARNING);
                }));
                Trace.WriteLine("无法关闭所有场景");
                return;
            }
            labelMagnifierEnable.Content = LocalConfig.MagnifierEnable ? StaticMethods.GetResource("LabelMagnifierEnable") : StaticMethods.GetResource("LabelMagnifierDisable");
            Trace.WriteLine(string.Format("放大镜功能: {0} ", enable ? "开启" : "关闭"));
        }
        /// <summary>
        /// Builds the magnifier preview by cropping the center of the sample image and stretching
        /// the crop over the preview shape. Because the crop is smaller than the shape by the
        /// factor, it appears magnified.
        /// </summary>
        private void MagnifierSample()
        {
            if (buttonMagnifierNatural.IsChecked == true)
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage(new Uri(StaticMethods.GetImageResourceUri("SpotLight.jpg"), UriKind.RelativeOrAbsolute));
                var brush = new ImageBrush();
                var factor = (double)sliderMagnifierFactor.Value;
                // Multiplies the slider factor by the displayed-width to pixel-width ratio, so
                // that crop sizes in bitmap pixels match the on-screen magnification.
                factor *= imageSportLight.Width / bmp.PixelWidth;
                var naturalWidth = (int)(sceneMagnifierNaturalRect.Rect.Width / factor);
                var naturalHeight = (int)(sceneMagnifierNaturalRect.Rect.Height / factor);
                // The crop is centered on the bitmap. For example, with a factor of 2, an 800×600
                // bitmap and a 300×200 rectangle, the crop is 150×100 at (325, 250).
                var naturalX = (int)(bmp.PixelWidth / 2 - sceneMagnifierNaturalRect.Rect.Width / 2.0 / factor);
                var naturalY = (int)(bmp.PixelHeight / 2 - sceneMagnifierNaturalRect.Rect.Height / 2.0 / factor);
                brush.ImageSource = new System.Windows.Media.Imaging.CroppedBitmap(bmp, new Int32Rect(naturalX, naturalY, naturalWidth, naturalHeight));
                brush.Stretch = Stretch.Uniform;
                sceneMagnifierNaturalPath.Fill = brush;

                sceneMagnifierNatural.Visibility = Visibility.Visible;
                sceneMagnifierNormal.Visibility = Visibility.Hidden;
            }
            else
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage(new Uri(StaticMethods.GetImageResourceUri("SpotLight.jpg"), UriKind.RelativeOrAbsolute));
                var brush = new ImageBrush();
                var factor = (double)sliderMagnifierFactor.Value;
                factor *= imageSportLight.Width / bmp.PixelWidth;
                var centerRadius = (int)sceneMagnifierOuterCircle.RadiusX;
                // The lens crop is a square whose side is the lens diameter divided by the factor.
                // A radius of 60 at factor 2 gives a side of 60, starting 30 pixels left and up of
                // the bitmap center.
                var normalSize = centerRadius * 2 / factor;
                var normalX = (int)(bmp.PixelWidth / 2 - centerRadius / factor);
                var normalY = (int)(bmp.PixelHeight / 2 - centerRadius / factor);
                brush.ImageSource = new System.Windows.Media.Imaging.CroppedBitmap(bmp, new Int32Rect(normalX, normalY, (int)normalSize, (int)normalSize));
                brush.Stretch = Stretch.Uniform;
                sceneMagnifierPath.Fill = brush;

                sceneMagnifierNatural.Visibility = Visibility.Hidden;
                sceneMagnifierNormal.Visibility = Visibility.Visible;
            }
        }
        private void buttonMagnifierChecked(object sender, RoutedEventArgs e)
        {
            var button = (RadioButton)sender;
            // Mode 0 is full-screen magnification with no lens size, so the scale slider is
            // disabled. Mode 1 is the lens and re-enables it.
            if (button == buttonMagnifierNatural)
            {
                Trace.WriteLine("放大模式: 全屏放大");
                LocalConfig.MagnifierMode = 0;

                sliderMagnifierScale.IsEnabled = false;
                labelMagnifierScale.Foreground = new SolidColorBrush(Colors.Gray);
            }
            else if (button == buttonMagnifierNormal)
            {
                Trace.WriteLine("放大模式: 放大镜");
                LocalConfig.MagnifierMode = 1;

                sliderMagnifierScale.IsEnabled = true;
                labelMagnifierScale.Foreground = new SolidColorBrush(Colors.White);
            }
            // Redraws only while the magnifier tab is shown; OnSceneChanged redraws when the tab
            // is opened.
            if (tabpageMagnifier.IsSelected)
            {
                MagnifierSample();
            }
        }
        private void OnMagnifierChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the XAML loads, its Minimum moves the value up from 0: that is no choice of the
            // user's and must not overwrite the saved factor.
            if (sliderMagnifierFactor == null || !IsInitialized) return;
            // The factor is saved as a whole number of hundredths, so 1.5 is stored as 150. It is
            // saved on every change rather than on mouse release.
            LocalConfig.MagnifierFactor = (uint)System.Math.Round(sliderMagnifierFactor.Value * 100);
            if (tabpageMagnifier.IsSelected)
            {
                MagnifierSample();
            }
            Trace.WriteLine(string.Format("放大倍数: {0:0.00}", sliderMagnifierFactor.Value));
        }
        private void OnMagnifierScaleFinalChange(object sender, MouseButtonEventArgs e)
        {
            var value = (uint)System.Math.Round(sliderMagnifierScale.Value);
            LocalConfig.MagnifierScale = value;
            Trace.WriteLine(string.Format("保存放大镜光圈: {0}", value));
        }
        private void OnMagnifierScaleChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderMagnifierScale == null) return;
            var value = (uint)System.Math.Round(sliderMagnifierScale.Value);
            // Both lens circles get the same radius of half the scale plus 40, using integer
            // division, so 40 gives 60 and 45 gives 62.
            sceneMagnifierOuterCircle.RadiusX = sceneMagnifierOuterCircle.RadiusY = value / 2 + 40;
            sceneMagnifierInnerCircle.RadiusX = sceneMagnifierInnerCircle.RadiusY = value / 2 + 40;
            // The lens crop depends on the outer circle's radius, so the preview is redrawn after
            // resizing it.
            if (tabpageMagnifier.IsSelected)
            {
                MagnifierSample();
            }
            Trace.WriteLine(string.Format("放大镜光圈: {0}", value));
        }
        #endregion
    }
}
