/*
 * Running trimmed mean: over the last filterSize values, it drops the numMinAndMaximaToReject
 * smallest and largest values and averages the rest, so single outliers do not pull the output.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.Collections;
using SolnoLor.Common.Exceptions;

namespace SolnoLor.Common.Statistics.Filter
{
    public class RunningMaximaSupressingMeanFilter : IRunningFilter
    {
        private RingBuffer<double> kernel;
        private int numMinAndMaximaToReject;
        uint filterSize;

        /// <summary>
        /// Throws ValueValidationException unless at least one value remains after trimming a full
        /// window, i.e. 2·numMinAndMaximaToReject &lt; filterSize.
        /// </summary>
        public RunningMaximaSupressingMeanFilter(uint filterSize, int numMinAndMaximaToReject)
        {
            this.filterSize = filterSize;
            kernel = new RingBuffer<double>(filterSize);
            this.numMinAndMaximaToReject = numMinAndMaximaToReject;
            if (2 * numMinAndMaximaToReject >= filterSize)
            {
                throw new ValueValidationException("numMinAndMaximaToReject has to be smaller than filterSize/2!\n" +
                                                   "numMinAndMaximaToReject = " + numMinAndMaximaToReject + ", filterSize = " + filterSize);
            }
        }

        public double Mean { get; private set; }

        public uint FilterSize
        {
            get { return filterSize; }
        }

        public double[] getKernelBufferCopy()
        {
            return kernel.Buffer.ToArray();
        }

        public double getOutput()
        {
            return Mean;
        }

        /// <summary>
        /// Copies and sorts the whole window on every call. E.g. with size 5 and one rejected at
        /// each end, the window {4,1,9,3,7} sorts to {1,3,4,7,9}, and 3, 4 and 7 give 14/3.
        /// </summary>
        public double addNewValue(double value)
        {
            kernel.Add(value);
            var list = new List<double>(kernel.Buffer);
            list.Sort();
            double sum = 0;
            for (int i = numMinAndMaximaToReject; i < list.Count - numMinAndMaximaToReject; i++)
            {
                sum += list[i];
            }
            // While the window holds no more than twice the rejection count, nothing is left to
            // average and Mean becomes 0.
            if (list.Count - numMinAndMaximaToReject - numMinAndMaximaToReject > 0)
            {
                sum /= (list.Count - numMinAndMaximaToReject - numMinAndMaximaToReject);
            }
            Mean = sum;
            return Mean;

        }

        public void reset()
        {
            kernel.Clear();
            Mean = 0;
        }

        public bool bufferFilled()
        {
            return kernel.Count == (Int64)kernel.Length;
        }
    }
}
