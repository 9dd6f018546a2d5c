using System;
using System.Collections.Generic;

namespace SolnoLor.Common.DataObjects
{
    public class AudioToSheetMapping
    {
        /// <summary>
        /// BinarySearch below needs this list sorted ascending by both the fraction and the
        /// seconds. Entries are appended without checking order or duplicates.
        /// </summary>
        private List<Tuple<Fraction, float>> _audioTimeMappingList = new List<Tuple<Fraction, float>>();

        /// <summary>
        /// No start entry is added here, unlike the other constructors, so entries must include the
        /// start if it is needed.
        /// </summary>
        public AudioToSheetMapping(List<Tuple<Fraction, float>> entries)
        {
            addMappingEntries(entries);
        }

        public AudioToSheetMapping(Fraction sheetEndTimestamp, float sheetEndSeconds) : this()
        {
            addMappingEntry(sheetEndTimestamp, sheetEndSeconds); // end
        }

        public AudioToSheetMapping()
        {
            addMappingEntry(new Fraction(0,1,0,true), 0); // start
        }

        public List<Tuple<int, int, int, float>> AudioTimeMappingList
        {
            get
            {
                List<Tuple<int, int, int, float>> result = new List<Tuple<int, int, int, float>>();
                foreach(var entry in this._audioTimeMappingList)
                {
                    result.Add(new Tuple<int, int, int, float>(entry.Item1.WholeValue, entry.Item1.Numerator, entry.Item1.Denominator, entry.Item2));
                }
                return result;
            }
        }

        public void addMappingEntry(Fraction timestamp, float timeInSeconds)
        {
            _audioTimeMappingList.Add(new Tuple<Fraction, float>(timestamp, timeInSeconds));
        }

        public void addMappingEntries(List<Tuple<Fraction, float>> entries)
        {
            _audioTimeMappingList.AddRange(entries);
        }

        public void clearMapping()
        {
            _audioTimeMappingList.Clear();
        }

        /// <summary>
        /// Computes interpolated values upon entries in the list by searching in the list for 
        /// the neighbored entries (left and right side) and then let the method calculate the 
        /// interpolated value between them depending on the available (and compatible) parameters and to ´
        /// its width in percent (for example time stamp is interpolated when having the audio time)
        /// </summary>
        /// <param name="timestamp">Timestamp to be interpolated (1,4/4) or (0, 2/8)</param>
        /// <returns>Interpolated value between left and right neighbored entry values in list (if not the timestamp params are compared), for example: (1.333, 4.12s)</returns>
        public float getInterpolatedValue(Fraction timestamp)
        {
            bool outOfRange;
            // The index is fractional: 2.25 means a quarter of the way from entry 2 to entry 3.
            float index = getInterpolatedValue(_audioTimeMappingList, new Tuple<Fraction, float>(timestamp, 0), out outOfRange, (obj) => obj.Item1.RealValue);
            int leftIndex = (int) Math.Floor(index);
            float timeInSeconds;
            // Out of range clamps to the first or last entry. An empty list makes the index lookup
            // throw.
            if (outOfRange || index == leftIndex)
            {
                timeInSeconds = _audioTimeMappingList[leftIndex].Item2;
            }
            else
            {
                float width = index - leftIndex;
                timeInSeconds = (_audioTimeMappingList[leftIndex + 1].Item2 - _audioTimeMappingList[leftIndex].Item2) * width + _audioTimeMappingList[leftIndex].Item2;
            }
            return timeInSeconds;
        }

