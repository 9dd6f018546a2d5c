/*
 * Orders key/value pairs by their int key alone, using the default int comparer; the list values
 * are never compared, so pairs with equal keys compare as equal.
 */
namespace SolnoLor.Common.Collections.Sorting
{
    using System.Collections.Generic;
    using DataObjects;

    public class KeyValuePairComparer_intListIntArr : IComparer<KeyValuePair<int, List<int[]>>>
    {
        public KeyValuePairComparer_intListIntArr()
        {
        }

        public int Compare(KeyValuePair<int, List<int[]>> x, KeyValuePair<int, List<int[]>> y)
        {
            return Comparer<int>.Default.Compare(x.Key, y.Key);
        }
    }
}
