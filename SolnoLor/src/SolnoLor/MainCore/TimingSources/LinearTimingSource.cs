/*
 * Timing source that measures elapsed wall-clock time with a Stopwatch. start and pause run or
 * stop it together with the shared poll flag, and it also offers a timestamp delayed by a fixed
 * input delay.
 */
using SolnoLor.Common.DataObjects;
using System.Diagnostics;

namespace SolnoLor.MainCore.TimingSources
{
    public class LinearTimingSource : AbstractTimingSource
    {
        private Stopwatch watch = new Stopwatch();

        /// <summary>
        /// Milliseconds taken off the clock by getCurrentAudioDelayRevisedTimestamp.
        /// </summary>
        private long audioInputDelay = 320;

        public LinearTimingSource()
        {
        }

        public override long getCurrentTimeInMs()
        {
            return watch.ElapsedMilliseconds;
        }

        public override Fraction getCurrentAudioDelayRevisedTimestamp()
        {
            // For the first 320 ms after a reset the argument passed to getDuration is negative.
            return Fraction.plus(
                getDuration((int) (getCurrentTimeInMs() - audioInputDelay)),
                anchorTimestamp
            );
        }

        public override Fraction getTimestampForTimeInMs(double timesInMs)
        {
            var diffTimeInMs = getCurrentTimeInMs() - timesInMs;
            Fraction currentTimestamp = getCurrentTimestamp();

            var diffTimestamp = Settings.getDurationAsNoteDuration(diffTimeInMs);
            var result = Fraction.minus(currentTimestamp, diffTimestamp);

            return result;
        }

        public override void start()
        {
            base.start();
            watch.Start();
        }

        public override void pause()
        {
            base.pause();
            watch.Stop();
        }

        public override void reset()
        {
            // Restart zeroes the watch and keeps it running, while Reset zeroes it and leaves it
            // stopped, so a tempo change keeps the current run state.
            if (watch.IsRunning)
            {
                watch.Restart();
            }
            else
            {
                watch.Reset();
            }
        }
    }
}
