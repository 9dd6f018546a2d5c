/*
 * Declares a callback pairing a ground-truth note with its nearest detected note, plus a struct
 * holding per-note score components.
 */
using SolnoLor.Common.Logging;
using MathNet.Numerics.Statistics;

namespace AudioAnalysis.Algorithms.MonophonicPitchDetection
{
    public delegate void GroundTruthNoteEvaluated(MonophonicTimedPitch completedNote, DetectedNote nearest);

    public struct DetectedNoteScoreData
    {
        public float PitchDiffScoreUnweighted;
        public float LengthScoreUnweighted;
        public float BeginScoreUnweighted;
        public float TotalScore;
    }
}
