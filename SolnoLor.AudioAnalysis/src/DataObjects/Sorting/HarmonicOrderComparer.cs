/*
 * Sorts harmonics by ascending Order, so lower orders come first; harmonics of equal order return
 * 0.
 */
using System.Collections.Generic;

namespace SolnoLor.AudioAnalysis.DataObjects.Sorting
{
    class HarmonicOrderComparer : IComparer<Harmonic>
    {
        public int Compare(Harmonic x, Harmonic y)
        {
            if (x.Order < y.Order)
                return -1;
            else if (x.Order > y.Order)
                return 1;
            else
                return 0;
        }
    }
}
