/*
 * Groups pairs of score-entry indices between two PatternSearchHypoSource objects by the range of
 * milliseconds that their musical gap may take. addLink turns the gap into a two-value duration
 * key using two PlaybackSettings. It then finds or creates the matching entry in timeWindows by
 * binary search and appends the index pair there. Compare is the ordering for that search, so
 * timeWindows stays sorted by it and pairs with equal keys share one list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.GlobalSearch
{
    class GraphEdge : IComparer<KeyValuePair<double[], List<int[]>>>
    {
        /// <summary>
        /// Each entry maps a {duration under playbackSettingsMax, duration under
        /// playbackSettingsMin} key to the index triples that share it, sorted by Compare.
        /// </summary>
        readonly List<KeyValuePair<double[],List<int[]>>> timeWindows = new List<KeyValuePair<double[], List<int[]>>>();

        public GraphEdge(PatternSearchHypoSource startSource, PatternSearchHypoSource linkedSource)
        {
            StartSource = startSource;
            LinkedSource = linkedSource;
        }

        public PatternSearchHypoSource StartSource { get; private set; }
        public PatternSearchHypoSource LinkedSource { get; private set; }

        public List<KeyValuePair<double[], List<int[]>>> TimeWindows { get { return timeWindows; } }

        public void addLink(int fromIndex, int toIndex, PlaybackSettings playbackSettingsMin, PlaybackSettings playbackSettingsMax, List<List<ExpectedTone>> newTones)
        {
            // The order of the two arguments does not matter: curIndex is always the smaller index
            // and starterIndex the larger.
            int curIndex = System.Math.Min(fromIndex, toIndex), starterIndex = System.Math.Max(fromIndex, toIndex);

            var durations = new double[2];
            // The gap is the music timestamp of the first tone at the larger index minus that of
            // the first tone at the smaller index.
            Fraction dur = Fraction.minus(newTones[starterIndex][0].MusicTimestamp, newTones[curIndex][0].MusicTimestamp);
            durations[0] = playbackSettingsMax.getDurationInMilliseconds(dur);
            durations[1] = playbackSettingsMin.getDurationInMilliseconds(dur);
            var link = new KeyValuePair<double[], List<int[]>>(durations, new List<int[]>());

            // BinarySearch is only correct because every insertion below goes to the slot it
            // reports, which keeps timeWindows sorted by Compare.
            int index = timeWindows.BinarySearch(link, this);
            List<int[]> list;
            if (index < 0)
            {
                list = new List<int[]>();
                link = new KeyValuePair<double[], List<int[]>>(durations, list);
                // A negative result is the bitwise complement of the insertion point, so ~index
                // restores the position that keeps the order.
                index = ~index;
                if (index == timeWindows.Count) timeWindows.Add(link);
                else timeWindows.Insert(index, link);
            }
            else
            {
                list = timeWindows[index].Value;
            }
            // Stores {larger index, smaller index, distance in entries}; for example addLink(7, 4,
            // ...) stores {7, 4, 3}.
            list.Add(new int[3] { starterIndex, curIndex, starterIndex - curIndex });
        }

        public int Compare(KeyValuePair<double[], List<int[]>> x, KeyValuePair<double[], List<int[]>> y)
        {
            // Keys are ordered by their second value first and by the first value only on a tie,
            // with differences below 1e-10 treated as equal so that rounding noise does not split
            // one window in two.
            if (System.Math.Abs(x.Key[1] - y.Key[1]) < 0.0000000001)
            {
                if (System.Math.Abs(x.Key[0] - y.Key[0]) < 0.0000000001)
                    return 0;
                else if (x.Key[0] > y.Key[0])
                    return 1;
                else
                    return -1;
            }
            else if (x.Key[1] > y.Key[1])
                return 1;
            else
                return -1;
        }

    }
}
