// Stand-in for the CSCore audio library, which no registry serves: only the types and members that
// the recorder, the microphone monitor and the recordings player call, in CSCore's namespaces,
// handing the work on to NAudio (WASAPI capture and output on MMDevices, the device enumerator,
// Media Foundation decoding and MP3/AAC encoding).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace CSCore
{
    public class WaveFormat
    {
        internal readonly NAudio.Wave.WaveFormat Format;

        internal WaveFormat(NAudio.Wave.WaveFormat format)
        {
            Format = format;
        }

        public int BitsPerSample => Format.BitsPerSample;
    }

    /// <summary>
    /// A source of audio data; Position and Length count bytes.
    /// </summary>
    public interface IWaveSource : IDisposable
    {
        WaveFormat WaveFormat { get; }
        long Position { get; set; }
        long Length { get; }
        int Read(byte[] buffer, int offset, int count);
    }

    public static class Extensions
    {
        public static TimeSpan GetPosition(this IWaveSource source)
        {
            return ToTime(source, source.Position);
        }

        public static void SetPosition(this IWaveSource source, TimeSpan position)
        {
            var format = source.WaveFormat.Format;
            long bytes = (long)(position.TotalSeconds * format.AverageBytesPerSecond);
            source.Position = Math.Max(0, Math.Min(bytes - bytes % format.BlockAlign, source.Length));
        }

        public static TimeSpan GetLength(this IWaveSource source)
        {
            return ToTime(source, source.Length);
        }

        private static TimeSpan ToTime(IWaveSource source, long bytes)
        {
            return TimeSpan.FromSeconds((double)bytes / source.WaveFormat.Format.AverageBytesPerSecond);
        }

        /// <summary>
        /// The NAudio provider that reads the source.
        /// </summary>
        internal static NAudio.Wave.IWaveProvider ToProvider(this IWaveSource source)
        {
            return new SourceProvider(source);
        }

        private class SourceProvider : NAudio.Wave.IWaveProvider
        {
            private readonly IWaveSource source;

            internal SourceProvider(IWaveSource source)
            {
                this.source = source;
            }

            public NAudio.Wave.WaveFormat WaveFormat => source.WaveFormat.Format;

            public int Read(byte[] buffer, int offset, int count) => source.Read(buffer, offset, count);
        }
    }
}

namespace CSCore.Codecs
{
    /// <summary>
    /// Opens audio files (MP3, AAC, WAV and whatever else Media Foundation decodes).
    /// </summary>
    public class CodecFactory
    {
        public static CodecFactory Instance { get; } = new CodecFactory();

        public IWaveSource GetCodec(string filename)
        {
            return new FileSource(new NAudio.Wave.MediaFoundationReader(filename));
        }

        private class FileSource : IWaveSource
        {
            private readonly NAudio.Wave.WaveStream stream;

            internal FileSource(NAudio.Wave.WaveStream stream)
            {
                this.stream = stream;
                WaveFormat = new WaveFormat(stream.WaveFormat);
            }

            public WaveFormat WaveFormat { get; }
            public long Position { get => stream.Position; set => stream.Position = value; }
            public long Length => stream.Length;
            public int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
            public void Dispose() => stream.Dispose();
        }
    }
}

namespace CSCore.CoreAudioAPI
{
    public enum DataFlow
    {
        Render,
        Capture,
    }

    public enum DeviceState
    {
        Active = 1,
    }

    public enum Role
    {
        Multimedia = 1,
    }

    public enum AudioClientShareMode
    {
        Shared,
    }

    public class MMDevice : IDisposable
    {
        internal readonly NAudio.CoreAudioApi.MMDevice Device;

        internal MMDevice(NAudio.CoreAudioApi.MMDevice device)
        {
            Device = device;
        }

        public string FriendlyName => Device.FriendlyName;

        public void Dispose() => Device.Dispose();
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>, IDisposable
    {
        private readonly List<MMDevice> devices = new List<MMDevice>();

        internal MMDeviceCollection(NAudio.CoreAudioApi.MMDeviceCollection collection)
        {
            foreach (var device in collection)
                devices.Add(new MMDevice(device));
        }

        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Releases nothing: the devices stay usable by whoever took them from the collection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private readonly NAudio.CoreAudioApi.MMDeviceEnumerator enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();

        public MMDeviceCollection EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            return new MMDeviceCollection(enumerator.EnumerateAudioEndPoints(ToFlow(dataFlow), (NAudio.CoreAudioApi.DeviceState)stateMask));
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return new MMDevice(enumerator.GetDefaultAudioEndpoint(ToFlow(dataFlow), (NAudio.CoreAudioApi.Role)role));
        }

