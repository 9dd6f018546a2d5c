/*
 * Applies a kernel to float arrays by sliding it over every sample, either through instance
 * methods that use the Filter set by a subclass or through static methods that take any kernel.
 * Every variant ends in the three-argument static convolute, which gives one output value per
 * input sample.
 */
using System;

namespace SolnoLor.AudioAnalysis.Filtering
{
    public abstract class ConvolutionFilter : AbstractFilter
    {
        public float[] Filter { get; protected set; }

        public void convoluteInPlace(ref float[] data)
        {
            convoluteInPlace(Filter, ref data);
        }

        public void convolutePseudoPlace(ref float[] data)
        {
            convolutePseudoPlace(Filter, ref data);
        }

        public float[] convolute(float[] data)
        {
            return convolute(Filter, data);
        }

        public void convolute(float[] data, ref float[] outData)
        {
            convolute(Filter, data, ref outData);
        }

        public static void convoluteInPlace(float[] filter, ref float[] data)
        {
            convolute(filter, data, ref data);
        }

        public static void convolutePseudoPlace(float[] filter, ref float[] data)
        {
            // The temporary array lets every output read only original input values before the
            // result is copied back over data.
            float[] tempData = new float[data.Length];
            convolute(filter, data, ref tempData);
            Array.Copy(tempData, data, data.Length);
        }

        public static float[] convolute(float[] filter, float[] data)
        {
            float[] outData = new float[data.Length];
            convolute(filter, data, ref outData);

            return outData;
        }

        public static void convolute(float[] filter, float[] data, ref float[] outData)
        {
            // Centres the kernel. For length 3, lowHalf is 1 and uppHalf is 2, so j runs from i-1
            // to i+1; for length 4 it runs from i-2 to i+1.
            int lowHalf = (int) Math.Floor(filter.Length / 2.0f);
            int uppHalf = filter.Length - lowHalf;

            float tone;
            int filterIndex, dataIndex;

            for (int i = 0; i < data.Length; i++)
            {
                tone = 0f;
                filterIndex = 0;

                for (int j = i - lowHalf; j < i + uppHalf; j++)
                {
                    // Indices past either end are clamped, so near the edges the first or last
                    // sample is reused; at i 0 with a length-3 kernel, data[0] is read twice.
                    // outData must hold at least data.Length values.
                    dataIndex = Math.Min(Math.Max(j, 0), data.Length - 1);
                    tone += filter[filterIndex] * data[dataIndex];
                    filterIndex++;
                }

                outData[i] = tone;
            }
        }

        protected static void normalize(ref float[] filter)
        {
            double sum = 0;

            for (int i = 0; i < filter.Length; i++)
            {
                sum += filter[i];
            }

            for (int i = 0; i < filter.Length; i++)
            {
                // Dividing by the sum makes the weights add up to 1, which keeps the overall level
                // of the data. The sum must not be zero.
                filter[i] = (float) (filter[i] / sum);
            }
        }
    }
}
