/*
 * Record of a pause with its own span and notes, plus a pair holding net and gross practised time.
 */
using System;

namespace SolnoLor.Common.DataObjects {
    public class Interruption {
        public string Id { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Notes { get; set; }

    }

    public class PracticedTime {
        public double Net { get; set; }
        public double Gross { get; set; }
    }
}
