/*
 * Timing source whose clock is computed from the read position in an audio input's byte buffer
 * plus an offset added through incrementTimeByMs. Timestamps are that time converted to a note
 * duration at the current tempo from zero, with no anchor, so setBpm rescales the whole position.
 * It keeps no listeners and has no play state of its own: start, pause and reset leave the clock
 * alone.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using GalmeTix.Interfaces;
using System;
using MainCore.TimingSources.Interfaces;

namespace SolnoLor.MainCore.TimingSources
{
    public class AudioTimingSource : ITimingSource, ITimingSourceEventManager
    {
        public PlaybackSettings Settings { get; set; }

        private IAudioInput audioInput;
        /// <summary>
        /// Milliseconds added on top of the buffer-derived time. It grows with every
        /// incrementTimeByMs call and nothing here lowers it.
        /// </summary>
        private double artificialTimeIncrement = 0;

        public AudioTimingSource(IAudioInput audioInput, PlaybackSettings playbackSettings)
        {
            this.audioInput = audioInput;
            this.Settings = playbackSettings;
        }

        public void setBpm(float bpm)
        {
            Settings.BeatsPerMinute = bpm;
        }

        public void setTimeAndBpm(Fraction timestamp, float bpm)
        {
        }

        public int getWaitingTimeForTimestampInMs(Fraction timestamp)
        {
            // The timestamp is taken as an absolute position from zero, converted to milliseconds
            // and compared with the current time.
            int timestampMs = (int) Math.Round(Settings.getDurationInMilliseconds(timestamp));
            int waitingTime = timestampMs - (int) getCurrentTimeInMs();
            return waitingTime;
        }

        public int getDurationInMs(Fraction duration)
        {
            return (int) Math.Round(Settings.getDurationInMilliseconds(duration));
        }

        public Fraction getDuration(double milliseconds)
        {
            // Treats the argument as a point on this source's clock and returns its timestamp.
            return getTimestampForTimeInMs(milliseconds);
        }

        public Fraction getCurrentTimestamp()
        {
            double timeAsMs = getCurrrentTimeInMsAsDouble();
            Fraction duration = Settings.getDurationAsNoteDuration(timeAsMs);
            return duration;
        }

        public void start()
        {
        }

        public void pause()
        {
        }

        public void reset()
        {
        }

        public long getCurrentTimeInMs()
        {
            return (long) Math.Round(getCurrrentTimeInMsAsDouble());
        }

        public Fraction getTimestampForTimeInMs(double timesInMs)
        {
            var diffTimeInMs = getCurrrentTimeInMsAsDouble() - timesInMs;
            Fraction currentTimestamp = getCurrentTimestamp();
            var diffTimestamp = Settings.getDurationAsNoteDuration(diffTimeInMs);
            var result = Fraction.minus(currentTimestamp, diffTimestamp);

            return result;
        }

        public void incrementTimeByMs(double timeIncrementMs)
        {
            artificialTimeIncrement += timeIncrementMs;
        }

        public Fraction getCurrentAudioDelayRevisedTimestamp()
        {
            return getCurrentTimestamp();
        }

        private double getCurrrentTimeInMsAsDouble()
        {
            // Fraction of the buffer already read.
            double percentage = (double) audioInput.getByteBufferPosition() / audioInput.getAudioTotalLength();
            // Bytes divided by sample rate, bytes per sample and channels give seconds. Example:
            // 441000 bytes at 44100 Hz, 16 bits, 1 channel gives 5 s, so a read position halfway
            // through gives 2500 ms. A total length of zero makes the result NaN.
            double totalLengthInSec = audioInput.getAudioTotalLength() / (double) ((IAudioSource) audioInput).SampleRateInHz /
                                      audioInput.BitsPerSample * 8 / audioInput.Channels;
            double timeInSec = percentage * totalLengthInSec;
            return (timeInSec * 1000) + artificialTimeIncrement;
        }

        public void registerListener(ITimingSourceListener listener)
        {
        }

        public void deregisterListener(ITimingSourceListener listener)
        {
        }
    }
}
