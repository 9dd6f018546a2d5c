/*
 * Clock that maps Fraction timestamps to milliseconds at a settable BPM, and is also a listener
 * manager. It converts durations and timestamps in both directions, reports the current time and
 * timestamp, and can start, pause and reset.
 */
using GalmeTix.Interfaces;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    public interface ITimingSource : ITimingSourceEventManager
    {
        PlaybackSettings Settings { get; set; }


        void setBpm(float bpm);

        void setTimeAndBpm(Fraction timestamp, float bpm);

        /// <summary>
        /// Millisecond results here are int, while getCurrentTimeInMs returns a long.
        /// </summary>
        int getWaitingTimeForTimestampInMs(Fraction timestamp);

        int getDurationInMs(Fraction duration);

        long getCurrentTimeInMs();

        Fraction getCurrentTimestamp();

        Fraction getCurrentAudioDelayRevisedTimestamp();

        Fraction getTimestampForTimeInMs(double timesInMs);

        Fraction getDuration(double milliseconds);

        void start();

        void pause();

        void reset();
    }
}
