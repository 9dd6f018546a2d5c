/*
 * Float rectangle value stored as corner position plus width and height, with point and size views
 * and two text forms.
 */
using System;

namespace SolnoLor.Common.DataObjects {
    public struct RectangleF_2D {
        public RectangleF_2D(float x, float y, float width, float height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;

        }

        public float X;
        public float Y;
        public float Width;
        public float Height;


        public static RectangleF_2D createFromLocationAndSize(PointF_2D location, SizeF_2D size) {
            return new RectangleF_2D(location.X, location.Y, size.Width, size.Height);
        }

        /// <summary>
        /// Builds a new point on every read, so changing the returned value leaves the rectangle as
        /// it was.
        /// </summary>
        public PointF_2D Location {
            get {
                return new PointF_2D(X, Y);
            }
        }

        public SizeF_2D Size {
            get {
                return new SizeF_2D(Width, Height);
            }
        }


        public override string ToString() {
            return string.Format("[X={0}, Y={1}, W={2}, H={3}]", X, Y, Width, Height);
        }

        /// <summary>
        /// Rounds each field to DecimalPlaces before formatting, so an X of 1.23456 with 2 prints
        /// as 1.23.
        /// </summary>
        public string toString(int DecimalPlaces) {
            return string.Format("[X={0}, Y={1}, W={2}, H={3}]", Math.Round(X, DecimalPlaces), Math.Round(Y, DecimalPlaces), Math.Round(Width, DecimalPlaces), Math.Round(Height, DecimalPlaces));
        }
    }

}
