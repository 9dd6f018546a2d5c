/*
 * Colour value with four byte channels, value equality over all four, and a set of predefined
 * colours. The three-channel constructor makes a fully opaque colour.
 */
namespace SolnoLor.Common.DataObjects {
    public struct PSColor {
        public byte alpha;
        public byte red;
        public byte green;
        public byte blue;

        public PSColor(byte alpha, byte red, byte green, byte blue) {
            this.alpha = alpha;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        public PSColor(byte red, byte green, byte blue) {
            this.alpha = 255;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        /// <summary>
        /// Returns a new value with only alpha replaced; the source is passed by value and stays
        /// unchanged.
        /// </summary>
        public static PSColor cloneWithAdaptedAlpha(PSColor source, byte alpha) {
            return new PSColor(alpha, source.red, source.green, source.blue);
        }

        /// <summary>
        /// The outcome depends only on the four channel bytes: PSColor.Red equals new PSColor(240,
        /// 20, 20), and the same colour with another alpha does not.
        /// </summary>
        public static bool operator ==(PSColor p1, PSColor p2) {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(p1, p2)) {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)p1 == null) || ((object)p2 == null)) {
                return false;
            }
            // Return true if the fields match:
            return (p1.green == p2.green)
                && (p1.red == p2.red)
                && (p1.blue == p2.blue)
                && (p1.alpha == p2.alpha);
        }

        public static bool operator !=(PSColor p1, PSColor p2) {
            return !(p1 == p2);
        }

        /// <summary>
        /// A non-PSColor argument, including null, gives false.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is PSColor)
                return this == (PSColor)obj;
            return false;
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        /// <summary>
        /// All predefined colours use the three-channel constructor, so each has alpha 255; they
        /// are public static fields.
        /// </summary>
        public static PSColor White = new PSColor(255, 255, 255);
        public static PSColor Black = new PSColor(0, 0, 0);
        public static PSColor DeepSkyBlue = new PSColor(0, 191, 255);
        public static PSColor Green = new PSColor(20, 160, 20);
        public static PSColor Magenta = new PSColor(255, 0, 255);
        public static PSColor Orange = new PSColor(255, 128, 0);
        public static PSColor Red = new PSColor(240, 20, 20);
        public static PSColor DarkBlue = new PSColor(0, 0, 140);
        public static PSColor BackgroundColorIOS = new PSColor(242, 238, 232);
    }
}
