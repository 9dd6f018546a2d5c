/*
 * Float point value with exact field-by-field comparison and a bracketed text form.
 */
namespace SolnoLor.Common.DataObjects {
    public struct PointF_2D {
        public float X;
        public float Y;

        public PointF_2D(float x, float y) {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// Same as the default value, with both coordinates 0.
        /// </summary>
        public static PointF_2D Empty {
            get {
                return new PointF_2D();
            }
        }

        /// <summary>
        /// Exact float equality, so points that differ only by rounding error are unequal.
        /// </summary>
        public static bool pointsAreEqual(PointF_2D p1, PointF_2D p2) {
            return p1.X == p2.X && p1.Y == p2.Y;
        }

        public override string ToString() {
            return "[" + this.X + ", " + this.Y + "]";
        }
    }

}
