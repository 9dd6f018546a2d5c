/*
 * Orders int arrays lexicographically: the first differing element decides, and when one array is
 * a prefix of the other, the shorter one sorts first.
 */
namespace SolnoLor.Common.Collections.Sorting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class IntArrayComparer : IComparer<int[]>
    {
        public int Compare(int[] x, int[] y)
        {
            int MinLength = Math.Min(x.Length, y.Length);

            for (int i = 0; i < MinLength; i++)
            {
                if (x[i] > y[i])
                {
                    return 1;
                }

                if (x[i] < y[i])
                {
                    return -1;
                }
            }

            // Reached only when the shared prefix is equal, so {1,2} sorts before {1,2,0}, while
            // the element loop has already placed {1,3} after {1,2,9}.
            if (x.Length > y.Length)
            {
                return 1;
            }
            else if (x.Length < y.Length)
            {
                return -1;
            }

            return 0;
        }
    }
}
