/*
 * Holds one chord degree change (its number, accidental and kind: add, alter or subtract), which
 * calculateChordText renders after the chord suffix.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.VoiceData
{
    public class Degree
    {
        public int Value { get; set; }
        public AccidentalEnum Alteration { get; set; }
        public ChordDegreeText Text { get; set; }

        public Degree(int value, AccidentalEnum alteration, ChordDegreeText text)
        {
            Value = value;
            Alteration = alteration;
            Text = text;
        }
    }
}
