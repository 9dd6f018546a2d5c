/*
 * Sorts persistent tones by ascending Frequency: a higher frequency returns 1 and a lower one -1.
 * For example, comparing 440 with 220 returns 1, so 220 comes first.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class PersistentToneFrequencyComparer : IComparer<PersistentTone>
    {
        #region IComparer<PersistentTone> Members

        public int Compare(PersistentTone x, PersistentTone y)
        {
            if (x.Frequency > y.Frequency)
                return 1;
            else if (x.Frequency < y.Frequency)
                return -1;
            else return 0;
        }

        #endregion
    }
}
