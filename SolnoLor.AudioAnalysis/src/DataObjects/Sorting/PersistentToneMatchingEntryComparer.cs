/*
 * Sorts matching entries by their virtualTone's Quality in descending order by delegating to
 * ToneQualityComparer, which is created anew on each comparison.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    class PersistentToneMatchingEntryComparer : IComparer<PersistentToneMatchingEntry>
    {
        public int Compare(PersistentToneMatchingEntry x, PersistentToneMatchingEntry y)
        {
            ToneQualityComparer qualityComparer = new ToneQualityComparer();
            return qualityComparer.Compare(x.virtualTone, y.virtualTone);
        }
    }
}
