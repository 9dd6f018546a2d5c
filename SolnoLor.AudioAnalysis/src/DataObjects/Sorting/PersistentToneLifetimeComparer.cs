/*
 * Sorts persistent tones by history.Count in descending order, so the tone with the most history
 * entries comes first. For example, counts 5 and 3 return -1.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class PersistentToneLifetimeComparer : IComparer<PersistentTone>
    {
        #region IComparer<PersistentTone> Members

        public int Compare(PersistentTone x, PersistentTone y)
        {
            if (x.history.Count < y.history.Count)
                return 1;
            else if (x.history.Count > y.history.Count)
                return -1;
            else return 0;
        }

        #endregion
    }
}
