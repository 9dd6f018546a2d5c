/*
 * Sorts tones by descending fundamentalMatchScore and breaks ties by descending
 * harmonicMatchScore. For example, (0.8, 0.2) and (0.8, 0.5) tie on the first score, so the second
 * tone comes first.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class ToneMatchScoreComparer : IComparer<Tone>
    {
        public int Compare(Tone x, Tone y)
        {
            if (x.fundamentalMatchScore < y.fundamentalMatchScore)
                return 1;
            else if (x.fundamentalMatchScore > y.fundamentalMatchScore)
                return -1;
            else if (x.harmonicMatchScore < y.harmonicMatchScore)
                return 1;
            else if (x.harmonicMatchScore > y.harmonicMatchScore)
                return -1;
            else return 0;
        }
    }
}
