/*
 * Extends the running mean with a running variance and standard deviation over the same window, by
 * keeping a second ring buffer of squared values and their sum.
 */
using System;
using SolnoLor.Common.Collections;

namespace SolnoLor.Common.Statistics.Filter
{
    public class ExtendedRunningMeanFilter : RunningMeanFilter
    {
        private RingBuffer<double> quadraticValues;
        private double quadrSum;
        public ExtendedRunningMeanFilter(UInt32 filterSize) 
            :base(filterSize)
        {
            quadraticValues = new RingBuffer<double>(filterSize);
        }

        public double Variance { get; private set; }
        public double Std { get; private set; }

        public override double addNewValue(double value)
        {
            var quadr = value*value;
            quadrSum += quadr;
            // The oldest square is read before Add overwrites it, and it is subtracted only when
            // Add reports an eviction.
            var oldest = 0.0;
            if (quadraticValues.Count > 0)
            {
                oldest = quadraticValues.Oldest;
            }
            base.addNewValue(value);
            if (quadraticValues.Add(quadr))
            {
                quadrSum -= oldest;
            }
            // This equals Σx²/n − mean², the population variance; e.g. 1,2,3 gives (14 − 24 +
            // 12)/3 = 2/3. Clamping at zero keeps rounding from producing a small negative result.
            Variance = Math.Max(0.0, (quadrSum - 2*Mean*sum + Mean*Mean*kernel.Count)/kernel.Count);
            Std = Math.Sqrt(Variance);
            return Mean;
        }

        public override void reset()
        {
            kernel.Buffer.Clear();
            quadraticValues.Buffer.Clear();
            sum = 0;
            quadrSum = 0;
            Mean = 0;
            Variance = 0;
            Std = 0;
        }
    }
}
