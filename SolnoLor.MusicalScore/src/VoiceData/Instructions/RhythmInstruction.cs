/*
 * Represents a time signature as a fraction plus an optional printed symbol. Equality is decided
 * by the numerator and denominator read from the fraction when the instance is built. Later
 * assignments to Rhythm therefore do not change how it compares, and the symbol is never compared.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.VoiceData.Instructions {
    public class RhythmInstruction : AbstractNotationInstruction {

        public Fraction Rhythm { get; set; }

        public RhythmSymbolEnum SymbolEnum { get; set; }

        /// <summary>
        /// Parts of the fraction taken in the constructor, read only by the equality operators.
        /// </summary>
        private readonly int numerator;
        private readonly int denominator;

        public RhythmInstruction(Fraction rhythm, RhythmSymbolEnum rhythmSymbolEnum = RhythmSymbolEnum.NONE) {
            this.Rhythm = rhythm;
            this.numerator = rhythm.Numerator;
            this.denominator = rhythm.Denominator;
            this.SymbolEnum = rhythmSymbolEnum;
        }

        public RhythmInstruction(RhythmInstruction rhythmInstruction) : base(rhythmInstruction.parent) {
            this.Rhythm = rhythmInstruction.Rhythm;
            this.numerator = rhythmInstruction.numerator;
            this.denominator = rhythmInstruction.denominator;
            this.SymbolEnum = rhythmInstruction.SymbolEnum;
        }

        public static bool operator ==(RhythmInstruction rhythm1, RhythmInstruction rhythm2) {
            if (ReferenceEquals(rhythm1, rhythm2)) {
                return true;
            }

            if (ReferenceEquals(rhythm1, null) || ReferenceEquals(rhythm2, null)) {
                return false;
            }

            // A 4/4 signature shown with a symbol equals a plain 4/4 one, since only the stored
            // parts are checked.
            return rhythm1.numerator == rhythm2.numerator && rhythm1.denominator == rhythm2.denominator;
        }

        public static bool operator !=(RhythmInstruction rhythm1, RhythmInstruction rhythm2) {
            return !(rhythm1 == rhythm2);
        }

        public override string ToString() {
            return "Rhythm: " + Rhythm;
        }

        public override bool Equals(object obj) {
            return obj is RhythmInstruction && this == (RhythmInstruction)obj;
        }
        public override int GetHashCode() {
            return unchecked(this.numerator * 397 ^ this.denominator);
        }
    }
}
