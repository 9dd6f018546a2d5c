/*
 * Wraps another sound player and keeps its playback rate matched to an audio input by adjusting
 * its Frequency. As an input listener, each newSampleAvailable call stores a stopwatch timestamp
 * and the input manager's buffer position in 100-entry ring buffers, and records the wrapped
 * player's position. A timer started by play runs updateTick every 30 ms. Each tick estimates the
 * input's sample rate from the oldest and newest history entries and scales it by a smoothed gap
 * between playback and input positions. Position, volume and format properties pass straight
 * through, and stop disposes the timer and clears the smoothing state.
 */
using System;
using System.Threading;
using System.Diagnostics;
using SolnoLor.Common.Collections;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Interfaces;
using SolnoLor.AudioIO.Interfaces;

namespace SolnoLor.AudioIO.Playback
{
    /// <summary>
    /// Synchronized sound player. Synchronized is based on the sample ticks that are used.
    /// And a histoy of times and sample information.
    /// Synchronization based on sheetmusic durations.
    /// </summary>
    public class SynchronizedSoundPlayer : ISoundPlayer, IAudioInputListener
    {
        private ISoundPlayer soundPlayer;
        private IAudioInputManager inputManager;
        /// <summary>
        /// Stopwatch milliseconds paired by index with bufferPositions; newSampleAvailable fills
        /// both together, and each keeps the last historyLength entries.
        /// </summary>
        private RingBuffer<long> timestamps;
        private RingBuffer<long> bufferPositions;
        private Timer doNextFrequencyUpdateThread;

        /// <summary>
        /// Divisor in updateTick that turns buffer position deltas into a per-sample rate.
        /// </summary>
        private int sampleSize = 2;
        private bool paused = false;
        int chunkCount = 0;
        int updateRate = 10;

        private Stopwatch stopWatch = new Stopwatch();
        private long lastBufferPos = 0;
        private long currentBufferPos = 0;
        private int currentPlaybackBufferPos = 0;

        private double diffHist = 0;
        /// <summary>
        /// Weight of the moving average kept in diffHist; at 0.01 each new diff moves it by one
        /// percent of the gap.
        /// </summary>
        private double alpha = 0.01;
        /// <summary>
        /// Mix between the smoothed and the current difference in the frequency correction; 0.5
        /// weights them equally.
        /// </summary>
        private double alphaProp = 0.5;

        private uint historyLength = 100;

        private bool playing = false;

        public SynchronizedSoundPlayer(ISoundPlayer soundPlayer, IAudioInputManager inputManager)
        {
            this.soundPlayer = soundPlayer;
            this.inputManager = inputManager;

            timestamps = new RingBuffer<long>(historyLength);
            bufferPositions = new RingBuffer<long>(historyLength);
        }

        #region Sound Player Interface

        public int Frequency
        {
            get
            {
                return soundPlayer.Frequency;
            }

            set
            {
                soundPlayer.Frequency = value;
            }
        }

        public int Volume
        {
            get
            {
                return soundPlayer.Volume;
            }

            set
            {
                soundPlayer.Volume = value;
            }
        }

        public int CurrentPosition
        {
            get
            {
                return soundPlayer.CurrentPosition;
            }
            set
            {
                soundPlayer.CurrentPosition = value;
            }
        }

        public int BitsPerSample
        {
            get
            {
                return soundPlayer.BitsPerSample;
            }
        }

        public int BufferLengthInBytes
        {
            get
            {
                return soundPlayer.BufferLengthInBytes;
            }
        }

        public float CurrentPositionInSeconds
        {
            get
            {
                return soundPlayer.CurrentPositionInSeconds;
            }
            set
            {
                soundPlayer.CurrentPositionInSeconds = value;
            }
        }

        /// <summary>
        /// Ignored while playing. The stopwatch is started but never reset, so timestamps keep
        /// counting across pause and resume. After pause, this call clears paused but leaves
        /// playing false, so the next call passes the guard again and restarts the wrapped player.
        /// </summary>
        public void play(bool loop)
        {
            if (playing)
            {
                return;
            }

            soundPlayer.play(loop);
            stopWatch.Start();
            soundPlayer.CurrentPosition = 0;
            if (!paused)
            {
                playing = true;
            }

            if (doNextFrequencyUpdateThread == null)
            {
                // Created only once; it fires immediately and then every 30 ms. Pause leaves it
                // running and only stop disposes it.
                doNextFrequencyUpdateThread = new Timer(updateTick, null, 0, 30);
            }

            paused = false;
        }

