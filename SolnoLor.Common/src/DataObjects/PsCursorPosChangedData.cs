/*
 * Cursor-position event data that adds key shift, search window bounds, following mode and
 * key-shift validation state to what CursorPosChangedData carries.
 */
namespace SolnoLor.Common.DataObjects {
    public class PsCursorPosChangedData : CursorPosChangedData {

        public float Keyshift;
        public Fraction SearchWindowStart;
        public Fraction SearchWindowEnd;
        public FollowingMode CurrentFollowingMode;
        public KeyShiftValidationState CurrentKeyShiftState;

        /// <summary>
        /// Passes measure, repetition, iteration, predicted position and tempo to the base
        /// constructor and keeps the other five values in public fields.
        /// </summary>
        public PsCursorPosChangedData(int currentMeasureIndex, Interfaces.IRepetition currentRepetition, int currentRepetitionIteration,
            Fraction predictedPosition, Fraction searchWindowStart, Fraction searchWindowEnd, float keyshift, float beatsPerMinute,
            FollowingMode currentFollowingMode, KeyShiftValidationState currentKeyShiftState) 
            : base(currentMeasureIndex, currentRepetition, currentRepetitionIteration, predictedPosition, beatsPerMinute) {
            this.Keyshift = keyshift;
            this.SearchWindowStart = searchWindowStart;
            this.SearchWindowEnd = searchWindowEnd;
            this.CurrentFollowingMode = currentFollowingMode;
            this.CurrentKeyShiftState = currentKeyShiftState;
        }

        /// <summary>
        /// Leaves the added fields at their default values.
        /// </summary>
        public PsCursorPosChangedData() {
        }
    }


}
