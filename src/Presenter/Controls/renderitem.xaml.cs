/*
 * A list item that either shows a recording in progress or plays back an existing audio file. The
 * constructor's recording flag decides how the AudioFile setter configures the item. In playback
 * mode, setting AudioFile opens the file on the default render device and fills the duration label
 * and the slider range, both in milliseconds. A 100 ms timer runs only while playing and copies
 * the player position to the slider; dragging the slider seeks only while paused or stopped. Stop
 * in recording mode and Delete report to App.RenderItemNotify with codes 1 and 0.
 */
using RenlaVia.Model;
using RenlaVia.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CSCore.CoreAudioAPI;
using CSCore.SoundOut;
using Presenter.Windows;

namespace Presenter.Controls
{
    public partial class RenderItem : UserControl
    {
        /// <summary>
        /// Stays null in recording mode and when no active output device exists.
        /// </summary>
        private AudioPlayer player;
        /// <summary>
        /// Set only when opening the file threw; it blocks play and stop with an error message.
        /// </summary>
        private bool playerError;
        private bool Recording;
        private DispatcherTimer refreshTimer;

        public static readonly DependencyProperty AudioFileProperty = DependencyProperty.Register("AudioFile", typeof(string), typeof(RenderItem), new PropertyMetadata(""));

        /// <summary>
        /// The flag must be set before AudioFile is assigned, because the setter branches on it.
        /// </summary>
        public RenderItem(bool recording = false)
        {
            InitializeComponent();

            refreshTimer = new DispatcherTimer();
            refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
            refreshTimer.Tick += new EventHandler(OnRenderTimerTick);
            // The timer is started only from the play branch of OnPlayPauseClick.
            refreshTimer.Stop();
            playerError = false;
            Recording = recording;
        }

        public string AudioFile
        {
            get { return (string)GetValue(AudioFileProperty); }
            set
            {
                if (Recording)
                {
                    // 30 minutes in milliseconds (1,800,000) is the slider range that
                    // UpdateRecordingDuration fills.
                    sliderPlay.Maximum = 30 * 60 * 1000;
                    sliderPlay.Minimum = 0;
                    buttonMore.IsEnabled = false;
                    SetValue(AudioFileProperty, value);
                    labelFileName.Content = Path.GetFileName(value);
                    labelFileName.Foreground = new SolidColorBrush(StaticMethods.StringToColor("#06b025"));
                    labelTimeDuration.Content = "00:00:00";

                    buttonRecording.Visibility = Visibility.Visible;
                    buttonPlay.Visibility = Visibility.Collapsed;

                    Trace.WriteLine("创建录音文件: " + value);
                }
                else
                {
                    try
                    {
                        using (var deviceEnumerator = new MMDeviceEnumerator())
                        {
                            // With no active render endpoint, player stays null without setting
                            // playerError, and the duration shows "--:--:--".
                            if (deviceEnumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active).ToList().Count > 0)
                            {
                                var device = deviceEnumerator.GetDefaultAudioEndpoint(
                                    DataFlow.Render, Role.Multimedia);
                                player = new AudioPlayer();
                                player.PlaybackStopped += OnPlayStopClick;
                                player.Open(value, device);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(string.Format("加载文件{0}时出错: {1}", Path.GetFileName(value), e.Message));
                        playerError = true;
                        labelFileName.Foreground = new SolidColorBrush(Colors.Red);
                    }

                    labelFileName.Content = Path.GetFileName(value);

                    if (player != null)
                    {
                        var t = player.Length;
                        // Example: 3725 seconds gives 01:02:05. Hours come from TotalHours, so
                        // lengths over a day keep counting hours.
                        string durationText = string.Format("{0:D2}:{1:D2}:{2:D2}", (int)t.TotalHours, t.Minutes, t.Seconds);
                        labelTimeDuration.Content = durationText;

                        // A zero-length file gets a maximum of 1 so the slider range is never
                        // empty.
                        sliderPlay.Maximum = t.TotalMilliseconds == 0 ? 1.0 : t.TotalMilliseconds;
                    }
                    else
                    {
                        labelTimeDuration.Content = "--:--:--";
                        sliderPlay.Maximum = 0;
                    }

                    sliderPlay.Minimum = 0;
                    SetValue(AudioFileProperty, value);
                }
            }
        }

        /// <summary>
        /// Handles the player's PlaybackStopped event. It resets the button glyph and the name
        /// color, and rewinds the slider.
        /// </summary>
        private void OnPlayStopClick(object sender, PlaybackStoppedEventArgs e)
        {
            Label image = (Label)buttonPlay.Template.FindName("buttonImage", buttonPlay);
            image.Content = "\xF5B0";

            labelFileName.Foreground = new SolidColorBrush(Colors.White);

            sliderPlay.Value = 0;
        }

        private void OnPlayPauseClick(object sender, RoutedEventArgs e)
        {
            if (Recording)
            {
                return;
            }

            // Catches both a file that failed to open and a machine with no output device.
            if (playerError || player == null)
            {
                MsgWnd.Show(null, "MessageTitleInfo", "MsgPlaybackUnexit", MSG_ICON_TYPE.MSG_ICON_ERROR, MSGBOX_BTN.MSG_BTN_OK);
                return;
            }

            // Paused or stopped resumes and starts the timer; any other state pauses and stops it.
            if (player.PlaybackState == PlaybackState.Paused || player.PlaybackState == PlaybackState.Stopped)
            {
                player?.Play();
                refreshTimer.Start();

                Label image = (Label) buttonPlay.Template.FindName("buttonImage", buttonPlay);
                image.Content = "\xF8AE";
            }
            else
            {
                Label image = (Label)buttonPlay.Template.FindName("buttonImage", buttonPlay);
                image.Content = "\xF5B0";

                player?.Pause();
                refreshTimer.Stop();
            }

            // Recolors the file name whichever way the toggle went.
            labelFileName.Foreground = new SolidColorBrush(Color.FromRgb(115, 129, 249));
        }

        private void OnStopClick(object sender, RoutedEventArgs e)
        {
            if (Recording)
            {
                // Posted to the dispatcher, so the notification runs after this handler returns.
                // The method then continues, and the stop calls below do nothing in recording mode
                // because player is never created there.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    App callbackApp = Application.Current as App;
                    // The exact type check excludes subclasses of App.
                    if (null != callbackApp && typeof(App).Equals(callbackApp.GetType()))
                    {
                        callbackApp.RenderItemNotify(AudioFile, 1);
                    }
                }));
            }
            if (playerError)
            {
                MsgWnd.Show(null, "MessageTitleInfo", "MsgPlaybackUnexit", MSG_ICON_TYPE.MSG_ICON_ERROR, MSGBOX_BTN.MSG_BTN_OK);
                return;
            }

