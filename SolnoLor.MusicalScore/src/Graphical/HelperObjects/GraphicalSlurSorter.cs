/*
 * Orders Fraction-keyed slur pairs by ascending key, using only the two greater-than comparisons;
 * equal keys return 0 and the slurs themselves are never compared.
 */
using System.Collections.Generic;

using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.Graphical.HelperObjects
{
    public class GraphicalSlurSorter : IComparer<KeyValuePair<Fraction, GraphicalSlur>>
    {
        public int Compare(KeyValuePair<Fraction, GraphicalSlur> x, KeyValuePair<Fraction, GraphicalSlur> y)
        {
            if (x.Key > y.Key)
                return 1;

            if (y.Key > x.Key)
                return -1;

            return 0;
        }
    }
}
