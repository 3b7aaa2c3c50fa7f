// Stand-in for Xam.Plugin.SimpleAudioPlayer (Plugin.SimpleAudioPlayer): plays nothing audible, only keeps the
// player state. Duration is derived from the loaded stream's length as if it were 128 kbit/s audio; while
// playing, the position advances with the clock and playback stops at the end.
using System;
using System.Diagnostics;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer : IDisposable
    {
        double Duration { get; }
        double CurrentPosition { get; }
        bool IsPlaying { get; }
        bool CanSeek { get; }
        bool Load(Stream audioStream);
        void Play();
        void Pause();
        void Stop();
        void Seek(double position);
    }

    public static class CrossSimpleAudioPlayer
    {
        /// <summary>A new independent player.</summary>
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SilentAudioPlayer();
    }

    internal sealed class SilentAudioPlayer : ISimpleAudioPlayer
    {
        private const double BytesPerSecond = 128000 / 8.0;
        private readonly Stopwatch clock = new Stopwatch();
        private double startPosition;
        private bool loaded;

        public double Duration { get; private set; }

        public double CurrentPosition
        {
            get
            {
                var position = Math.Min(startPosition + clock.Elapsed.TotalSeconds, Duration);
                if (clock.IsRunning && position >= Duration) { clock.Reset(); startPosition = Duration; }
                return position;
            }
        }

        public bool IsPlaying => clock.IsRunning && CurrentPosition < Duration;

        public bool CanSeek => loaded;

        public bool Load(Stream audioStream)
        {
            Stop();
            loaded = audioStream != null;
            long length = 0;
            try { if (loaded && audioStream.CanSeek) length = audioStream.Length; } catch (Exception) { }
            // A stream that cannot seek, or whose Length throws, gives Duration 0 here, whereas
            // the real player takes the duration from the decoded audio; for example 160000 bytes
            // give 160000 / 16000 = 10 seconds.
            Duration = length / BytesPerSecond;
            return loaded;
        }

        public void Play()
        {
            if (!loaded) return;
            if (CurrentPosition >= Duration) startPosition = 0;
            clock.Start();
        }

        public void Pause()
        {
            startPosition = CurrentPosition;
            clock.Reset();
        }

        public void Stop()
        {
            clock.Reset();
            startPosition = 0;
        }

        public void Seek(double position)
        {
            var playing = IsPlaying;
            startPosition = Math.Max(0, Math.Min(position, Duration));
            clock.Reset();
            if (playing) clock.Start();
        }

        public void Dispose()
        {
            Stop();
            loaded = false;
            Duration = 0;
        }
    }
}