            player?.Stop();
            refreshTimer?.Stop();
        }

        private void OnRenderTimerTick(object sender, EventArgs e)
        {
            // Reads the live player position for each 100 ms tick.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                sliderPlay.Value = player.Position.TotalMilliseconds;
            }));
        }

        /// <summary>
        /// Uses the same hour format as playback and moves the slider to the elapsed milliseconds.
        /// </summary>
        internal void UpdateRecordingDuration(TimeSpan duration)
        {
            string durationText = string.Format("{0:D2}:{1:D2}:{2:D2}", (int)duration.TotalHours, duration.Minutes, duration.Seconds);
            labelTimeDuration.Content = durationText;
            sliderPlay.Value = duration.TotalMilliseconds;
        }

        private void OnPositionChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (player != null)
            {
                // Seeking only when not playing keeps the timer's own slider updates from feeding
                // back into seeks.
                if (player.PlaybackState == PlaybackState.Paused || player.PlaybackState == PlaybackState.Stopped)
                {
                    // One millisecond is 10,000 ticks. Example: 1500.4 rounds to 1500, which gives
                    // 15,000,000 ticks, or 1.5 s.
                    long l = (long)Math.Round(sliderPlay.Value);
                    TimeSpan t = new TimeSpan(l * 10000);
                    player.Position = t;
                }
            }
        }

        private void OnPositionMouseMove(object sender, MouseEventArgs e)
        {
            // Marking the event handled stops the slider's mouse moves from bubbling to parent
            // elements.
            e.Handled = true;
        }

        private void OnMoreClick(object sender, RoutedEventArgs e)
        {
            buttonMore.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            buttonMore.ContextMenu.IsOpen = true;
        }

        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            // explorer's /select opens the containing folder with the file highlighted; the path
            // is quoted so spaces survive.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                Arguments = "/select, \"" + AudioFile + "\"",
                FileName = "explorer.exe"
            });
        }

        /// <summary>
        /// Tears down playback before the App is told, through a posted callback, that the item was
        /// deleted.
        /// </summary>
        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;

            player?.Stop();
            player?.Dispose();
            player = null;
            refreshTimer?.Stop();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                App callbackApp = Application.Current as App;
                if (null != callbackApp && typeof(App).Equals(callbackApp.GetType()))
                {
                    callbackApp.RenderItemNotify(AudioFile, 0);
                }
            }));
        }

        private void OnRecordingClick(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Same teardown as delete but without notifying the App, for callers that remove the item
        /// themselves.
        /// </summary>
        internal void Close()
        {
            this.Visibility = Visibility.Collapsed;

            player?.Stop();
            player?.Dispose();
            player = null;
            refreshTimer?.Stop();
        }
    }
}
