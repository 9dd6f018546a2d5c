/*
 * Carries the cursor state handed along when the position changes: measure index, the active
 * repetition and its iteration, a predicted position and the tempo. All fields are public and
 * mutable.
 */
using SolnoLor.Common.Interfaces;

namespace SolnoLor.Common.DataObjects
{
    public class CursorPosChangedData
    {
        public int CurrentMeasureIndex;
        public IRepetition CurrentRepetition;
        public int CurrentRepetitionIteration;
        public Fraction PredictedPosition;
        public float CurrentBpm;
        /// <summary>
        /// Neither constructor sets this, so it stays false unless a caller assigns it.
        /// </summary>
        public bool ResetOccurred = false;

        public CursorPosChangedData(int currentMeasureIndex, IRepetition currentRepetition, int currentRepetitionIteration, Fraction predictedPosition, float beatsPerMinute)
        {

            CurrentMeasureIndex = currentMeasureIndex;
            CurrentRepetition = currentRepetition;
            CurrentRepetitionIteration = currentRepetitionIteration;
            PredictedPosition = predictedPosition;
            CurrentBpm = beatsPerMinute;
        }
        public CursorPosChangedData() {}
    }
}
