/*
 * Sorts reduced entries by their parent PersistentTone's TotalQualitySum in descending order.
 * Entries from the highest-summed parent come first, and entries of one parent tie at 0.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    public class ReducedPersistentToneQualityComparer : IComparer<ReducedPersistentToneEntry>
    {
        public int Compare(ReducedPersistentToneEntry x, ReducedPersistentToneEntry y)
        {
            if (x.Parent.TotalQualitySum < y.Parent.TotalQualitySum)
                return 1;
            else if (x.Parent.TotalQualitySum > y.Parent.TotalQualitySum)
                return -1;
            else return 0;
        }
    }
}