        private static NAudio.CoreAudioApi.DataFlow ToFlow(DataFlow dataFlow)
        {
            return dataFlow == DataFlow.Render ? NAudio.CoreAudioApi.DataFlow.Render : NAudio.CoreAudioApi.DataFlow.Capture;
        }

        public void Dispose() => enumerator.Dispose();
    }
}

namespace CSCore.SoundIn
{
    using CSCore.CoreAudioAPI;

    public interface ISoundIn : IDisposable
    {
        WaveFormat WaveFormat { get; }
        event EventHandler<DataAvailableEventArgs> DataAvailable;
    }

    public class DataAvailableEventArgs : EventArgs
    {
        public byte[] Data { get; }
        public int Offset { get; }
        public int ByteCount { get; }

        internal DataAvailableEventArgs(byte[] data, int offset, int byteCount)
        {
            Data = data;
            Offset = offset;
            ByteCount = byteCount;
        }
    }

    public class RecordingStoppedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Shared-mode WASAPI capture from Device; DataAvailable comes only with data, and Stop returns
    /// once the capture thread has ended, so Start may follow at once.
    /// </summary>
    public class WasapiCapture : ISoundIn
    {
        private readonly bool eventSync;
        private readonly int latency;
        private NAudio.CoreAudioApi.WasapiCapture capture;

        public event EventHandler<DataAvailableEventArgs> DataAvailable;
        public event EventHandler<RecordingStoppedEventArgs> Stopped;

        public WasapiCapture(bool eventSync, AudioClientShareMode shareMode, int latency)
        {
            this.eventSync = eventSync;
            this.latency = latency;
        }

        public MMDevice Device { get; set; }

        public WaveFormat WaveFormat { get; private set; }

        public void Initialize()
        {
            capture = new NAudio.CoreAudioApi.WasapiCapture(Device.Device, eventSync, latency);
            // NAudio also raises DataAvailable when a poll finds no packet; CSCore never does.
            capture.DataAvailable += (s, e) =>
            {
                if (e.BytesRecorded > 0)
                    DataAvailable?.Invoke(this, new DataAvailableEventArgs(e.Buffer, 0, e.BytesRecorded));
            };
            capture.RecordingStopped += (s, e) => Stopped?.Invoke(this, new RecordingStoppedEventArgs());
            WaveFormat = new WaveFormat(capture.WaveFormat);
        }

        public void Start()
        {
            capture.StartRecording();
        }

        /// <summary>
        /// Waits for the capture thread's own state rather than for RecordingStopped, which NAudio
        /// posts to the very thread that is waiting here.
        /// </summary>
        public void Stop()
        {
            if (capture.CaptureState == NAudio.CoreAudioApi.CaptureState.Stopped)
                return;
            capture.StopRecording();
            SpinWait.SpinUntil(() => capture.CaptureState == NAudio.CoreAudioApi.CaptureState.Stopped, 1000);
        }

        public void Dispose()
        {
            capture?.Dispose();
            capture = null;
        }
    }
}

namespace CSCore.Streams
{
    using CSCore.SoundIn;

    /// <summary>
    /// Buffers what a capture delivers, for playing it back; with FillWithZeros a read that finds
    /// too little data is padded with silence rather than ending the stream.
    /// </summary>
    public class SoundInSource : IWaveSource
    {
        private readonly NAudio.Wave.BufferedWaveProvider buffer;

        public SoundInSource(ISoundIn soundIn)
        {
            WaveFormat = soundIn.WaveFormat;
            buffer = new NAudio.Wave.BufferedWaveProvider(WaveFormat.Format) { DiscardOnBufferOverflow = true, ReadFully = false };
            soundIn.DataAvailable += (s, e) => buffer.AddSamples(e.Data, e.Offset, e.ByteCount);
        }

        public bool FillWithZeros
        {
            set => buffer.ReadFully = value;
        }

        public WaveFormat WaveFormat { get; }

        public long Position { get => 0; set { } }

        public long Length => 0;

        public int Read(byte[] data, int offset, int count) => buffer.Read(data, offset, count);

        public void Dispose()
        {
            buffer.ClearBuffer();
        }
    }
}

namespace CSCore.SoundOut
{
    using CSCore.CoreAudioAPI;

