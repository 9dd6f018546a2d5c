using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// An octave shift still open while measures are created, with the absolute time span it
    /// covers; a null end leaves it open to the end of the piece.
    /// </summary>
    public class OctaveShiftParams
    {
        public OctaveShiftParams(OctaveShift openOctaveShift, Fraction absoluteStartTimestamp, Fraction absoluteEndTimestamp)
        {
            GetOpenOctaveShift = openOctaveShift;
            GetAbsoluteStartTimestamp = absoluteStartTimestamp;
            GetAbsoluteEndTimestamp = absoluteEndTimestamp;
        }

        public OctaveShift GetOpenOctaveShift { get; }
        public Fraction GetAbsoluteStartTimestamp { get; }
        public Fraction GetAbsoluteEndTimestamp { get; }
    }
}
