/*
 * Sorts tones by descending Quality, with the highest-quality tone first; equal qualities return
 * 0.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class ToneQualityComparer : IComparer<Tone>
    {
        public int Compare(Tone x, Tone y)
        {
            if (x.Quality < y.Quality)
                return 1;
            else if (x.Quality > y.Quality)
                return -1;
            else return 0;
        }
    }
}
