/*
 * Sorts persistent tones by MaxShortTimeAverageQuality in descending order, so the best-scoring
 * tone comes first. For example, qualities 0.9 and 0.4 return -1, and equal qualities return 0.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class PersistentToneQualityComparer : IComparer<PersistentTone>
    {
        #region IComparer<PersistentTone> Members

        public int Compare(PersistentTone x, PersistentTone y)
        {
            if (x.MaxShortTimeAverageQuality < y.MaxShortTimeAverageQuality)
                return 1;
            else if (x.MaxShortTimeAverageQuality > y.MaxShortTimeAverageQuality)
                return -1;
            else return 0;
        }

        #endregion
    }
}
