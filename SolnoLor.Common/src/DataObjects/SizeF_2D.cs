/*
 * Float width and height value with an aspect ratio and two text forms.
 */
using System;

namespace SolnoLor.Common.DataObjects {
    public struct SizeF_2D {
        public float Width;
        public float Height;

        public SizeF_2D(float width = 0, float height = 0) {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Width divided by height, such as 16 / 9 = 1.78; a zero height gives infinity or NaN from
        /// float division, not an exception.
        /// </summary>
        public float AspectRatio {
            get {
                return this.Width / this.Height;
            }
        }

        public override string ToString() {
            return string.Format("[W={0}, H={1}]", Width, Height);
        }

        public string toString(int DecimalPlaces) {
            return string.Format("[W={0}, H={1}]", Math.Round(Width, DecimalPlaces), Math.Round(Height, DecimalPlaces));
        }
    }
}
