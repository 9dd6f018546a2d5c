/*
 * Builds a normalized Gaussian smoothing kernel and applies it through ConvolutionFilter.convolute
 * into a separate output array.
 */
using SolnoLor.Common.Logging;
using System;

namespace SolnoLor.AudioAnalysis.Filtering
{
    public class GaussianFilter : ConvolutionFilter
    {
        private int kernelSize;

        public GaussianFilter(int kernelSize, double sigma)
        {
            this.kernelSize = kernelSize;
            this.Filter = getGaussianFilter(kernelSize, sigma);
        }

        public static float[] getGaussianFilter(int kernelSize, double sigma )
        {
            float[] filter = new float[kernelSize];

            double exponent =  0;
            double kernelNormalization = 1.0 / (2.0 * Math.PI * sigma * sigma);
            double divisor = 2 * sigma * sigma;
            int low = (int) Math.Floor(kernelSize / 2.0f);

            int filterIndex = 0;
            // Fills 2*low+1 entries, which equals kernelSize when kernelSize is odd; for 5, low is
            // 2 and x runs from -2 to 2.
            for (int x = -low; x <= low; x++)
            {
                exponent = 0;

                for (int y = -low; y <= low; y++)
                {
                    // Summing the 2D Gaussian over y multiplies every x value by the same factor,
                    // so after normalize the kernel is the 1D Gaussian in x scaled to sum 1, and
                    // kernelNormalization cancels out.
                    exponent += kernelNormalization * Math.Pow(Math.E, -((x*x + y*y)/divisor));
                }

                filter[filterIndex] = (float) exponent;
                filterIndex++;
            }

            normalize(ref filter);

            return filter;
        }

        public override void filterData(float[] data, ref float[] outData)
        {
            convolute(Filter, data, ref outData);
        }

        public override bool isInplace()
        {
            return false;
        }
    }
}
