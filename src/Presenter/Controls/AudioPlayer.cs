/*
 * Plays one decoded file through a shared-mode WASAPI output on a chosen device. Open releases any
 * earlier pair, decodes the file with CSCore's codec factory and initializes the output with it.
 * Play, Pause and Stop forward to that output and do nothing before Open. When the output stops,
 * OnStopped rewinds the source to zero before raising PlaybackStopped. Before Open, Position and
 * Length read zero and PlaybackState reads Stopped.
 */
using System;
using CSCore;
using CSCore.Codecs;
using CSCore.CoreAudioAPI;
using CSCore.SoundOut;

namespace Presenter.Controls
{
    /// <summary>
    /// Plays one recording file on an output device. PlaybackStopped is raised when playback ends
    /// or is stopped; the next Play starts from the beginning.
    /// </summary>
    class AudioPlayer : IDisposable
    {
        private IWaveSource waveSource;
        private WasapiOut soundOut;

        public event EventHandler<PlaybackStoppedEventArgs> PlaybackStopped;

        public PlaybackState PlaybackState => soundOut == null ? PlaybackState.Stopped : soundOut.PlaybackState;

        public TimeSpan Position
        {
            get => waveSource == null ? TimeSpan.Zero : waveSource.GetPosition();
            set => waveSource?.SetPosition(value);
        }

        public TimeSpan Length => waveSource == null ? TimeSpan.Zero : waveSource.GetLength();

        public void Open(string filename, MMDevice device)
        {
            // Close runs first, so a repeated Open releases the old output and source instead of
            // keeping them alongside the new ones.
            Close();
            waveSource = CodecFactory.Instance.GetCodec(filename);
            soundOut = new WasapiOut(true, AudioClientShareMode.Shared, 100);
            soundOut.Device = device;
            soundOut.Initialize(waveSource);
            soundOut.Stopped += OnStopped;
        }

        private void OnStopped(object sender, PlaybackStoppedEventArgs e)
        {
            waveSource.Position = 0;
            PlaybackStopped?.Invoke(this, e);
        }

        public void Play()
        {
            soundOut?.Play();
        }

        public void Pause()
        {
            soundOut?.Pause();
        }

        public void Stop()
        {
            soundOut?.Stop();
        }

        private void Close()
        {
            if (soundOut != null)
            {
                // Unhooked before release, so a stop from this output can no longer reach
                // OnStopped, which uses the source that is set to null below.
                soundOut.Stopped -= OnStopped;
                soundOut.Dispose();
                soundOut = null;
            }
            waveSource?.Dispose();
            waveSource = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
