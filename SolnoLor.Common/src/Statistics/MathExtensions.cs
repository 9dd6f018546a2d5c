/*
 * Static helpers for plain and weighted mean and standard deviation, an error function
 * approximation, and array maxima. meanWeighted hands back the total weight through its out
 * parameter so that standardDeviationWeighted can reuse it with the same weights.
 */
using System;

namespace SolnoLor.Common.Statistics
{
    public class MathExtensions
    {
        /// <summary>
        /// Sums in double to limit rounding error; an empty array gives 0/0, i.e. NaN.
        /// </summary>
        public static float meanSimple(float[] values)
        {
            double sum = 0;
            foreach (var v in values)
            {
                sum += v;
            }
            var mean = (float)(sum/values.Length);
            return mean;
        }

        /// <summary>
        /// Sample standard deviation, dividing by n − 1; fewer than two values give 0. E.g. 1,5,6,7
        /// with mean 4.75 gives sqrt(20.75/3) ≈ 2.63.
        /// </summary>
        public static float standardDeviationSimple(float[] values, float mean)
        {
            if (values.Length < 2)
            {
                return 0;
            }
            double sum = 0;
            foreach (var v in values)
            {
                float diff = v - mean;
                sum += diff*diff;
            }
            float stdDeviation = (float)Math.Sqrt(sum/(values.Length-1));
            return stdDeviation;
        }

        /// <summary>
        /// Throws ArgumentException for an empty array or arrays of differing lengths. E.g. values
        /// 1,5,6,7 with weights 0.1,0.1,0.1,1 give 8.2/1.3 ≈ 6.31, with sumWeights 1.3.
        /// </summary>
        public static float meanWeighted(float[] values, float[] weights, out double sumWeights)
        {
            if ((values.Length != weights.Length) ||
                (values.Length == 0))
            {
                throw new ArgumentException();
            }
            double sum = 0;
            sumWeights = 0;
            for (int i = 0; i < values.Length; i++)
            {
                var W = weights[i];
                sum += values[i]*W;
                sumWeights += W;
            }
            var wMean = (float) (sum/sumWeights);
            return wMean;
        }


        /// <summary>
        /// Divides the weighted squared deviations by n − 1 and by the average weight sumWeights/n.
        /// Equal weights of any size therefore give the same result as standardDeviationSimple.
        /// Fewer than two values return 0 before the length check runs.
        /// </summary>
        public static float standardDeviationWeighted(float[] values, float[] weights, double sumWeights, float mean)
        {
            if (values.Length < 2)
            {
                return 0;
            }
            if (values.Length != weights.Length)
            {
                throw new ArgumentException();
            }
            var n = values.Length;
            double sum = 0;
            for (int j = 0; j < n; j++)
            {
                float diff = values[j] - mean;
                sum += (diff * diff * weights[j]);
            }
            float stdDeviation = (float)Math.Sqrt(sum / (n - 1) / (sumWeights / n));
            return stdDeviation;

        }

        /// <summary>
        /// Numerical approximation of the error function.
        /// </summary>
        public static double errorFunction(double x)
        {
            double a = 1.0 / (1.0 + 0.5 * Math.Abs(x));

            double ans = a * Math.Exp(
                         -Math.Pow(x, 2.0) - 1.26551223 + 1.00002368 * a
                         + 0.37409196 * Math.Pow(a, 2.0) + 0.09678418 * Math.Pow(a, 3.0)
                         - 0.18628806 * Math.Pow(a, 4.0) + 0.27886807 * Math.Pow(a, 5.0)
                         - 1.13520398 * Math.Pow(a, 6.0) + 1.48851587 * Math.Pow(a, 7.0)
                         - 0.82215223 * Math.Pow(a, 8.0) + 0.17087277 * Math.Pow(a, 9.0));

            // Choosing 1 − ans or ans − 1 by the sign of x makes the result odd, so erf(−x) =
            // −erf(x).
            return x >= 0 ? 1 - ans : ans - 1;
        }

        /// <summary>
        /// An empty array returns float.MinValue; a NaN element makes the result NaN, since
        /// Math.Max propagates NaN.
        /// </summary>
        public static float findMax(float[] array)
        {
            var max = float.MinValue;
            for (int i = 0; i < array.Length; i++)
            {
                max = Math.Max(max, array[i]);
            }
            return max;
        }

        /// <summary>
        /// An empty array returns short.MinValue.
        /// </summary>
        public static short findMax(short[] array)
        {
            var max = short.MinValue;
            for (int i = 0; i < array.Length; i++)
            {
                max = Math.Max(max, array[i]);
            }
            return max;
        }
        public static void test()
        {
            var values = new[] {1.0f, 5, 6, 7};
            var weights = new[] {0.1f, 0.1f, 0.1f, 1};
            float mean = meanSimple(values);
            float stdDev = standardDeviationSimple(values, mean);
            double sumWeights;
            mean = meanWeighted(values, weights, out sumWeights);
            stdDev = standardDeviationWeighted(values, weights, sumWeights, mean);
        }




    }
}
