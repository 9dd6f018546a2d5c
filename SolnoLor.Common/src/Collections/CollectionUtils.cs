/*
 * Static helpers for lists kept in sorted order and for dictionaries: a merge-style intersection,
 * insertion and removal driven by List.BinarySearch, a maximum search and a conditional dictionary
 * purge. The sorted helpers expect the list already ordered by the comparer they receive, since
 * BinarySearch results on an unordered list are unspecified.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Collections {
    public class CollectionUtils {

        /// <summary>
        /// Given two sorted lists of integers, return a list of integers that are both contained in list 1 and list 2.
        /// </summary>
        /// <param name="sortedList1">List 1.</param>
        /// <param name="sortedList2">List 2.</param>
        /// <returns></returns>
        public static List<int> intersectSortedLists(List<int> sortedList1, List<int> sortedList2) {

            // Walks both lists once with one cursor each, advancing the one at the smaller value.
            // A match consumes one element from each list, so duplicates are kept as often as they
            // pair up: [1, 1, 2] and [1, 1, 1] give [1, 1]. Both lists must be ascending.
            List<int> intersectedList = new List<int>();

            int pos1 = 0, pos2 = 0;
            while (pos1 < sortedList1.Count && pos2 < sortedList2.Count) {
                int i1 = sortedList1[pos1], i2 = sortedList2[pos2];

                if (i1 == i2) {
                    intersectedList.Add(i1);
                    pos1++;
                    pos2++;
                } else if (i1 < i2) {
                    pos1++;
                } else {
                    pos2++;
                }
            }
            return intersectedList;
        }

        /// <summary>
        /// If Object is not already included, add it to the sorted list
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="addObj">The object to be added.</param>
        /// <param name="comparer">Comparer.</param>
        /// <param name="addonlyIfUnique">If set to <c>true</c> add only if unique.</param>
        /// <returns>The index of the newly inserted element.</returns>
        public static int addSorted<T>(List<T> list, T addObj, IComparer<T> comparer, bool addonlyIfUnique) {
            // BinarySearch returns the index of a matching element, or the bitwise complement of
            // the insertion point when none matches.
            int pos = list.BinarySearch(addObj, comparer);
            return addSorted(list, addObj, addonlyIfUnique, pos);
        }

        /// <summary>
        /// A negative position is complemented to the insertion index: in [2, 5, 9], searching 6
        /// returns ~2 = -3, and ~(-3) = 2 puts 6 between 5 and 9. With duplicates allowed, a match
        /// is inserted at the found index. Without them nothing is inserted and ~index is returned,
        /// so 5 found at 1 returns -2, which callers tell from an insertion by its sign.
        /// </summary>
        public static int addSorted<T>(List<T> list, T addObj, bool addonlyIfUnique, int binarySearchListPos) {
            int newIndex = binarySearchListPos;
            if (newIndex < 0) {
                newIndex = ~newIndex;
                if (newIndex == list.Count) {
                    list.Add(addObj);
                } else {
                    list.Insert(newIndex, addObj);
                }
                return newIndex;
            } else if (addonlyIfUnique == false) {
                list.Insert(newIndex, addObj);
                return (newIndex);
            } else {
                return ~newIndex;
            }
        }

        /// <summary>
        /// Simply add or insert the specified object at the given index.
        /// </summary>
        /// <returns><c>true</c>, if was inserted, <c>false</c> otherwise.</returns>
        /// <param name="list">List.</param>
        /// <param name="addObj">Add object.</param>
        /// <param name="index">Index. </param>
        public static bool addOrInsert<T>(List<T> list, T addObj, int index) {
            // Valid indexes run from 0 to Count inclusive; Count appends, and any other value
            // returns false with the list unchanged.
            if (index == list.Count) {
                list.Add(addObj);
            } else if (index >= 0 && index < list.Count) {
                list.Insert(index, addObj);
            } else {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the objetc from list if it is lucated in it
        /// </summary>
        /// <returns><c>true</c>, if remove was binaryed, <c>false</c> otherwise.</returns>
        /// <param name="list">List.</param>
        /// <param name="removeObj">Remove object.</param>
        /// <param name="comparer">Comparer.</param>
        public static bool binaryRemove<T>(List<T> list, T removeObj, IComparer<T> comparer) {

            int pos = list.BinarySearch(removeObj, comparer);

            // No comparer match means the object is not present, so there is nothing to scan.
            if (pos < 0) {
                return false;
            } else if (Object.Equals(removeObj, list[pos])) {
                list.RemoveAt(pos);
                return true;
            }

            // The found element compares equal but is not Equals-equal, and BinarySearch may land
            // anywhere in a run of comparer-equal elements. So the scan moves to higher indexes
            // through that run, then to lower ones, and removes the first Equals match; leaving
            // the run ends each direction.
            for (int downPos = pos + 1; downPos < list.Count; downPos++) {
                if (comparer.Compare(removeObj, list[downPos]) == 0) {
                    if (Object.Equals(removeObj, list[downPos])) {
                        list.RemoveAt(downPos);
                        return true;
                    }
                } else {
                    break;
                }
            }

            for (int upPos = pos - 1; upPos >= 0; upPos--) {
                if (comparer.Compare(removeObj, list[upPos]) == 0) {
                    if (Object.Equals(removeObj, list[upPos])) {
                        list.RemoveAt(upPos);
                        return true;
                    }
                } else {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Get index of the first occurence of the highest element of the list
        /// </summary>
        /// <param name="list">List.</param>
        /// <param name="getCompareValueFunc">Get compare value func.</param>
        public static int getIndexOfMaxElement<T>(List<T> list, Func<T, float> getCompareValueFunc) {
            // Starting at -1 and float.MinValue, an empty list returns -1. Only a strictly greater
            // value replaces the best, so ties keep the first index, and a list whose values are
            // all float.MinValue or NaN also returns -1.
            int maxPos = -1;
            float maxVal = float.MinValue;
            for (int i = 0; i < list.Count; i++) {
                float val = getCompareValueFunc(list[i]);
                if (val > maxVal) {
                    maxPos = i;
                    maxVal = val;
                }
            }

            return maxPos;
        }

        /// <summary>
        /// Calls the predicate once for every pair before removing anything, so it always sees the
        /// dictionary unchanged; keys it marks true are removed afterwards.
        /// </summary>
        public static void removeDictElementIfTrue<T, V>(Dictionary<T, V> dict, Func<T, V, Boolean> iterationFunction) {
            List<T> keysToRemove = new List<T>();

            foreach (KeyValuePair<T, V> kvpair in dict) {
                Boolean b = iterationFunction(kvpair.Key, kvpair.Value);

                if (b) {
                    // schedule values to be removed
                    // cannot remove them directly due to iteration through list in progress
                    keysToRemove.Add(kvpair.Key);
                }
            }

            foreach (T keyToBeRemoved in keysToRemove) {
                dict.Remove(keyToBeRemoved);
            }
        }
    }
}
