/*
 * Fits a straight line y = slope·x + intercept to a list of points by ordinary least squares,
 * using running sums of x, x², y and xy. It returns the slope in the X field and the intercept in
 * the Y field of a PointF_2D.
 */
namespace SolnoLor.Common.Algorithms
{
    using DataObjects;
    using System;
    using System.Collections.Generic;

    public class LinearRegressionCalculator
    {
        public LinearRegressionCalculator()
        {
        }

        public PointF_2D calculateLinearFit(List<PointF_2D> dataPoints)
        {
            PointF_2D linearFit;
            linearFit = new PointF_2D();

            int n;
            double sumX, sumX2, sumY, sumXY, div;
            

            n = dataPoints.Count;

            sumX = 0.0;
            sumX2 = 0.0;
            sumY = 0.0;
            sumXY = 0.0;

            foreach (var pt in dataPoints)
            {
                double x = pt.X;
                double y = pt.Y;

                sumX += x;
                sumX2 += x * x;
                sumY += y;
                sumXY += y * x;
            }

            // This is zero when all x values are equal, including the single-point case. There is
            // then no slope to solve for, so the result is a flat line at the first point's y. An
            // empty list also lands here, and indexing its first point throws.
            div = n * sumX2 - (sumX * sumX);

            if (Math.Abs(div - 0) < 0.000000001f)
            {
                linearFit.X = 0;
                linearFit.Y = dataPoints[0].Y;
                return linearFit;
            }

            // calculate the linear fit
            linearFit.X = (float)((n * sumXY - sumY * sumX) / div);
            // Computes the intercept from the slope and the sums. Example: (0,1), (1,3) and (2,5)
            // give sums 3, 5, 9 and 13, so div is 6, the slope is (39-27)/6 = 2 and the intercept
            // is (9-6)/3 = 1.
            var b = (sumY - linearFit.X * sumX) / n;
            linearFit.Y = (float)b;

            return linearFit;
        }
    }
}