    public enum PlaybackState
    {
        Stopped,
        Playing,
        Paused,
    }

    public class PlaybackStoppedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Shared-mode WASAPI output to Device. Stopped is raised when playback ends, on the thread
    /// that called Initialize where that thread has a synchronization context.
    /// </summary>
    public class WasapiOut : IDisposable
    {
        private readonly bool eventSync;
        private readonly int latency;
        private NAudio.Wave.WasapiOut output;

        public event EventHandler<PlaybackStoppedEventArgs> Stopped;

        public WasapiOut(bool eventSync, AudioClientShareMode shareMode, int latency)
        {
            this.eventSync = eventSync;
            this.latency = latency;
        }

        public MMDevice Device { get; set; }

        public PlaybackState PlaybackState => output == null ? PlaybackState.Stopped : (PlaybackState)output.PlaybackState;

        public void Initialize(IWaveSource source)
        {
            output = new NAudio.Wave.WasapiOut(Device.Device, NAudio.CoreAudioApi.AudioClientShareMode.Shared, eventSync, latency);
            output.PlaybackStopped += (s, e) => Stopped?.Invoke(this, new PlaybackStoppedEventArgs());
            output.Init(source.ToProvider());
        }

        public void Play() => output.Play();

        public void Pause() => output.Pause();

        public void Stop() => output.Stop();

        public void Dispose()
        {
            output?.Dispose();
            output = null;
        }
    }
}

namespace CSCore.MediaFoundation
{
    /// <summary>
    /// Encodes the data written to it into a file as it arrives: a Media Foundation encoder reads
    /// the written data on its own thread until Dispose ends the stream. An encoder error ends
    /// only the recording and is logged, as the program logs what CSCore raised on its thread;
    /// data written after that is dropped.
    /// </summary>
    public class MediaFoundationEncoder : IDisposable
    {
        private readonly NAudio.Wave.BufferedWaveProvider pending;
        private readonly Thread worker;
        private readonly object gate = new object();
        private bool closed;
        private long written;

        private MediaFoundationEncoder(WaveFormat format, Action<NAudio.Wave.IWaveProvider> encode)
        {
            pending = new NAudio.Wave.BufferedWaveProvider(format.Format) { BufferDuration = TimeSpan.FromSeconds(30), ReadFully = false };
            NAudio.Wave.IWaveProvider input = new BlockingProvider(this);
            // The encoders take 16-bit PCM; a float capture is converted on the way.
            if (format.Format.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat)
                input = new NAudio.Wave.WaveFloatTo16Provider(input);
            worker = new Thread(() =>
            {
                try
                {
                    encode(input);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Encoder error: " + e.Message);
                }
                lock (gate)
                    closed = true;
            }) { IsBackground = true };
            worker.Start();
        }

        public static MediaFoundationEncoder CreateMP3Encoder(WaveFormat sourceFormat, string targetFilename, int bitRate)
        {
            return new MediaFoundationEncoder(sourceFormat, input => NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(input, targetFilename, bitRate));
        }

        public static MediaFoundationEncoder CreateAACEncoder(WaveFormat sourceFormat, string targetFilename, int bitRate)
        {
            return new MediaFoundationEncoder(sourceFormat, input => NAudio.Wave.MediaFoundationEncoder.EncodeToAac(input, targetFilename, bitRate));
        }

        public TimeSpan EncodedDuration => TimeSpan.FromSeconds((double)Interlocked.Read(ref written) / pending.WaveFormat.AverageBytesPerSecond);

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (gate)
            {
                if (closed)
                    return;
                pending.AddSamples(buffer, offset, count);
                written += count;
                Monitor.PulseAll(gate);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                closed = true;
                Monitor.PulseAll(gate);
            }
            worker.Join();
        }

        /// <summary>
        /// Hands the written data to the encoder, waiting for more until the encoder is closed.
        /// </summary>
        private class BlockingProvider : NAudio.Wave.IWaveProvider
        {
            private readonly MediaFoundationEncoder owner;

            internal BlockingProvider(MediaFoundationEncoder owner)
            {
                this.owner = owner;
            }

            public NAudio.Wave.WaveFormat WaveFormat => owner.pending.WaveFormat;

            public int Read(byte[] buffer, int offset, int count)
            {
                lock (owner.gate)
                {
                    while (owner.pending.BufferedBytes == 0 && !owner.closed)
                        Monitor.Wait(owner.gate);
                    return owner.pending.Read(buffer, offset, count);
                }
            }
        }
    }
}
