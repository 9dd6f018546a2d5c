/*
 * Counts values into equal-width bins between min and max and can list the bins from most to least
 * populated. The class implements IComparer itself so that getSortedList can sort its (bin centre,
 * count) pairs with it.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Statistics
{
    public class Histogram : IComparer<KeyValuePair<float, int>>
    {
        private float binWidth;
        private float min;
        private float max;

        private int[] bins;

        public Histogram(float min, float max, float binWidth)
        {
            this.min = min;
            this.max = max;
            this.binWidth = binWidth;
            // The count is rounded up so the bins cover the whole range; e.g. 0 to 10 with width 3
            // gives 4 bins, the last covering 9 to 12.
            var numBins = (int)Math.Ceiling((max - min) / binWidth);
            bins = new int[numBins];
        }

        public int[] Bins
        {
            get { return bins; }
        }

        public float BinWidth
        {
            get { return binWidth; }
        }

        public float Min
        {
            get { return min; }
        }

        public float Max
        {
            get { return max; }
        }


        public void clear()
        {
            for (int i = 0; i < Bins.Length; i++)
            {
                Bins[i] = 0;
            }
        }

        public void addValue(float value)
        {
            // Values outside [Min, Max] are dropped silently.
            if ((value < Min) || (value > Max))
            {
                return;
            }
            // The clamp puts a value equal to Max into the last bin; e.g. 0 to 10 with width 2.5
            // gives 4 bins, and 10 would otherwise map to index 4.
            var binIndex = Math.Min(getBinIndex(value), Bins.Length - 1);
            Bins[binIndex]++;
        }

        public void addValues(float[] values)
        {
            foreach (var value in values)
            {
                addValue(value);
            }
        }


        public List<KeyValuePair<float, int>> getSortedList()
        {
            var L = new List<KeyValuePair<float, int>>();

            // Each key is its bin's centre, e.g. 1.5, 4.5, 7.5 for min 0 and width 3.
            var actPos = min + binWidth / 2;
            for (var i = 0; i < bins.Length; i++)
            {
                L.Add(new KeyValuePair<float, int>(actPos, bins[i]));
                actPos += binWidth;
            }
            L.Sort(this);
            return L;
        }

        /// <summary>
        /// Orders by count, largest first. Ties compare equal, and since List.Sort is not stable,
        /// bins with equal counts come out in no set order.
        /// </summary>
        public int Compare(KeyValuePair<float, int> x, KeyValuePair<float, int> y)
        {
            if (x.Value > y.Value)
            {
                return -1;
            }
            if (x.Value == y.Value)
            {
                return 0;
            }
            return 1;
        }

        private int getBinIndex(float value)
        {
            var binIndex = (int)Math.Floor((value - Min) / BinWidth);
            return binIndex;
        }
    }
}
