/*
 * Pairs an object with a float score and orders such pairs by descending score, the reverse of the
 * ascending wrapper. CompareTo follows the same order and treats a null or differently typed
 * argument as equal.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Algorithms.Comparison
{
    public class CompObject<T> : IComparer<CompObject<T>>, IComparable
    {
        public readonly T obj;
        public float value;

        public CompObject(float value, T obj)
        {
            this.value = value;
            this.obj = obj;
        }

        /// <summary>
        /// Any instance can serve as the comparer because only x and y are read. For scores 0.2 and
        /// 0.9, Compare returns 1, so 0.9 sorts ahead.
        /// </summary>
        public int Compare(CompObject<T> x, CompObject<T> y)
        {
            if (x.value < y.value)
            {
                return 1;
            }
            else if (x.value > y.value)
            {
                return -1;
            }
            else
                return 0;
        }

        public int CompareTo(object obj)
        {
            CompObject<T> comp = obj as CompObject<T>;
            if (comp == null)
            {
                return 0;
            }
            else if (this.value < comp.value)
            {
                return 1;
            }
            else if (this.value > comp.value)
            {
                return -1;
            }
            else
                return 0;
        }
    }
}
