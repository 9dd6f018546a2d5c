/*
 * Sorts tone/value pairs by the ascending Frequency of the Tone key, using one shared
 * ToneFrequencyComparer; the float value plays no part.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class SpectralPeakToneListComparer : IComparer<KeyValuePair<Tone, float>>
    {
        private ToneFrequencyComparer comparer = new ToneFrequencyComparer();

        public int Compare(KeyValuePair<Tone, float> x, KeyValuePair<Tone, float> y)
        {
            return comparer.Compare(x.Key, y.Key);
        }
    }
}
