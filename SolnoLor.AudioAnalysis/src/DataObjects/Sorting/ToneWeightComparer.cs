/*
 * Sorts tones by Quality from highest to lowest: a higher Quality compares as smaller, so it comes
 * first.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class ToneWeightComparer : IComparer<Tone>
    {
        public int Compare(Tone x, Tone y)
        {
            if (x.Quality < y.Quality)
            {
                return 1;
            }
            if (x.Quality > y.Quality)
            {
                return -1;
            }

            return 0;
        }

    }
}
