/*
 * Holds a low and a high Pitch; the constructor sets both and checks neither null nor order, so
 * callers keep low below high themselves.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.DataObjects {
    /// <summary>
    /// This is just a "helper" class for easy storage/access of a low and a high pitch.
    /// </summary>
    public class ToneRange {
        public ToneRange(
            Pitch low,
            Pitch high) {
            this.Low = low;
            this.High = high;
        }

        public Pitch Low {
            get; set;
        }

        public Pitch High {
            get; set;
        }
    }
}
