using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.Common.DataObjects;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing;
using SolnoLor.MusicalScore.Interfaces;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring
{
    /// <summary>
    /// Event handler for every iteration of the calculation. Multiple newly evaluated notes
    /// are provided per iteration.
    /// </summary>
    public delegate void IpmCalculationIterationFinished(List<IIpmTone> newlyEvaluatedNotes, Fraction currentSheetPosition);
}
