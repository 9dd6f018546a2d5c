/*
 * Running mean over the last filterSize values, kept at constant cost per value by updating a
 * running sum instead of re-adding the window.
 */
using SolnoLor.Common.Collections;

namespace SolnoLor.Common.Statistics.Filter
{
    public class RunningMeanFilter : IRunningFilter
    {
        protected uint filterSize;
        protected RingBuffer<double> kernel;
        protected double sum;

        public RunningMeanFilter(uint filterSize)
        {
            this.filterSize = filterSize;
            kernel = new RingBuffer<double>(filterSize);
        }

        public double Mean { get; protected set; }

        public double getOutput()
        {
            return Mean;
        }

        public virtual double addNewValue(double value)
        {
            sum += value;
            // The oldest value is read before Add can overwrite it. E.g. size 3 holding 1,2,3
            // (mean 2): adding 6 makes the sum 12 − 1 = 11, so the mean is 11/3.
            double oldest=0;
            if (kernel.Count > 0)
            {
                oldest = kernel.Oldest;
            }
            if (kernel.Add(value))
            {
                sum -= oldest;
            }
            Mean = sum/kernel.Count;

            return Mean;
        }

        public virtual void reset()
        {
            kernel.Buffer.Clear();
            sum = 0;
            Mean = 0;
        }

        public bool bufferFilled()
        {
            return kernel.Filled;
        }
    }
}
