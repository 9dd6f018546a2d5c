/*
 * Turns a chunk of samples into a level from its peak absolute sample, stores it and reports it
 * through AudioSourceLevelChanged when a handler is set.
 */
namespace SolnoLor.Common.Audio
{
    using System;

    using SolnoLor.Common.Delegates;

    public class AudioLevelMeasurer
    {
        /// <summary>
        /// Full scale of a signed 16-bit sample; peaks are divided by this value.
        /// </summary>
        private readonly float maxLevel = 32767f;

        public AudioLevelMeasurer()
        {
        }

        public float CurrentAudioLevel { get; private set; }

        public AudioSourceLevelChangedDelegate AudioSourceLevelChanged { get; set; }

        /// <summary>
        /// Linear scale: a peak of 16383.5 gives 0.5. Nothing clamps this result, so float samples
        /// above full scale give levels over 1.
        /// </summary>
        public void calculateLevel(float[] audioData)
        {
            var max = 0f;
            foreach (var sample in audioData)
            {
                max = Math.Max(max, Math.Abs(sample));
            }

            this.CurrentAudioLevel = max / this.maxLevel;

            if (this.AudioSourceLevelChanged != null)
            {
                this.AudioSourceLevelChanged(this.CurrentAudioLevel);
            }
        }

        /// <summary>
        /// Logarithmic scale, 1 + ln(peak/32767)/6, clamped to 0..1: a full-scale peak gives 1, a
        /// peak of about 1631 gives 0.5, and about 81 or lower gives 0. An all-zero chunk leaves
        /// the previous level in place and still reports it.
        /// </summary>
        public void calculateLevel(short[] audioData)
        {
            int max = 0;
            foreach (var sample in audioData)
            {
                max = (int)Math.Max((double)max, Math.Abs((double)sample));
            }

            if (max > 0)
            {
                this.CurrentAudioLevel = (float)Math.Min(1, Math.Max(0, 1 + Math.Log(max / this.maxLevel) / 6));
            }

            if (this.AudioSourceLevelChanged != null)
            {
                this.AudioSourceLevelChanged(this.CurrentAudioLevel);
            }
        }
    }
}
