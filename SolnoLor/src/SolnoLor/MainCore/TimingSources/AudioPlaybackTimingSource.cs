/*
 * Timing source driven by an audio file player: the clock is the player's position, and start,
 * pause and reset control the player as well as the shared poll flag.
 */
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MainCore.TimingSources
{
    public class AudioPlaybackTimingSource : AbstractTimingSource
    {
        private IAudioFilePlayer audioFilePlayer;

        public AudioPlaybackTimingSource(IAudioFilePlayer audioFilePlayer)
        {
            this.audioFilePlayer = audioFilePlayer;
        }

        public override long getCurrentTimeInMs()
        {
            return (long) audioFilePlayer.PositionInMs;
        }

        public override Fraction getCurrentAudioDelayRevisedTimestamp()
        {
            // The player's position is used as is, with no delay correction.
            return getCurrentTimestamp();
        }

        public override Fraction getTimestampForTimeInMs(double timesInMs)
        {
            // Example: with the player at 5000 ms and a request for 4800 ms, the duration of 200
            // ms is taken off the current timestamp, anchor included.
            var diffTimeInMs = getCurrentTimeInMs() - timesInMs;
            Fraction currentTimestamp = getCurrentTimestamp();

            var diffTimestamp = Settings.getDurationAsNoteDuration(diffTimeInMs);
            var result = Fraction.minus(currentTimestamp, diffTimestamp);

            return result;
        }

        public override void start()
        {
            base.start();
            audioFilePlayer.start();
        }

        public override void pause()
        {
            base.pause();
            audioFilePlayer.pause();
        }

        public override void reset()
        {
            // Only the player is reset. The anchor set by setBpm or setTimeAndBpm keeps the score
            // position.
            audioFilePlayer.reset();
        }
    }
}