        public void pause()
        {
            // Uses the wrapped player's stop, not its pause; the timer keeps ticking.
            soundPlayer.stop();
            paused = true;
            playing = false;
        }

        public void stop()
        {
            soundPlayer.stop();
            doNextFrequencyUpdateThread?.Dispose();
            doNextFrequencyUpdateThread = null;
            // Clears the smoothed difference so a later play starts its correction from zero.
            diffHist = 0;
            if (playing)
            {
                playing = false;
            }
        }

        public void Dispose()
        {
            // Only stops; the wrapped soundPlayer is not disposed here.
            stop();
        }

        #endregion

        private void startSynchThread()
        {
        }

        /// <summary>
        /// Example: if bufferPositions rise from 0 to 88200 while timestamps go from 0 to 1000 ms,
        /// sampleRate is 88200 / 1.0 / 2 = 44100. With diff 1000 and diffHist 0, diffHist becomes
        /// 10 and the factor is 1 - 1e-7 * (0.5*10 + 0.5*1000) = 0.9999495, giving Frequency 44097.
        /// A negative diff raises the frequency instead, and the result is clamped to 1000..150000.
        /// </summary>
        private void updateTick(object sender)
        {
            try
            {
                // Counts every tick, including ticks that return early because there are fewer
                // than two history entries.
                this.chunkCount++;

                /* we need at least two samples */
                if (this.timestamps.Count < 2) { return; }

                /*
                  Determine differenz between the sample that is playing right now
                  and the last sample that was buffered.
                */
                long diff = (this.currentPlaybackBufferPos - this.currentBufferPos);

                /* Only update the frequency, if a sync is necessary */
                if (diff != 0)
                {
                    /* Check the sample speed (to detect sample changes) */
                    double sampleRate = (double)(this.bufferPositions.Newest - this.bufferPositions.Oldest)
                                                / ((double)(this.timestamps.Newest - this.timestamps.Oldest) / 1000.0)
                                                / this.sampleSize;

                    /* Calculate the smoothed difference */
                    this.diffHist = this.diffHist * (1.0 - this.alpha) + diff * this.alpha;

                    /* Determinate new frequency */
                    double newFreqScaleFactor = 1.0 - (0.0000001 * ((1 - this.alphaProp) * this.diffHist + this.alphaProp * diff));

                    /* Check boundaries */
                    soundPlayer.Frequency = Math.Min(Math.Max((int)(sampleRate * newFreqScaleFactor), 1000), 150000);

                    if (this.chunkCount % this.updateRate != 0) { return; }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at Trace level and swallowed, so the timer callback never
                // lets one escape.
                var exceptionMethodInfo = System.Reflection.MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Trace, exceptionMethodInfo.DeclaringType.Name + ": " + exceptionMethodInfo.Name, ex);
            }
        }

        public void initialize()
        {
        }

        /// <summary>
        /// Runs once per input chunk. The chunk object is not read; only the current positions are
        /// sampled.
        /// </summary>
        public void newSampleAvailable(object chunk)
        {
            long ts = stopWatch.ElapsedMilliseconds;

            // Playback position that updateTick compares against currentBufferPos.
            this.currentPlaybackBufferPos = soundPlayer.CurrentPosition;

            this.currentBufferPos = this.inputManager.getAudioBufferPosition();

            this.timestamps.Add(ts);
            this.bufferPositions.Add(this.currentBufferPos);

            this.lastBufferPos = this.currentBufferPos;
        }

        public void blockUntilAnalysed()
        {
        }

        /// <summary>
        /// Playing changes nothing here; playback starts only through play.
        /// </summary>
        public void stateChangedOccurred(AudioInputState state)
        {
            if (state == AudioInputState.Playing)
            {
            }
            else if (state == AudioInputState.Paused)
            {
                pause();
            }
            else if (state == AudioInputState.Stopped)
            {
                stop();
            }
        }

        public void OpenAudioFile(string filePath)
        {
        }
    }
}
