/*
 * Transposes pitches and key signatures by a number of semitones and names the transposed keys.
 * The three methods share keyMapping, whose index is a major key's semitone offset from C and
 * whose value is the matching KeyInstruction.Key, so transposing a key is index arithmetic modulo
 * 12. transposePitch reads the Key to choose sharp or flat spelling, and transposeKey overwrites
 * the Key of the instruction it receives, so callers transpose a copied key first and then the
 * pitches.
 */
using System;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore
{
    public class TransposeCalculator : ITransposeCalculator
    {
        /// <summary>
        /// Index 2 holds 2, which getTransposedKeyString names D, and index 1 holds -5 (D flat);
        /// each value from -5 to 6 appears once, so a Key maps back to a single index.
        /// </summary>
        private static readonly short[] keyMapping = { 0, -5, 2, -3, 4, -1, 6, 1, -4, 3, -2, 5 };

        /// <summary>
        /// Transposes a pitch a defined number of (half)tone(s)
        /// </summary>
        /// <param name="pitch">Pitch to be transposed</param>
        /// <param name="currentKeyInstruction">Key instruction of the staff entry containing the pitch</param>
        /// <param name="halftones">Number of half tones to transpose by</param>
        /// <returns></returns>
        public Pitch transposePitch(Pitch pitch, KeyInstruction currentKeyInstruction, int halftones)
        {
            var octaveShift = 0; //<! Required change in octave (number)
            var noteEnum = NoteEnum.C; //<! Note letter of new pitch
            short newOctave = 0; //<! Octave of new pitch
            var accidentalEnum = AccidentalEnum.NONE; //<! Required accidental

            //Calculate the new half tone value of the pitch
            var newVal = Pitch.calculateTransposedHalfTone(pitch, halftones, out octaveShift);

            //Check for fast enum assignment
            for (var i = 0; i < Pitch.enumValues.Length; ++i)
            {
                int val = (int)Pitch.enumValues[i];
                if (val == newVal)
                {
                    var index = i;
                    noteEnum = Pitch.enumValues[index];
                    newOctave = (short)(pitch.Octave + octaveShift);
                    accidentalEnum = AccidentalEnum.NONE;
                    return new Pitch(noteEnum, newOctave, accidentalEnum);
                }
                if (val > newVal) break;
            }

            //Check for non-fast assignment
            for (var i = 0; i < Pitch.enumValues.Length; ++i)
            {
                var val = (int)Pitch.enumValues[i];
                if (val > newVal)
                {
                    var index = i;
                    // Stepping back one letter gives sharp spelling. It is used when the source
                    // pitch has a positive accidental, or has none in a key with Key >= 0;
                    // otherwise the letter above gives flat spelling. E.g. with neighbouring
                    // letter values 5 and 7 and newVal 6, sharp spelling gives 6 - 5 = 1 and flat
                    // spelling gives 6 - 7 = -1.
                    if ((int)pitch.Accidental > 0 || (pitch.Accidental == AccidentalEnum.NONE && currentKeyInstruction.Key >= 0))
                    {
                        --index;
                    }

                    // Stepping back from index 0 wraps to the last letter an octave lower: the
                    // index gains 7, newVal gains 12 so the accidental is still measured from that
                    // letter, and octaveShift drops by one. The next loop mirrors this upward,
                    // keeping the index within 0 to 6.
                    while (index < 0)
                    {
                        index += 7;
                        newVal += 12;
                        octaveShift--;
                    }
                    while (index >= 7)
                    {
                        index -= 7;
                        newVal -= 12;
                        octaveShift++;
                    }
                    noteEnum = Pitch.enumValues[index];
                    // The leftover distance from the letter is cast straight to AccidentalEnum,
                    // which relies on that enum's integers being semitone offsets.
                    accidentalEnum = (AccidentalEnum)(newVal - (int)noteEnum);
                    newOctave = (short)(pitch.Octave + octaveShift);
                    break;
                }
            }
            // If no letter value exceeds newVal, neither loop assigns, and the result keeps the
            // initial C, octave 0, with no accidental.
            var transposedPitch = new Pitch(noteEnum, newOctave, accidentalEnum);
            return transposedPitch;
        }

        /// <summary>
        /// Finds the index of the current Key, adds transpose, wraps the result into 0 to 11 and
        /// overwrites keyInstruction.Key. E.g. Key 2 sits at index 2; transposing by -5 gives -3,
        /// which wraps to 9, so Key becomes 3. A Key not in the table leaves j at 12, which wraps
        /// like index 0.
        /// </summary>
        public void transposeKey(ref KeyInstruction keyInstruction, int transpose)
        {
            var j = 0;
            short key = 0;
            for (j=0; j<keyMapping.Length; j++)
            {
                key = keyMapping[j];
                if (key == keyInstruction.Key)
                {
                    break;
                }
            }
            var transposedKey = j + transpose;
            while (transposedKey >= 12)
            {
                transposedKey -= 12;
            }
            while (transposedKey < 0)
            {
                transposedKey += 12;
            }
            keyInstruction.Key = keyMapping[transposedKey];
        }

        public string getTransposedKeyString(KeyInstruction keyInstruction, int halftone)
        {
            var keyEnum = keyInstruction.Mode;
            var transposedKeyString = string.Empty;
            var index = Array.IndexOf(keyMapping, keyInstruction.Key);
            // Array.IndexOf gives -1 for an unknown Key. div adds enough octaves to make the sum
            // non-negative, because C# % keeps the sign of the dividend. For index 1 with halftone
            // -15, the sum is -14; -14 / 12 truncates to -1, so div is 2, and (-14 + 24) % 12 =
            // 10, which selects -2 (B flat).
            var div = Math.Abs((index + halftone) / 12) + 1;
            var transposedKey = keyMapping[(index + halftone + (12 * div)) % 12];
            var majKeyText = string.Empty;
            var minKeyText = string.Empty;
            // Mode none fills both names so they can be joined below; any other mode matches
            // neither block and returns an empty string.
            if (keyEnum == KeyEnum.major || keyEnum == KeyEnum.none)
            {
                switch (transposedKey)
                {
                    case 0:
                        majKeyText = "C";
                        break;
                    case -5:
                        majKeyText = GalmeTix.Resources.keySignatures_strings.MajorKeys_DFlat;
                        break;
                    case 2:
                        majKeyText = "D";
                        break;
                    case -3:
                        majKeyText = GalmeTix.Resources.keySignatures_strings.MajorKeys_EFlat;
                        break;
                    case 4:
                        majKeyText = "E";
                        break;
                    case -1:
                        majKeyText = "F";
                        break;
                    case 6:
                        majKeyText = GalmeTix.Resources.keySignatures_strings.MajorKeys_FSharp;
                        break;
                    case 1:
                        majKeyText = "G";
                        break;
                    case -4:
                        majKeyText = GalmeTix.Resources.keySignatures_strings.MajorKeys_AFlat;
                        break;
                    case 3:
                        majKeyText = "A";
                        break;
                    case -2:
                        majKeyText = GalmeTix.Resources.keySignatures_strings.MajorKeys_BFlat;
                        break;
                    case 5:
                        majKeyText = GalmeTix.Resources.keySignatures_strings.MajorKeys_B;
                        break;
                }
                transposedKeyString = majKeyText;
            }
            // Minor names use the same Key value, e.g. 0 gives MinorKeys_a where the major block
            // gives C.
            if (keyEnum == KeyEnum.minor || keyEnum == KeyEnum.none)
            {
                switch (transposedKey)
                {
                    case 0:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_a;
                        break;
                    case -5:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_bFlat;
                        break;
                    case 2:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_b;
                        break;
                    case -3:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_c;
                        break;
                    case 4:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_cSharp;
                        break;
                    case -1:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_d;
                        break;
                    case 6:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_dSharp;
                        break;
                    case 1:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_e;
                        break;
                    case -4:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_f;
                        break;
                    case 3:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_fSharp;
                        break;
                    case -2:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_g;
                        break;
                    case 5:
                        minKeyText = GalmeTix.Resources.keySignatures_strings.MinorKeys_gSharp;
                        break;
                }
                transposedKeyString = minKeyText;
            }
            if (keyEnum == KeyEnum.none)
            {
                transposedKeyString = majKeyText + "/" + minKeyText;
            }
            return transposedKeyString;
        }
    }
}
