/*
 * Drives the settings pane of the main window: the saved-recordings list and the microphone
 * switches, the QR share slots, the anti-loss voice reminder, pointer speed, the countdown timer,
 * auto-start, software and firmware updates, sensor calibration and pairing reset. Most handlers
 * save the new choice to LocalConfig first and then apply it, either to the device through
 * DeviceHid or to the App. Whether the microphone switches can stay on depends on what
 * MicrophoneRefresh returns, and RecorderFileSync rebuilds the recording list from disk whenever
 * recording stops. QrSync fetches the cloud files into qrFiles, and QrSyncDone, QrNew and
 * GetQrFiles turn that field and the share panel into numbered slots. The software update button
 * is a small state machine: UpdateEvent sets its Mode, and the next click acts on that Mode.
 */
using RenlaVia.Device;
using RenlaVia.Model;
using RenlaVia.Utils;
using CSCore;
using CSCore.SoundIn;
using CSCore.SoundOut;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Presenter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Closes and drops every existing recording item, then adds one item per audio file in the
        /// save directory. Afterwards, if MicrophoneRefresh reports false, both microphone switches
        /// are turned off on screen and in LocalConfig.
        /// </summary>
        internal void RecorderFileSync()
        {
            // Each item is closed before the panel is cleared so it can release whatever it holds.
            // The cast assumes the panel holds only RenderItem children.
            foreach (Controls.RenderItem item in stackRecoderFiles.Children)
                item.Close();
            stackRecoderFiles.Children.Clear();

            // Full paths are sorted in descending ordinal order, so for example "b.mp3" is listed
            // above "a.mp3".
            var items = Directory.GetFiles(GetRecorderSaveDirectory(), "*.*", SearchOption.TopDirectoryOnly).OrderByDescending(s => s).ToArray();
            foreach (var item in items)
            {
                // The extension test is case-sensitive, so "x.MP3" is skipped, and files of any
                // other type in the directory are ignored.
                if (item.EndsWith(".mp3") || item.EndsWith(".aac") || item.EndsWith(".wav"))
                {
                    var render = new Controls.RenderItem(false);
                    render.AudioFile = item;
                    stackRecoderFiles.Children.Add(render);
                }
            }

            // This keeps the switches consistent with the device: if MicrophoneRefresh fails,
            // recorder and playback are forced off.
            if (!MicrophoneRefresh())
            {
                checkboxMicrophoneRecorder.IsChecked = false;
                LocalConfig.SetMicrophoneRecorder(false);
                checkboxMicrophonePlayback.IsChecked = false;
                LocalConfig.SetMicrophonePlayback(false);
            }
        }

        /// <summary>
        /// Handles requests from a recording item, matched by its full file path. Action 0 removes
        /// the item and deletes its file, and action 1 (playback started) unchecks the recorder
        /// switch. An unknown path or any other action value does nothing.
        /// </summary>
        internal void RenderItemNotify(string fileName, int action)
        {
            var item = stackRecoderFiles.Children.OfType<Controls.RenderItem>().FirstOrDefault(b => b.AudioFile == fileName);
            if (item != null)
            {
                switch (action)
                {
                    case 0:
                        // remove
                        Trace.WriteLine(string.Format("删除录音条目: {0}", fileName));
                        // The item leaves the list before the delete is tried. If the delete fails
                        // (for example, the file is locked or already gone), the error is only
                        // traced, and the next RecorderFileSync lists the file again if it still
                        // exists.
                        stackRecoderFiles.Children.Remove(item);
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(string.Format("删除文件: {0}, 错误: {1}", fileName, ex.ToString()));
                        }
                    break;

                    case 1:
                        // playing
                        checkboxMicrophoneRecorder.IsChecked = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the new state in microphoneOn, shows the matching status glyph and colour, and
        /// then calls MicrophoneRefresh so the recorder and playback state follow the change.
        /// </summary>
        internal void MicrophoneUpdate(bool enable)
        {
            microphoneOn = enable;

            if (enable)
            {
                labelMicrophoneStatus.Content = "\uF12E";
                labelMicrophoneStatus.Foreground = new SolidColorBrush(StaticMethods.StringToColor("#a6d785"));
            }
            else
            {
                labelMicrophoneStatus.Content = "\uEC54";
                labelMicrophoneStatus.Foreground = new SolidColorBrush(Colors.White);
                // On switch-off, the volume bar is zeroed from a short-lived thread after 200 ms.
                // The dispatcher call is needed because only the UI thread may set the control.
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    Thread.Sleep(200);
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        progressBarVolume.Value = 0;
                    }));
                }));
                thread.Start();
            }

            MicrophoneRefresh();
        }

        /// <summary>
        /// Saves the recorder switch and lets MicrophoneRefresh apply it. If that fails while
        /// turning on, the switch and the setting are reverted and the encoder is closed. Turning
        /// off, or a failed turn-on, rescans the directory. A successful turn-on only adds an item
        /// for encoderFilename at the top.
        /// </summary>
        private void OnCheckboxRecorder(object sender, RoutedEventArgs e)
        {
            bool enable = checkboxMicrophoneRecorder.IsChecked ?? false;
            LocalConfig.SetMicrophoneRecorder(enable);
            
            if (!MicrophoneRefresh())
            {
                if (enable)
                {
                    checkboxMicrophoneRecorder.IsChecked = false;
                    LocalConfig.SetMicrophoneRecorder(false);

                    // encoderClose runs while holding microphoneMutex, so it cannot overlap other
                    // code that takes the same mutex. ReleaseMutex has to run on the same thread
                    // that called WaitOne, which holds here because all three calls are in
                    // sequence.
                    microphoneMutex.WaitOne();
                    encoderClose();
                    microphoneMutex.ReleaseMutex();

                    enable = false;
                }
            }

            if (!enable)
            {
                Trace.WriteLine("关闭录音，更新文件列表");
                RecorderFileSync();
                return;
            }

            Trace.WriteLine("新增录音文件，更新文件列表");

            // new record file notify
            var render = new Controls.RenderItem(true);
            // The new item is inserted at index 0 so it appears at the top without a full rescan
            // of the directory.
            render.AudioFile = encoderFilename;
            stackRecoderFiles.Children.Insert(0, render);
        }

        /// <summary>
        /// Uses the same save-then-apply pattern as the recorder switch. A failed refresh is
        /// reverted only when turning on; turning off is kept even if the refresh fails.
        /// </summary>
        private void OnCheckboxPlayback(object sender, RoutedEventArgs e)
        {
            bool enable = checkboxMicrophonePlayback.IsChecked ?? false;
            LocalConfig.SetMicrophonePlayback(enable);

            if (!MicrophoneRefresh())
            {
                if (enable)
                {
                    checkboxMicrophonePlayback.IsChecked = false;
                    LocalConfig.SetMicrophonePlayback(false);
                }
            }
        }

        /// <summary>
        /// Builds one ShareItem per unexpired cloud file, each tagged with the device's vendor,
        /// model and ID, up to maxQrFiles slots. If room is left, it appends one empty slot
        /// numbered one above the highest index seen. Example: maxQrFiles is 3 and unexpired files
        /// have indexes 1 and 4, so two slots are shown, max ends at 1, and the extra slot gets
        /// index 5. Last, the show-on-black-screen checkbox is reloaded from LocalConfig.
        /// </summary>
        internal void QrSyncDone()
        {
            stackShareFiles.Children.Clear();
            int max = maxQrFiles;
            uint index = 0;

            if (!qrFiles.Empty())
            {
                foreach (var item in qrFiles.Files)
                {
                    // Expired files are skipped before the index check, so they do not count
                    // toward the highest index and a later slot may reuse their number.
                    if (item.IsExpired())
                        continue;

                    if (item.Index > index)
                        index = item.Index;

                    var shareItem = new Controls.ShareItem();
                    shareItem.Vender = DeviceHid.GetDeviceVender();
                    shareItem.Model = DeviceHid.GetDeviceModel();
                    shareItem.DeviceId = DeviceHid.GetDeviceId();
                    shareItem.QrFile = item;
                    stackShareFiles.Children.Add(shareItem);

                    max--;
                    if (max == 0)
                        break;
                }
            }

            if (max > 0)
            {
                index++;
                var shareItem = new Controls.ShareItem();
                shareItem.Vender = DeviceHid.GetDeviceVender();
                shareItem.Model = DeviceHid.GetDeviceModel();
                shareItem.DeviceId = DeviceHid.GetDeviceId();
                shareItem.QrFile = new CloudFile(index);
                stackShareFiles.Children.Add(shareItem);
            }

            checkboxShareSource.IsChecked = LocalConfig.GetQrShowEnable();
        }

        /// <summary>
        /// Returns the CloudFile of each slot whose ShareEnable is true, in panel order. An empty
        /// list means no slot is shared.
        /// </summary>
        internal List<CloudFile> GetQrFiles()
        {
            List<CloudFile> items = new List<CloudFile>();
            foreach (Controls.ShareItem shareItem in stackShareFiles.Children)
            {
                if (shareItem.ShareEnable())
                    items.Add(shareItem.QrFile);
            }
            
            return items;
        }

        /// <summary>
        /// Replaces qrFiles with a fresh instance for the current device identity and starts its
        /// Sync. QrSyncDone reads this same field to build the slots.
        /// </summary>
        internal void QrSync()
        {
            qrFiles = new QrFiles(DeviceHid.GetDeviceVender(), DeviceHid.GetDeviceModel(), DeviceHid.GetDeviceId());
            qrFiles.Sync();
        }

        /// <summary>
        /// Reports whether a free slot exists, adding one if needed. It returns true at the first
        /// empty slot, and false once maxQrFiles slots have been scanned and all are filled.
        /// Otherwise it appends a slot with the next index and returns true. Example: maxQrFiles is
        /// 3 and slots with indexes 2 and 3 are filled, so a new slot with index 4 is added.
        /// </summary>
        internal bool QrNew()
        {
            int max = maxQrFiles;
            uint index = 0;

            foreach (Controls.ShareItem shareItem in stackShareFiles.Children)
            {
                // The highest index is taken only over the slots scanned so far, because the loop
                // can return early.
                if (shareItem.QrFile.Index > index)
                    index = shareItem.QrFile.Index;

                if (shareItem.IsEmpty())
                    return true;

                max--;
                if (max == 0)
                    return false;
            }

            if (max > 0)
            {
                index++;
                var shareItem = new Controls.ShareItem();
                shareItem.Vender = DeviceHid.GetDeviceVender();
                shareItem.Model = DeviceHid.GetDeviceModel();
                shareItem.DeviceId = DeviceHid.GetDeviceId();
                shareItem.QrFile = new CloudFile(index);
                stackShareFiles.Children.Add(shareItem);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the App to show the QR code right away; the "immediately" button below does the
        /// same.
        /// </summary>
        private void buttonOnlineQRShowClick(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).ShowQrCode();
        }

        /// <summary>
        /// Only the saved setting changes here; nothing is shown by this handler.
        /// </summary>
        private void OnCheckboxShareSource(object sender, RoutedEventArgs e)
        {
            bool show = checkboxShareSource.IsChecked ?? false;
            LocalConfig.SetQrShowEnable(show);
            Trace.WriteLine(string.Format("黑屏显示二维码: {0}", show ? "开" : "关"));
        }

        private void buttonQRShowImmediatelyClick(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).ShowQrCode();
        }

        /// <summary>
        /// Always stops any running reminder timer and sound player first. Then, only if asked to
        /// and the loss-prevention setting is on, it starts a DispatcherTimer whose tick plays the
        /// reminder. Passing false just stops both.
        /// </summary>
        internal void AntiLossEnable(bool enable)
        {
            if (timerAntiLoss != null)
            {
                timerAntiLoss.Stop();
                timerAntiLoss = null;
            }
            if (playerAntiLoss != null)
            {
                playerAntiLoss.Stop();
                // The resource stream handed to the player is disposed together with it.
                playerAntiLoss.Stream?.Dispose();
                playerAntiLoss.Dispose();
                playerAntiLoss = null;
            }

            if (enable && LocalConfig.GetLossPrevention())
            {
                timerAntiLoss = new DispatcherTimer();
                timerAntiLoss.Tick += AntiLossTimer;
                // The TimeSpan arguments are days, hours, minutes and seconds, so the interval is
                // 20 seconds.
                timerAntiLoss.Interval = new TimeSpan(0, 0, 0, 20);
                timerAntiLoss.Start();
            }
        }

        /// <summary>
        /// The first tick stops and discards the timer, so the reminder plays once per
        /// AntiLossEnable(true), not every 20 seconds. It then loads AntiLoss.wav from the
        /// application resources and plays it.
        /// </summary>
        private void AntiLossTimer(object sender, EventArgs e)
        {
            if (timerAntiLoss != null)
            {
                timerAntiLoss.Stop();
                timerAntiLoss = null;
            }
            if (playerAntiLoss != null)
            {
                playerAntiLoss.Stop();
                playerAntiLoss.Stream?.Dispose();
                playerAntiLoss.Dispose();
                playerAntiLoss = null;
            }

            var soundUri = new Uri(StaticMethods.GetBinaryPath("AntiLoss.wav"), UriKind.Relative);
            var resource = Application.GetResourceStream(soundUri);
            Trace.WriteLine("防丢语音播报");
            playerAntiLoss = new SoundPlayer();
            playerAntiLoss.Stream = resource.Stream;
            // Load reads the whole stream synchronously, and Play then returns without waiting for
            // the sound to finish.
            playerAntiLoss.Load();
            playerAntiLoss.Play();
        }

        private void OnCheckboxLossPrevent(object sender, RoutedEventArgs e)
        {
            bool enable = checkboxLossPrevent.IsChecked ?? false;
            LocalConfig.SetLossPrevent(enable);

            // The change event raised while the saved setting loads only ends the init; every
            // later one switches the timer on or off.
            if (!lossPreventInit)
            {
                // The reminder is armed only when the setting is on and DeviceHid reports the
                // device as inserted but not open; any other combination stops it.
                if (enable && DeviceHid.IsDeviceInsert() && !DeviceHid.IsDeviceOpen())
                    AntiLossEnable(enable);
                else
                    AntiLossEnable(false);
            }
            else
                lossPreventInit = false;

            Trace.WriteLine(string.Format("防丢提醒: {0}", enable ? "开" : "关"));
        }

        /// <summary>
        /// Runs on every slider change. The value is rounded with Math.Round, which rounds halves
        /// to even (2.5 becomes 2), then saved and sent to the remote as a byte. The null check
        /// covers changes raised during XAML loading, before the slider field has been assigned.
        /// </summary>
        private void OnSpotSpeedChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliderSpotSpeed != null)
            {
                uint new_speed = (uint)Math.Round(sliderSpotSpeed.Value);
                LocalConfig.SpotSpeed = new_speed;
                DeviceHid.SetSpeed(HidDeviceType.Remote, (byte)new_speed);
                Trace.WriteLine(string.Format("移动速度: {0}", new_speed));
            }
        }

        /// <summary>
        /// When the mouse button is released, the final rounded value is saved again and traced,
        /// without resending it to the device.
        /// </summary>
        private void OnSpotSpeedFinalChange(object sender, MouseButtonEventArgs e)
        {
            if (sliderSpotSpeed != null)
            {
                uint new_speed = (uint)Math.Round(sliderSpotSpeed.Value);
                LocalConfig.SpotSpeed = new_speed;
                Trace.WriteLine(string.Format("设置速度: {0}", new_speed));
            }
        }

        /// <summary>
        /// One handler serves both increment buttons and tells them apart by sender; any other
        /// sender is ignored.
        /// </summary>
        private void buttonTimerIncClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            if (button == buttonTimerDurationInc)
                numericBoxTimerDuration.Inc();
            else if (button == buttonTimerRemindInc)
                numericBoxTimerRemind.Inc();
        }

        /// <summary>
        /// Mirrors the increment handler for the two decrement buttons.
        /// </summary>
        private void buttonTimerDecClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            if (button == buttonTimerDurationDec)
                numericBoxTimerDuration.Dec();
            else if (button == buttonTimerRemindDec)
                numericBoxTimerRemind.Dec();
        }

        /// <summary>
        /// While the timer runs (enable is true), every timer setting control is disabled and its
        /// labels greyed, the stop icon is shown, and only the on-screen timer button is enabled.
        /// Passing false reverses all of this.
        /// </summary>
        void TimerUIAction(bool enable)
        {
            if (enable)
            {
                buttonTimerActionImage.Source = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("TimerStop.png"), UriKind.RelativeOrAbsolute));
                buttonTimerDurationInc.IsEnabled = false;
                buttonTimerDurationDec.IsEnabled = false;
                buttonTimerRemindInc.IsEnabled = false;
                buttonTimerRemindDec.IsEnabled = false;
                numericBoxTimerDuration.IsEnabled = false;
                numericBoxTimerRemind.IsEnabled = false;
                buttonTimerModeCycle.IsEnabled = false;
                buttonTimerModeOnce.IsEnabled = false;
                buttonScreenTimer.IsEnabled = true;

                labelTimerSwith.Content = StaticMethods.GetResource("LabelTimerSwithOff");
                labelTimerMode.Foreground = new SolidColorBrush(Colors.Gray);
                labelTimerDurationInterval.Foreground = new SolidColorBrush(Colors.Gray);
                labelTimerRemindInterval.Foreground = new SolidColorBrush(Colors.Gray);
            }
            else
            {
                buttonTimerActionImage.Source = new BitmapImage(new Uri(StaticMethods.GetImageResourceUri("TimerStart.png"), UriKind.RelativeOrAbsolute));
                buttonTimerDurationInc.IsEnabled = true;
                buttonTimerDurationDec.IsEnabled = true;
                buttonTimerRemindInc.IsEnabled = true;
                buttonTimerRemindDec.IsEnabled = true;
                numericBoxTimerDuration.IsEnabled = true;
                numericBoxTimerRemind.IsEnabled = true;
                buttonTimerModeCycle.IsEnabled = true;
                buttonTimerModeOnce.IsEnabled = true;
                buttonScreenTimer.IsEnabled = false;

                labelTimerSwith.Content = StaticMethods.GetResource("LabelTimerSwithOn");
                labelTimerMode.Foreground = new SolidColorBrush(Colors.White);
                labelTimerDurationInterval.Foreground = new SolidColorBrush(Colors.White);
                labelTimerRemindInterval.Foreground = new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// Updates the UI first, then, unless devSync is false, pushes the state to the device. On
        /// enable it sends the timer handle, start, duration and remind values from LocalConfig; on
        /// disable it sends all zeros.
        /// </summary>
        void TimerAction(bool enable, bool devSync = true)
        {
            TimerUIAction(enable);

            if (enable)
            {
                if (devSync)
                {
                    // UInt32.MaxValue is the same key argument that buttonTimerActionClick passes
                    // to SetTimerStart, so the start time stored there is the one sent here.
                    var start = LocalConfig.GetTimerStart(UInt32.MaxValue);
                    var duration = LocalConfig.GetTimerDuration(UInt32.MaxValue);
                    var remind = LocalConfig.GetTimerRemind(UInt32.MaxValue);
                    DeviceHid.SetAlarm(LocalConfig.GetTimerHandle(), true, start, (uint)duration, (uint)remind);
                }
                Trace.WriteLine("定时器: 开");
            }
            else
            {
                if (devSync)
                    DeviceHid.SetAlarm(0, false, 0, 0, 0);
                Trace.WriteLine("定时器: 关");
            }
        }

        private void buttonTimerActionClick(object sender, RoutedEventArgs e)
        {
            // The toggle is based on the saved enable flag (default false), not on any control
            // state.
            bool enable = !LocalConfig.GetTimerEnable(false);
            if (enable)
            {
                ulong now = StaticMethods.GetTimeStamp(false);
                // The start time must be written before TimerAction runs, because TimerAction
                // reads it back from LocalConfig to send to the device. Stopping stores 0 instead.
                LocalConfig.SetTimerStart(uint.MaxValue, now);
            }
            else
            {
                LocalConfig.SetTimerStart(uint.MaxValue, 0);
            }

            LocalConfig.SetTimerEnable(enable);
            TimerAction(enable);
        }

        private void buttonScreenTimerClick(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).ShowTimer();
        }

        /// <summary>
        /// Both mode radio buttons share this handler. It saves the chosen mode and then calls
        /// InitialTimerUI so the timer controls are set up again for it.
        /// </summary>
        private void buttonTimerModeChecked(object sender, RoutedEventArgs e)
        {
            var button = (RadioButton)sender;
            if (button == buttonTimerModeOnce)
            {
                Trace.WriteLine("定时模式: 单次");
                LocalConfig.SetTimerMode(TimerSettings.ModeOnce);
            }
            else if (button == buttonTimerModeCycle)
            {
                Trace.WriteLine("定时模式: 循环");
                LocalConfig.SetTimerMode(TimerSettings.ModeCycle);
            }
            InitialTimerUI();
        }

        private void OnCheckboxAutoStart(object sender, RoutedEventArgs e)
        {
            bool enable = checkboxAutoStart.IsChecked ?? false;
            LocalConfig.SetAutoStart(enable);
            // The choice is saved before the App applies it. If applying fails, the saved value is
            // reset to off.
            if (!((App)Application.Current).SetAutoStart(enable))
            {
                Trace.WriteLine(string.Format("设置自动启动: {0}，出错放弃", enable? "开" : "关"));
                enable = false;
                LocalConfig.SetAutoStart(enable);
            }
            else
            {
                Trace.WriteLine(string.Format("自动启动: {0}", enable ? "开" : "关"));
            }
        }

        /// <summary>
        /// Enables or disables the five advanced buttons together.
        /// </summary>
        void moreButtonsEnable(bool enable)
        {
            buttonDongleUpdate.IsEnabled = enable;
            buttonRemoteUpdate.IsEnabled = enable;
            buttonSoftwareUpdate.IsEnabled = enable;
            btnCalibrate.IsEnabled = enable;
            btnClearPair.IsEnabled = enable;
        }

        /// <summary>
        /// The Mode of a single button decides what a click does. Ready sends an update check and
        /// switches to Checking, leaving the button disabled until UpdateEvent re-enables it.
        /// Confirm asks the user, then either applies and exits or re-enables the button. Lastest
        /// reports that nothing is newer. Any other mode, such as Checking, shows an error and
        /// restores the enabled state the button had before the click.
        /// </summary>
        private void buttonSoftwareUpdaterClick(object sender, RoutedEventArgs e)
        {
            bool buttonState = buttonSoftwareUpdate.IsEnabled;

            buttonSoftwareUpdate.IsEnabled = false;
            Updater.UpdaterRequest request;
            switch (buttonSoftwareUpdate.Mode)
            {
                case Controls.UpdateMode.Ready:
                    // check update
                    // The Updater compares dotted version numbers, as the assembly version gives them.
                    request = new Updater.UpdaterRequest("software", "", "", "", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    buttonSoftwareUpdate.Mode = Controls.UpdateMode.Checking;
                    Updater.Updater.Instance.UpdateCheck(request);
                    break;

                case Controls.UpdateMode.Confirm:
                    // confirm update
                    bool? ret = Windows.MsgWnd.Show(this, "MessageTitleInfo", "UpdaterApply", Windows.MSG_ICON_TYPE.MSG_ICON_OK, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
                    if (ret == true)
                    {
                        Updater.Updater.Instance.UpdateApply();
                        // Environment.Exit ends the process at once with code 1, without the
                        // normal WPF window shutdown.
                        Environment.Exit(1);
                    }
                    else
                    {
                        buttonSoftwareUpdate.IsEnabled = true;
                    }

                    break;

                case Controls.UpdateMode.Lastest:
                    // already latest version
                    Windows.MsgWnd.Show(this, "MessageTitleInfo", "UpdaterLastest", Windows.MSG_ICON_TYPE.MSG_ICON_INFO);
                    buttonSoftwareUpdate.IsEnabled = true;
                    break;

                default:
                    Windows.MsgWnd.Show(this, "MessageTitleError", "UpdaterVersionError", Windows.MSG_ICON_TYPE.MSG_ICON_ERROR);
                    buttonSoftwareUpdate.IsEnabled = buttonState;
                    break;
            }
        }

        /// <summary>
        /// After the user confirms, this calls JLUpdateClick with true as its first argument, where
        /// the remote handler below passes false. Both request profile and MAC updates and pass
        /// empty strings for the last two arguments.
        /// </summary>
        private void buttonDongleFirmwareUpdaterClick(object sender, RoutedEventArgs e)
        {
            // confirm update
            bool? ret = Windows.MsgWnd.Show(null, "MessageTitleWarning", "DongleFirmwareUpdateConfirm", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
            if (ret != true)
                return;
            bool profileUpdate = true;
            bool macUpdate = true;
            JLUpdateClick(true, profileUpdate, macUpdate, "", "");
        }

        private void buttonRemoteFirmwareUpdaterClick(object sender, RoutedEventArgs e)
        {
            // confirm update
            bool? ret = Windows.MsgWnd.Show(null, "MessageTitleWarning", "RemoteFirmwareUpdateConfirm", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
            if (ret != true)
                return;
            bool profileUpdate = true;
            bool macUpdate = true;
            JLUpdateClick(false, profileUpdate, macUpdate, "", "");
        }

        private void UpdateEvent(object sender, Updater.UpdaterEventArgs e)
        {
            // The Updater reports from its request and download threads.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateEvent(sender, e)));
                return;
            }
            // During a download, the button shows the percent. Only the exact value 100 brings up
            // the apply prompt; applying exits the process, and cancelling leaves the button ready
            // to click again. Events of the UpdateInfo kind change nothing.
            if (e.Event == Updater.UpdaterEvent.Downloading)
            {                
                if(e.Percent != 100)
                    buttonSoftwareUpdate.Content = string.Format(StaticMethods.GetResource("UpdaterDownloading"), e.Percent);
                else
                {
                    buttonSoftwareUpdate.Content = StaticMethods.GetResource("ButtonUpdate");
                    buttonSoftwareUpdate.IsEnabled = true;

                    bool? ret = Windows.MsgWnd.Show(this, "MessageTitleInfo", "UpdaterApply", Windows.MSG_ICON_TYPE.MSG_ICON_OK, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
                    if (ret == true)
                    {
                        Updater.Updater.Instance.UpdateApply();
                        Environment.Exit(1);
                    }
                    buttonSoftwareUpdate.Content = StaticMethods.GetResource("ButtonUpdate");
                    buttonSoftwareUpdate.IsEnabled = true;
                }
            }
            else if (e.Event != Updater.UpdaterEvent.UpdateInfo)
            {
                // The mode decides what the next click does: apply, report the latest, or check.
                buttonSoftwareUpdate.Mode = e.Event == Updater.UpdaterEvent.Confirm ? Controls.UpdateMode.Confirm
                    : e.Event == Updater.UpdaterEvent.Lastest ? Controls.UpdateMode.Lastest : Controls.UpdateMode.Ready;
                buttonSoftwareUpdate.Content = StaticMethods.GetResource("ButtonUpdate");
                buttonSoftwareUpdate.IsEnabled = true;
            }
        }

        private void OnWebUrl(object sender, MouseButtonEventArgs e)
        {
            Label l = sender as Label;
            if (l != null)
            {
                Hyperlink h = l.Content as Hyperlink;
                if (h != null)
                {
                    Trace.WriteLine(string.Format("访问网址: {0}", h.NavigateUri.AbsoluteUri));
                    // UseShellExecute is set so the URL opens in the default browser; on .NET Core
                    // it defaults to false and the start would fail.
                    Process.Start(new ProcessStartInfo(h.NavigateUri.AbsoluteUri) { UseShellExecute = true });
                }
            }
        }

        private void OnEmail(object sender, MouseButtonEventArgs e)
        {
            Label l = sender as Label;
            if (l != null)
            {
                Hyperlink h = l.Content as Hyperlink;
                if (h != null)
                {
                    Trace.WriteLine(string.Format("发送邮件: {0}", h.NavigateUri.OriginalString));
                    // OriginalString is prefixed with "mailto:", so the hyperlink's NavigateUri is
                    // expected to hold the bare address.
                    Process.Start(new ProcessStartInfo("mailto:"+h.NavigateUri.OriginalString) { UseShellExecute = true });
                }
            }
        }

        /// <summary>
        /// Toggles the advanced section. When expanded, the row is 80 pixels high and tinted, the
        /// calibrate and clear-pair controls are shown, and the firmware update buttons appear only
        /// on a 64-bit OS. When collapsed, the row sizes to its content and turns transparent.
        /// </summary>
        private void buttonSettingsMoreClick(object sender, RoutedEventArgs e)
        {
            MoreExpanded = !MoreExpanded;
                if (MoreExpanded)
                {
                    rowMoreSettings.Height = new GridLength(80);
                    borderMoreSettings.Background = new SolidColorBrush(StaticMethods.StringToColor("#362F54"));
                    promptCalibrate.Visibility = Visibility.Visible;
                    promptClearPair.Visibility = Visibility.Visible;
                    btnCalibrate.Visibility = Visibility.Visible;
                    btnClearPair.Visibility = Visibility.Visible;
                    if (Environment.Is64BitOperatingSystem)
                    {
                        buttonRemoteUpdate.Visibility = Visibility.Visible;
                        buttonDongleUpdate.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    rowMoreSettings.Height = new GridLength(0, GridUnitType.Auto);
                    // Alpha 0 makes the background fully transparent.
                    borderMoreSettings.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    promptCalibrate.Visibility = Visibility.Collapsed;
                    promptClearPair.Visibility = Visibility.Collapsed;
                    btnCalibrate.Visibility = Visibility.Collapsed;
                    btnClearPair.Visibility = Visibility.Collapsed;
                    // The update buttons are Hidden, so they keep their layout space, while the
                    // calibrate and clear-pair controls are Collapsed and give their space up.
                    buttonRemoteUpdate.Visibility = Visibility.Hidden;
                    buttonDongleUpdate.Visibility = Visibility.Hidden;
                }
        }

        /// <summary>
        /// Calibration starts only after two confirmations. The button then stays disabled until
        /// CalibrateEnable turns it back on.
        /// </summary>
        private void buttonCalibrateClick(object sender, RoutedEventArgs e)
        {
            bool? ret = Windows.MsgWnd.Show(this, "MessageTitleWarning", "CalibrateConfirm", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
            if (ret == true)
            {
                ret = Windows.MsgWnd.Show(this, "MessageTitleWarning", "CalibrateReady", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
                if (ret == true)
                {
                    Trace.WriteLine("传感器开始校准");
                    btnCalibrate.IsEnabled = false;
                    DeviceHid.SetCalibrate(HidDeviceType.NotDongle, 0);
                }
            }
        }

        /// <summary>
        /// Restoring the dongle defaults needs four confirmations in a row; cancelling any one of
        /// them does nothing.
        /// </summary>
        private void buttonClearPairClick(object sender, RoutedEventArgs e)
        {
            bool? ret = Windows.MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm1", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
            if (ret == true)
            {
                ret = Windows.MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm2", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
                if (ret == true)
                {
                    ret = Windows.MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm3", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
                    if (ret == true)
                    {
                        ret = Windows.MsgWnd.Show(this, "MessageTitleWarning", "ClearPairConfirm4", Windows.MSG_ICON_TYPE.MSG_ICON_WARNING, Windows.MSGBOX_BTN.MSG_BTN_OKCANCEL);
                        if (ret == true)
                        {
                            DeviceHid.RestoreDefault(HidDeviceType.Dongle, 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The counterpart of buttonCalibrateClick: it re-enables the button once calibration has
        /// been reported done.
        /// </summary>
        internal void CalibrateEnable()
        {
            btnCalibrate.IsEnabled = true;
        }

        /// <summary>
        /// Sets the local label directly, so it must run on the UI thread. It then queues
        /// App.UpdatePrompt on the dispatcher, passing the text when the prompt is visible and null
        /// otherwise, and returns without waiting.
        /// </summary>
        void UpdatePrompt(string content, Visibility visibility)
        {
            labelPercent.Content = content;
            labelPercent.Visibility = visibility;

            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                var app = (App)Application.Current;
                if (visibility == Visibility.Visible)
                {
                    app.UpdatePrompt(content);
                }
                else
                {
                    app.UpdatePrompt(null);
                }
            }));
        }
    }
}
