/*
 * Sorts reduced entries by their parent's history.Count, largest first. Parent must be set, and
 * entries that share one parent always compare equal.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class ReducedPersistentToneLifetimeComparer : IComparer<ReducedPersistentToneEntry>
    {
        public int Compare(ReducedPersistentToneEntry x, ReducedPersistentToneEntry y)
        {
            if (x.Parent.history.Count < y.Parent.history.Count)
                return 1;
            else if (x.Parent.history.Count > y.Parent.history.Count)
                return -1;
            else return 0;
        }
    }
}
