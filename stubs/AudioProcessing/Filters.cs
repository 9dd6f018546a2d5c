// Stand-in for the outside AudioProcessing library's LowpassFilter and HighpassFilter (sample-by-sample
// filters), handing on to NAudio's biquad filters.
using NAudio.Dsp;

namespace AudioProcessing
{
    /// <summary>
    /// Second-order low-pass filter, one sample at a time.
    /// </summary>
    public class LowpassFilter
    {
        private readonly BiQuadFilter filter;

        public LowpassFilter(int sampleRate, float cutoffFrequency)
        {
            filter = BiQuadFilter.LowPassFilter(sampleRate, cutoffFrequency, 0.7071f);
        }

        public float Process(float sample)
        {
            return filter.Transform(sample);
        }
    }

    /// <summary>
    /// Second-order high-pass filter, one sample at a time.
    /// </summary>
    public class HighpassFilter
    {
        private readonly BiQuadFilter filter;

        public HighpassFilter(int sampleRate, float cutoffFrequency)
        {
            filter = BiQuadFilter.HighPassFilter(sampleRate, cutoffFrequency, 0.7071f);
        }

        public float Process(float sample)
        {
            return filter.Transform(sample);
        }
    }
}
