/*
 * Sorts tones by ascending Frequency, so a 220 tone comes before a 440 tone; equal frequencies
 * return 0.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class ToneFrequencyComparer : IComparer<Tone>
    {
        public int Compare(Tone x, Tone y)
        {
            if (x.Frequency > y.Frequency)
                return 1;
            else if (x.Frequency < y.Frequency)
                return -1;
            else return 0;
        }
    }
}
