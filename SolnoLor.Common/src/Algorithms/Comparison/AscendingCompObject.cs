/*
 * Pairs a value of type T with a float score and orders such pairs by ascending score, so a
 * List.Sort that uses any instance as its comparer puts the lowest score first. Compare and
 * CompareTo both look only at the scores.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Algorithms.Comparison
{
    public class AscendingCompObject<T> : IComparer<AscendingCompObject<T>>, IComparable
    {
        public readonly T obj;
        public float value;

        public AscendingCompObject(float value, T obj)
        {
            this.value = value;
            this.obj = obj;
        }

        /// <summary>
        /// The instance it is called on plays no part. For scores 0.9 and 0.2, Compare returns 1,
        /// so 0.2 sorts first; a NaN score is neither greater nor less, so it compares equal to
        /// everything.
        /// </summary>
        public int Compare(AscendingCompObject<T> x, AscendingCompObject<T> y)
        {
            if (x.value > y.value)
            {
                return 1;
            }
            else if (x.value < y.value)
            {
                return -1;
            }
            else
                return 0;
        }

        public int CompareTo(object obj)
        {
            AscendingCompObject<T> comp = obj as AscendingCompObject<T>;
            // A null or differently typed argument compares as equal rather than throwing.
            if (comp == null)
            {
                return 0;
            }
            else if (this.value > comp.value)
            {
                return 1;
            }
            else if (this.value < comp.value)
            {
                return -1;
            }
            else
                return 0;
        }
    }
}
