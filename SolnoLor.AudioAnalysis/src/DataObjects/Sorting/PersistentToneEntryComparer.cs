/*
 * Sorts persistent tone entries by the ascending Frequency of their Tone; equal frequencies return
 * 0, so List.Sort may leave those entries in any order.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    class PersistentToneEntryComparer : IComparer<PersistentToneEntry>
    {
        public int Compare(PersistentToneEntry x, PersistentToneEntry y)
        {
            if (x.Tone.Frequency < y.Tone.Frequency)
                return -1;
            else if (x.Tone.Frequency > y.Tone.Frequency)
                return 1;
            else return 0;
        }
    }
}