        /// <summary>
        /// Computes the sheet timestamp for the given audio time by searching in the list for 
        /// the neighbored entries (left and right side) and interpolating the measure position
        /// between them w.r.t. the width in percent. The result is approximated as a fraction.
        /// </summary>
        /// <param name="time">Audio time in seconds to be converted</param>
        /// <returns>Interpolated timestamp between left and right neighbored entries in list</returns>
        public Fraction getTimestampFromAudioTime(float time)
        {
            bool outOfRange;
            // The Fraction slot is null, which is safe because the comparator reads only Item2.
            float index = getInterpolatedValue(_audioTimeMappingList, new Tuple<Fraction, float>(null, time), out outOfRange, (obj) => obj.Item2);
            int leftIndex = (int)Math.Floor(index);
            float measurePosition;
            if (outOfRange || index == leftIndex)
            {
                measurePosition = _audioTimeMappingList[leftIndex].Item1.RealValue;
            }
            else
            {
                float width = index - leftIndex;
                measurePosition = (_audioTimeMappingList[leftIndex + 1].Item1.RealValue - _audioTimeMappingList[leftIndex].Item1.RealValue) * width + _audioTimeMappingList[leftIndex].Item1.RealValue;
            }

            // The position is rounded to the nearest 1/256 when it is turned back into a fraction.
            Fraction fraction = Fraction.approximateFractionFromValue(measurePosition, 1 / 256.0);

            return fraction;
        }

        /// <summary>
        /// Returns the values of the intermediate result between the entries of the list. To do so it does a
        /// binary search comparing the parameters of the tuples to find the two neighbored entries beteween 
        /// which the interpolated value gets computed based on their width in percent.
        /// </summary>
        /// <param name="list">A list of tuples holding both timestamp and time in seconds information.</param>
        /// <param name="obj">An object of same type as the tuple in list with which the comparison algorithm compares the list. Set parameter to zero if it features the same type as the other one.</param>
        /// <param name="outOfRange">Is this is true the returned result is the first or last value in the list.</param>
        /// <param name="getValueMethod">Function that defines which part of the Tuple is used for comparison.</param>
        /// <returns>Interpolated value, for example: (1.3, 4.1)</returns>
        public static float getInterpolatedValue(List<Tuple<Fraction, float>> list, Tuple<Fraction, float> obj, out bool outOfRange, Func<Tuple<Fraction, float>, float> getValueMethod)
        {
            outOfRange = false;
            var fancyAudioToSheetMappingComparer = new FancySheetMappingComparer(getValueMethod);
            // For a missing item, BinarySearch returns the complement of the index of the next
            // larger entry.
            int index = list.BinarySearch(obj, fancyAudioToSheetMappingComparer); // returns a negative number if target item not found or its index

            // if found binary search is finished, no calculation necessary
            if(index >= 0)
            {
                return index;
            } else
            {
                // iferring index of left and right item
                index = ~index;

                // return last list index if last list item was exceeded
                if (index >= list.Count)
                {
                    outOfRange = true;
                    return list.Count - 1; // this results in jumping to last audio time if the end timestamp is exceeded (can be seen on the sheet but jumps)
                }
                else if (index == 0)
                {
                    // return 0 feels odd here (because it is less than the first in the list)
                    // but it actually even fits if index is between 0 and 1 thanks to the calculation below
                    outOfRange = true;
                    // Below the first entry the index is 0, so the callers return the first value.
                    return index;
                }

                var rightEntry = list[index];
                var leftEntry = list[index - 1];

                // If both neighbours have the same key, div is 0 and the result becomes Infinity
                // or NaN.
                float div = getValueMethod(rightEntry) - getValueMethod(leftEntry);
                // Example: left 1.0, right 2.0, query 1.25 gives width 0.25, and the return value
                // is index - 1 + 0.25.
                float width = (getValueMethod(obj) - getValueMethod(leftEntry)) / div;

                return width + index - 1; // returns value between left and right item w.r.t. to width of entries
            }
        }
    
        /// <summary>
        /// Compares tuples by whichever float the selector pulls out, so one sorted list can be
        /// searched on either axis.
        /// </summary>
        private class FancySheetMappingComparer : IComparer<Tuple<Fraction, float>>
        {
            private Func<Tuple<Fraction, float>, float> _getValueMethod;

            public FancySheetMappingComparer(Func<Tuple<Fraction, float>, float> getValueMethod)
            {
                this._getValueMethod = getValueMethod;
            }

            public int Compare(Tuple<Fraction, float> x, Tuple<Fraction, float> y)
            {
                return Comparer<float>.Default.Compare(_getValueMethod(x), _getValueMethod(y));
            }
        }
        }
    }
