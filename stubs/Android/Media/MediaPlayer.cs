// Stand-in for Android.Media.MediaPlayer (Mono.Android), used for audio files: there is no sound card, so it
// plays silently: it checks the file, and its position runs with the clock at the set speed while it plays.
using System;
using System.Diagnostics;
using System.IO;

namespace Android.Media
{
    public class PlaybackParams : Java.Lang.Object
    {
        public float Speed { get; private set; } = 1;
        public PlaybackParams SetSpeed(float speed) { Speed = speed; return this; }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        private readonly Stopwatch _clock = new Stopwatch();
        private double _startPositionMs;
        private string _path;

        public PlaybackParams PlaybackParams { get; set; } = new PlaybackParams();

        public bool IsPlaying => _clock.IsRunning;

        /// <summary>
        /// Keeps growing past the end of the file; Android's player stops there and completes.
        /// </summary>
        public int CurrentPosition => (int)(_startPositionMs + _clock.Elapsed.TotalMilliseconds * PlaybackParams.Speed);

        public void SetDataSource(string path)
        {
            if (!File.Exists(path))
                throw new Java.IO.IOException("setDataSource failed: " + path);
            _path = path;
        }

        public void Prepare()
        {
            // Only checks that a source was set; Android's prepare also opens and parses the file.
            if (_path == null)
                throw new Java.Lang.Exception("IllegalStateException: no data source");
        }

        public void Start() => _clock.Start();

        public void Pause()
        {
            _startPositionMs = CurrentPosition;
            _clock.Reset();
        }

        public void Stop() => Pause();

        public void SeekTo(int msec)
        {
            _startPositionMs = msec;
            if (_clock.IsRunning) _clock.Restart();
        }

        public void SetVolume(float leftVolume, float rightVolume) { }

        public void Reset()
        {
            _clock.Reset();
            _startPositionMs = 0;
            _path = null;
        }

        public void Release() => Reset();
    }
}
