using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.Graphical.NoteBindingElements
{
    public class GraphicalCurve
    {


        /// <summary>
        /// Number of samples of the Bezier parameter t; the tables below hold the cubic Bernstein
        /// weights for t = i / 1000, so t runs from 0 up to 0.999 and never reaches 1.
        /// </summary>
        private static int BezierCurveStepSize = 1000;
        private static double[] tPow3 = new double[BezierCurveStepSize];
        private static double[] oneMinusTPow3 = new double[BezierCurveStepSize];
        private static double[] bezierFactorOne = new double[BezierCurveStepSize];
        private static double[] bezierFactorTwo = new double[BezierCurveStepSize];

        /// <summary>
        /// Fills the weight tables once per process so each curve point is four multiply-adds
        /// instead of Pow calls.
        /// </summary>
        static GraphicalCurve()
        {
            for (int i = 0; i < BezierCurveStepSize; i++)
            {
                double t = (double)i / (double)BezierCurveStepSize;
                tPow3[i] = System.Math.Pow(t, 3);
                oneMinusTPow3[i] = System.Math.Pow(1 - t, 3);
                bezierFactorOne[i] = 3 * System.Math.Pow(1 - t, 2) * t;
                bezierFactorTwo[i] = 3 * (1 - t) * System.Math.Pow(t, 2);
            }
        }


        public PointF_2D BezierStartPt { get; protected set; }
        public PointF_2D BezierStartControlPt { get; protected set; }
        public PointF_2D BezierEndControlPt { get; protected set; }
        public PointF_2D BezierEndPt { get; protected set; }

        /// <summary>
        /// Calculates a point which lies on the bezier curve at the given relative position.
        /// The position should be within 0 (start point) and 1 (end point); positions outside
        /// the sampled range yield a default point.
        /// Can be used to create smooth (!) ghost objects by splitting a bezier curve.
        /// </summary>
        /// <param name="relativePosition"></param>
        /// <returns></returns>
        public PointF_2D calculateCurvePointAtIndex(float relativePosition)
        {
            // Rounds to the nearest sample, e.g. 0.4567 becomes index 457; 1.0 rounds to 1000,
            // which is out of range, so the exact end point comes back as a default point.
            int index = (int)System.Math.Round((double)(relativePosition * BezierCurveStepSize));
            if (index < 0 || index >= BezierCurveStepSize)
                return new PointF_2D();

            // Cubic Bezier sum: (1-t)^3*P0 + 3(1-t)^2*t*P1 + 3(1-t)*t^2*P2 + t^3*P3, applied
            // separately to X and Y.
            return new PointF_2D(
                        (float)(oneMinusTPow3[index] * this.BezierStartPt.X + bezierFactorOne[index] * BezierStartControlPt.X + bezierFactorTwo[index] * BezierEndControlPt.X + tPow3[index] * BezierEndPt.X),
                        (float)(oneMinusTPow3[index] * this.BezierStartPt.Y + bezierFactorOne[index] * BezierStartControlPt.Y + bezierFactorTwo[index] * BezierEndControlPt.Y + tPow3[index] * BezierEndPt.Y)
                    );
        }
    }
}
