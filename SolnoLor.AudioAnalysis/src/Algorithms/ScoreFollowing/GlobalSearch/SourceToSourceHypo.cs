/*
 * Represents the time span between two pattern-search sources and is used to extend position
 * hypotheses along a graph edge. An instance starts at a timestamp with an expiry taken from its
 * source. linkToEdge collects, from the edge's time windows that contain the elapsed time, the
 * allowed transitions keyed by their from-position, and returns a copy that owns them. growHypos
 * on that copy matches each live hypothesis of the linked source against those transitions through
 * intersectPositionArrays. It creates one successor per hole count and removes the used positions
 * from the caller's list.
 */
namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.GlobalSearch
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common.Collections;
    using Common.Collections.Sorting;
    using Common.DataObjects;

    internal class SourceToSourceHypo : IDisposable
    {
        public AudioTimestamp StartTimestamp { get; private set; }

        public AudioTimestamp EndTimestamp { get; private set; }

        public double ExpirationTime { get; private set; }

        public GraphEdge GraphEdge { get; private set; }

        private int id;
        private static int instCnt;

        /// <summary>
        /// Transitions grouped by from-position and kept sorted by key; each int[] holds the
        /// resulting position at [0], the from-position at [1] and a hole count at [2].
        /// </summary>
        private List<KeyValuePair<int, List<int[]>>> fromPositions = null;
        private KeyValuePairComparer_intListIntArr fromPosComparer = new KeyValuePairComparer_intListIntArr();

        /// <summary>
        /// Largest hole count minus one among the collected transitions; validHypoPosListArr gets
        /// maxHoles + 1 buckets.
        /// </summary>
        private int maxHoles = 0;

        /// <summary>
        /// Bucket i collects the resulting positions of transitions whose hole count is i + 1; it
        /// is allocated on the first intersection and reused for later hypotheses.
        /// </summary>
        private List<int>[] validHypoPosListArr = null;


        public SourceToSourceHypo(AudioTimestamp startTimestamp, PatternSearchHypoSource source)
        {
            this.id = instCnt;
            instCnt++;

            this.initialize(startTimestamp, source);
        }

        public SourceToSourceHypo(SourceToSourceHypo toCopy, List<KeyValuePair<int, List<int[]>>> possibleFromPositions, AudioTimestamp endTimestamp)
        {
            this.id = instCnt;
            instCnt++;

            this.initialize(toCopy, possibleFromPositions, endTimestamp);
        }

        /// <summary>
        /// Only a time strictly after ExpirationTime counts as expired; a timestamp exactly at it
        /// does not.
        /// </summary>
        public bool hasExpired(AudioTimestamp currentTimestamp)
        {
            return currentTimestamp.alternativeStartTimeMs > this.ExpirationTime;
        }

        /// <summary>
        /// Sets the edge and end time on this instance itself, then collects the transitions whose
        /// window contains the elapsed time. Returns null when none match; otherwise the returned
        /// copy takes over the collected list and this instance drops it, so the next call starts
        /// from a new empty list.
        /// </summary>
        public SourceToSourceHypo linkToEdge(GraphEdge graphEdge, AudioTimestamp currentTimestamp)
        {
            SourceToSourceHypo resultHypo = null;

            this.GraphEdge = graphEdge;
            this.EndTimestamp = currentTimestamp;

            var currentTimeDifferenceMs = currentTimestamp.alternativeStartTimeMs - this.StartTimestamp.alternativeStartTimeMs;

            if (this.fromPositions == null)
            {
                this.fromPositions = new List<KeyValuePair<int, List<int[]>>>();
            }

            //transitions from n1 to n2 are described by a time window in millisec and a set of index pairs
            //hypo have to pass through one of these windows, i.e. passing through t1 implies: z = t1/0.010... (10ms), z \in listOfPositionPairs1: list1[], index1 = list1[1] start
            this.maxHoles = 0;
            // Walking from the last window down and stopping at the first one that ends before the
            // elapsed time relies on TimeWindows being ordered so that earlier windows do not end
            // later; both window bounds are inclusive.
            for (var i = graphEdge.TimeWindows.Count - 1; i >= 0; i--)
            {
                var window = graphEdge.TimeWindows[i];

                // if current time greater than end of timestamp -> search backwards anymore
                if (currentTimeDifferenceMs > window.Key[1])
                {
                    break;
                }

                //if current time is greater than the begin of the timestamp -> collect it
                if (currentTimeDifferenceMs >= window.Key[0])
                {
                    //create a list of spectral positions, start and end positions
                    for (var j = 0; j < window.Value.Count; j++)
                    {
                        //get a list for a start position
                        List<int[]> innerIndiciesList = null;
                        // Transitions are grouped by their from-position [1]: for example
                        // [40,12,1] and [41,12,3] both land under key 12, and maxHoles becomes 2.
                        var newKey = window.Value[j][1];
                        // The probe pair carries a null list, so the lookup goes by key; a
                        // negative result means the key is not present yet.
                        var ind = this.fromPositions.BinarySearch(new KeyValuePair<int, List<int[]>>(newKey, null), this.fromPosComparer);
                        if (ind < 0)
                        {
                            innerIndiciesList = new List<int[]>();
                            CollectionUtils.addSorted(this.fromPositions, new KeyValuePair<int, List<int[]>>(newKey, innerIndiciesList), true, ind);
                        }
                        else
                        {
                            innerIndiciesList = this.fromPositions.ElementAt(ind).Value;
                        }

                        //the tuples of index
                        innerIndiciesList.Add(window.Value[j]);

                        //get max hole count to create list array
                        this.maxHoles = Math.Max(this.maxHoles, window.Value[j][2] - 1);
                    }
                }
            }

            //maybee no edge corresponds with the given timestamp
            if (this.fromPositions.Count == 0)
            {
                return null;
            }

            //now, create new history source to be able to store new hypos
            graphEdge.StartSource.createAndBufferSourceToSourceHypo(currentTimestamp);

            // The start source has already buffered a new hypothesis at the current time; the copy
            // keeps this span's start, expiry and edge.
            resultHypo = new SourceToSourceHypo(this, this.fromPositions, currentTimestamp);
            this.fromPositions = null;

            return resultHypo;
        }

        public void extendDuration(AudioTimestamp newTimestamp)
        {
        }

        /// <summary>
        /// Must be called on an instance returned by linkToEdge, because it reads GraphEdge and
        /// fromPositions. The linked source's list is walked backwards so that RemoveAt does not
        /// skip entries.
        /// </summary>
        public void growHypos(ref List<int> possiblePositions, PatternBasedHypoSearch search)
        {
            for (var i = this.GraphEdge.LinkedSource.Hypos.Count - 1; i>=0; i--)
            {
                // hole or delete if to old
                var hypo = this.GraphEdge.LinkedSource.Hypos[i];

                // Expiry is judged against this span's end time, and removed hypotheses are also
                // marked deleted.
                if (hypo.hasExpired(this.EndTimestamp) || hypo.Deleted)
                {
                    hypo.Deleted = true;
                    this.GraphEdge.LinkedSource.Hypos.RemoveAt(i);
                    continue;
                }

                //if hypo position history ends in position of start source
                if (hypo.LastTimestamp != this.StartTimestamp)
                {
                    continue;
                }

                // okay we want to grow a hypo, this means we have to have to check if we have a next position
                List<int> ints = intersectPositionArrays(this.fromPositions, hypo.Positions, possiblePositions);

                // A non-empty union means at least one bucket is filled; each filled bucket yields
                // one successor. The bucket is then replaced by a new list, because the successor
                // received the old one by reference.
                if (ints.Count() > 0)
                {
                    for (var indBoundHoles = 0; indBoundHoles < this.validHypoPosListArr.Length; indBoundHoles++)
                    {
                        if (this.validHypoPosListArr[indBoundHoles].Count == 0)
                        {
                            continue;
                        }

                        var hypoCont = new PatternSearchHypo(hypo, ref this.validHypoPosListArr[indBoundHoles], this.EndTimestamp, this.GraphEdge.StartSource, search);

                        this.validHypoPosListArr[indBoundHoles] = new List<int>();

                        hypo.addSuccessor(hypoCont);
                        
                        // remeber present, so it could added to the succeeding HL
                        this.GraphEdge.StartSource.bufferPatternHypoForAdding(hypoCont);
                    }

                    ints.Clear();
                    ints = null;
                }
            }
        }

        /// <summary>
        /// The merge walk needs fromPositions keys and hypoPositions both sorted ascending; each
        /// matching transition puts its resulting position [0] into bucket [2] - 1, so [2] must lie
        /// between 1 and maxHoles + 1. The sorted union of all buckets is returned, and each of its
        /// values is removed once from the third list, which must also be sorted ascending.
        /// </summary>
        public List<int> intersectPositionArrays(List<KeyValuePair<int, List<int[]>>> fromPositions, List<int> hypoPositions, List<int> sourcePosMinusAllHypoPosIntersections)
        {
            var fromIndPosIndex = 0;
            var histHypoPosIndex = 0;

            if (this.validHypoPosListArr == null)
            {
                this.validHypoPosListArr = new List<int>[this.maxHoles + 1];
                for (var i = 0; i < this.validHypoPosListArr.Length; i++)
                {
                    this.validHypoPosListArr[i] = new List<int>();
                }
            }


            var differenceUnion = new List<int>();

            //intersection
            while (fromIndPosIndex < fromPositions.Count && histHypoPosIndex < hypoPositions.Count)
            {
                // Example: keys [5,12] against hypo positions [3,12,20]: 3 is passed, then 5, then
                // 12 matches, and the transitions [40,12,1] and [41,12,3] put 40 in bucket 0 and
                // 41 in bucket 2.
                var fromTuple = fromPositions.ElementAt(fromIndPosIndex);
                var fromPos = fromTuple.Key;

                var hypoPos = hypoPositions[histHypoPosIndex];

                //if there is an intersection
                if (hypoPos == fromPos)
                {
                    for (var j = 0; j < fromTuple.Value.Count; j++)
                    {
                        //add to proper array
                        this.validHypoPosListArr[fromTuple.Value[j][2] - 1].Add(fromTuple.Value[j][0]);
                    }

                    fromIndPosIndex++;
                    histHypoPosIndex++;
                    continue;
                }

                if (fromPos > hypoPos)
                {
                    histHypoPosIndex++;
                }
                else
                {
                    fromIndPosIndex++;
                }
            }

            for (var i = 0; i < this.validHypoPosListArr.Length; i++)
            {
                differenceUnion.AddRange(this.validHypoPosListArr[i]);
                this.validHypoPosListArr[i].Sort();
            }

            differenceUnion.Sort();

            // delete everything in "sourcePosMinusAllHypoPosIntersections" from "differenceUnion"
            var sourcePosMinusHypoPosIntersectionsIndex = sourcePosMinusAllHypoPosIntersections.Count - 1;
            // Walks both lists from their largest values; a source value above the current union
            // value cannot appear further down the union, so it is skipped. With union [40,41] and
            // source [40,50], 50 is skipped, 41 is passed and 40 is removed, leaving [50].
            histHypoPosIndex = differenceUnion.Count - 1;
            while (sourcePosMinusHypoPosIntersectionsIndex >= 0 && histHypoPosIndex >= 0)
            {
                var hypoPos = differenceUnion[histHypoPosIndex];
                var sourcePos = sourcePosMinusAllHypoPosIntersections[sourcePosMinusHypoPosIntersectionsIndex];

                //found entry in differenceList -> a copy created before
                if (sourcePos == hypoPos)
                {
                    sourcePosMinusAllHypoPosIntersections.RemoveAt(sourcePosMinusHypoPosIntersectionsIndex);
                    histHypoPosIndex--;
                    sourcePosMinusHypoPosIntersectionsIndex--;

                    continue;
                }

                if (sourcePos > hypoPos)
                {
                    sourcePosMinusHypoPosIntersectionsIndex--;
                    continue;
                }

                histHypoPosIndex--;
            }

            return differenceUnion;
        }

        public void Dispose()
        {
        }

        private void initialize(AudioTimestamp startTimestamp, PatternSearchHypoSource source)
        {
            this.StartTimestamp = startTimestamp;

            // Expiry is the start time plus the source's longest time distance to the next source.
            this.ExpirationTime = source.LongestTimeDistanceToNextSource + startTimestamp.alternativeStartTimeMs;
        }

        /// <summary>
        /// The copy shares the start time, expiry, edge and maxHoles of the original and takes
        /// ownership of the collected from-positions.
        /// </summary>
        private void initialize(SourceToSourceHypo toCopy, List<KeyValuePair<int, List<int[]>>> possibleFromPositions, AudioTimestamp endTimestamp)
        {
            this.fromPositions = possibleFromPositions;

            this.maxHoles = toCopy.maxHoles;

            this.StartTimestamp = toCopy.StartTimestamp;
            this.EndTimestamp = endTimestamp;
            this.ExpirationTime = toCopy.ExpirationTime;

            this.GraphEdge = toCopy.GraphEdge;
        }

        private List<int> createIntList()
        {
            var posList = new List<int>();
            return posList;
        }

        private List<int[]> createArrIntList()
        {
            var posList = new List<int[]>();
            return posList;
        }
    }
}
