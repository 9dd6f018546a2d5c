/*
 * Smooths a stream of floats by averaging a central slice of the most recent values taken in
 * sorted order, a blend between median and mean. A RingBuffer holds the window in arrival order,
 * while sortList holds the same values sorted. Each new value first removes the buffer's evicted
 * value from sortList, is then inserted at its sorted position, and the method returns the mean of
 * sortList from avgLowIndex up to, but excluding, avgHighIndex.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.Collections;

namespace SolnoLor.Common.Statistics.Filter
{
    public class AverageMedianFilter
    {
        RingBuffer<float> buffer;
        private float relativeAvgLowPosition;
        private float relativeAvgHighPosition;

        private int avgLowIndex;
        private int avgHighIndex;
        private int avgLength;

        public AverageMedianFilter(uint bufferSize, float relativeAvgLowPosition, float relativeAvgHighPosition) : this(bufferSize)
        {
            this.relativeAvgLowPosition = relativeAvgLowPosition;
            this.relativeAvgHighPosition = relativeAvgHighPosition;
        }

        private List<float> sortList = new List<float>();

        private AverageMedianFilter(uint bufferSize) 
        {
            buffer = new RingBuffer<float>(bufferSize);
        }

        /// <summary>
        /// The slice bounds are recomputed only while the buffer is still filling; once Add reports
        /// an eviction they stay fixed. Example: positions 0.25 and 0.75 with a full window of 4
        /// give indices 1 and 3, averaging the two middle values.
        /// </summary>
        public float addNewValue(float value)
        {
            if (buffer.Add(value))
            {
                var index = sortList.BinarySearch(buffer.LastRemoved);
                sortList.RemoveAt(index);
            }
            else
            {
                if (buffer.Count > 2)
                {
                    avgLowIndex = (int)Math.Round(relativeAvgLowPosition * buffer.Count);
                    avgHighIndex = (int)Math.Round(relativeAvgHighPosition * buffer.Count);
                    // Equal bounds would leave avgLength at zero, so the slice is widened by one
                    // value, downward if it already sits at the end.
                    if (avgHighIndex == avgLowIndex)
                    {
                        if (avgHighIndex == buffer.Count)
                        {
                            avgLowIndex--;
                        }
                        else
                        {
                            avgHighIndex++;
                        }
                    }
                }
                else if (buffer.Count == 1)
                {
                    avgLowIndex = 0;
                    avgHighIndex = 1;
                }
                else
                {
                    avgLowIndex = 0;
                    avgHighIndex = 2;
                }
                avgLength = avgHighIndex - avgLowIndex;
            }

            var newIndex = sortList.BinarySearch(value);
            if (newIndex < 0)
            {
                // BinarySearch returns the complement of the insertion point when the value is
                // absent.
                newIndex = ~newIndex;
            }
            sortList.Insert(newIndex, value);

            float sumValues = 0;
            for (int i = avgLowIndex; i < avgHighIndex; i++)
            {
                sumValues += sortList[i];
            }
            return sumValues / avgLength;
        }

        public void reset()
        {
            buffer.Clear();
            sortList.Clear();
        }
    }
}
