/*
 * Models a written pitch as a natural note, an octave and an accidental, and converts between that
 * form, an absolute halftone index, a fractional key number and a frequency in hertz. The
 * constructor fixes the halftone index once: note value, plus twelve per octave shifted by
 * XmlOctaveDifference, plus accidental. The frequency and key methods use the same scale, on which
 * key 57 sounds at Tuning. The MIDI variants use a scale twelve keys higher, on which key 69
 * sounds at Tuning. Transposition and enharmonic respelling step through the declared order of
 * NoteEnum members.
 */
using System;

namespace SolnoLor.Common.DataObjects {
    public class Pitch {
        private short octave;
        private NoteEnum fundamentalNote;
        /// <summary>
        /// Absolute halftone index, set only in the constructor; doEnharmonicChange keeps it and
        /// rewrites note and accidental around it.
        /// </summary>
        private int halfTone;
        private AccidentalEnum accidental = AccidentalEnum.NONE;

        /// <summary>
        /// Multiplying the base-10 logarithm of a frequency ratio by this gives the ratio in
        /// halftones: a ratio of 2 gives log10(2) * 12 / log10(2) = 12.
        /// </summary>
        private static double halftoneFactor = 12 / Math.Log10(2);

        /// <summary>
        /// Reference frequency shared by every instance and every static conversion; changing it
        /// shifts all later frequency and key results at once.
        /// </summary>
        public static float Tuning{ get; set; } = 440; // Hz
        /// <summary>
        /// Added to the octave before multiplying by 12, so octave 1 starts at (1 + 3) * 12 = 48.
        /// The MIDI offset is one octave more, which is why MIDI keys lie 12 above keys on this
        /// scale.
        /// </summary>
        static readonly short xmlOctaveDifference = 3;
        static readonly short midiOctaveDifference = 4; 

        /// <summary>
        /// Members in declared order; the transpose and enharmonic helpers step through this array
        /// by position, so that order decides which note counts as next or previous.
        /// </summary>
        public static NoteEnum[] enumValues = (NoteEnum[]) Enum.GetValues(typeof (NoteEnum));

        /// <summary>
        /// The accidental's enum value is added straight into the halftone as an offset; for octave
        /// 0 the octave part is (0 + 3) * 12 = 36.
        /// </summary>
        public Pitch(NoteEnum fundamentalNote, short octave, AccidentalEnum accidental) {
            this.fundamentalNote = fundamentalNote;
            this.octave = octave;
            this.accidental = accidental;

            // calc halftone
            halfTone = (int)fundamentalNote + (octave + xmlOctaveDifference) * 12 + (int) accidental;
        }

        /// <summary>
        /// NONE and any value not listed give an empty string.
        /// </summary>
        public static string getAccidentalAsString(AccidentalEnum accidentalValue) {
            string str = "";
            switch (accidentalValue) {
                case AccidentalEnum.DOUBLEFLAT:
                    str = "bb";
                    break;
                case AccidentalEnum.FLAT:
                    str = "b";
                    break;
                case AccidentalEnum.SHARP:
                    str = "#";
                    break;
                case AccidentalEnum.DOUBLESHARP:
                    str = "##";
                    break;
            }
            return str;
        }

        public short Octave {
            get {
                return octave;
            }
        }

        public NoteEnum FundamentalNote {
            get {
                return fundamentalNote;
            }
        }

        public AccidentalEnum Accidental {
            get {
                return accidental;
            }
        }

        public static short XmlOctaveDifference {
            get {
                return xmlOctaveDifference;
            }
        }

        public int getHalfTone() {
            return halfTone;
        }

        #region transpose

        /// <summary>
        /// Zero returns this same instance rather than a new Pitch; any non-zero factor gives a new
        /// Pitch with no accidental.
        /// </summary>
        public Pitch getTransposedPitch(int factor) {
            if (factor > 12) throw new Exception("rewrite this method to handle bigger octave changes or don't use is with bigger octave changes!");
            if (factor > 0)
                return getHigherPitchByTransposeFactor(factor);
            if (factor < 0)
                return getLowerPitchByTransposeFactor(-factor);

            return this;
        }

        /// <summary>
        /// Moves factor positions forward in enumValues; each step past the last member wraps to
        /// the start and raises the octave by one.
        /// </summary>
        private Pitch getHigherPitchByTransposeFactor(int factor) {
            int pos = Array.IndexOf(enumValues, fundamentalNote);
            short newOctave = octave;
            NoteEnum newNote;
            if (pos + factor > enumValues.Length - 1) {
                int octaveShift = 0;
                newNote = enumValues[wrapAroundCheck(pos + factor, ref octaveShift, enumValues.Length)];
                newOctave += (short)octaveShift;
            } else {
                newNote = enumValues[pos + factor];
            }


            Pitch transposed = new Pitch(newNote, newOctave, AccidentalEnum.NONE);

            return transposed;
        }


        /// <summary>
        /// Mirror of the upward case: steps back factor positions, each wrap from the first
        /// member to the end lowering the octave by one.
        /// </summary>
        private Pitch getLowerPitchByTransposeFactor(int factor) {
            int pos = Array.IndexOf(enumValues, fundamentalNote);
            short newOctave = octave;
            NoteEnum newNote;
            if (pos - factor < 0) {
                int octaveShift = 0;
                newNote = enumValues[wrapAroundCheck(pos - factor, ref octaveShift, enumValues.Length)];
                newOctave += (short)octaveShift;
            } else {
                newNote = enumValues[pos - factor];
            }


            Pitch transposed = new Pitch(newNote, newOctave, AccidentalEnum.NONE);

            return transposed;

        }

        /// <summary>
        /// Works within one octave: it adds note value, accidental and transpose, ignores
        /// pitch.octave, and folds the sum into 0..11 while octaveChange counts the folds. A sum of
        /// 14 returns 2 with octaveChange 1; a sum of -1 returns 11 with octaveChange -1.
        /// </summary>
        public static int calculateTransposedHalfTone(Pitch pitch, int transpose, out int octaveChange) {
            octaveChange = 0;
            int limit = 12;

            int newHalfTone = (int)pitch.fundamentalNote + (int)pitch.accidental + transpose;

            newHalfTone = wrapAroundCheck(newHalfTone, ref octaveChange, limit);

            return newHalfTone;
        }

        /// <summary>
        /// Steps value by limit until it lies in 0..limit-1, changing overflow by one per step.
        /// overflow is adjusted, not reset, so the caller sets its starting value. limit must be
        /// positive, or the upper loop never ends for non-negative values.
        /// </summary>
        public static int wrapAroundCheck(int value, ref int overflow, int limit) {
            while (value < 0) {
                value += limit;
                overflow--;
            }
            while (value >= limit) {
                value -= limit;
                overflow++;
            }

            return value;
        }


        /// <summary>
        /// Each octave doubles the frequency and each halftone away from note value 9 scales it by
        /// 2^(1/12). So note value 9 in octave 1 without accidental gives exactly Tuning, the same
        /// point as key 57 in calcFractionalKey.
        /// </summary>
        public static float calcFrequency(Pitch pitch) {
            // 9 = ABC...
            int actualOctave = pitch.octave - 1;
            int actualNoteKeyDifference = (int)pitch.fundamentalNote - 9 + (int)pitch.accidental;

            float freq = (float)(Tuning * Math.Pow(2, actualOctave) * Math.Pow(2, actualNoteKeyDifference / 12d));

            return freq;
        }

        /// <summary>
        /// Key 57 gives Tuning, and key 69 gives twice Tuning, since 12 keys make one octave.
        /// </summary>
        public static float calcFrequency(float fractionalKey) {
            float freq = (float)(Tuning * Math.Pow(2, (fractionalKey - 57) / 12f));
            return freq;
        }

        /// <summary>
        /// Inverse of calcFrequency(float) on the constructor's scale; with Tuning 440, 880 Hz
        /// gives 12 + 57 = 69. Zero or negative frequencies give negative infinity or NaN from the
        /// logarithm.
        /// </summary>
        public static float calcFractionalKey(float frequency) {
            float key = (float)(Math.Log10(frequency / Tuning) * halftoneFactor + 57);
            return key;
        }

        /// <summary>
        /// Same curve as calcFrequency(float) shifted by 12 keys, so key 69 gives Tuning.
        /// </summary>
        public static float calcFrequencyFromMidiKey(float fractionalMidiKey) {
            float freq = (float)(Tuning * Math.Pow(2, (fractionalMidiKey - 69) / 12f));
            return freq;
        }

        /// <summary>
        /// Inverse of calcFrequencyFromMidiKey; Tuning itself gives 69.
        /// </summary>
        public static float calcFractionalMidiKey(float frequency) {
            float key = (float)(Math.Log10(frequency / Tuning) * halftoneFactor + 69);
            return key;
        }


        /// <summary>
        /// Adding 0.5 before the integer cast rounds a positive key to the nearest halftone. With
        /// Tuning 440, 440 Hz gives key 57.5, octave floor(57.5 / 12) - 3 = 1 and remainder 57 % 12
        /// = 9, which is the Pitch that calcFrequency maps back to 440 Hz.
        /// </summary>
        public static Pitch getPitch(float frequency) {
            float key = calcFractionalKey(frequency) + 0.5f;

            int octave = (int)Math.Floor(key / 12) - xmlOctaveDifference;
            int addHalftones = (int)key % 12;

            NoteEnum baseNote = (NoteEnum)addHalftones;
            AccidentalEnum accidental = AccidentalEnum.NONE;

            // A remainder that is not one of the natural notes A to G is spelled as the value one
            // below with SHARP, so this lookup only ever yields NONE or SHARP.
            if (!(baseNote.Equals(NoteEnum.A) || baseNote.Equals(NoteEnum.B) || baseNote.Equals(NoteEnum.C) || baseNote.Equals(NoteEnum.D) || baseNote.Equals(NoteEnum.E) || baseNote.Equals(NoteEnum.F) || baseNote.Equals(NoteEnum.G))) {
                baseNote = (NoteEnum)(addHalftones - 1);
                accidental = AccidentalEnum.SHARP;
            }

            return new Pitch(baseNote, (short)octave, accidental);
        }


        /// <summary>
        /// Reads the integer as a MIDI key with a four-octave offset: key 69 gives octave floor(69
        /// / 12) - 4 = 1 and remainder 9, the same Pitch as 440 Hz at Tuning 440.
        /// </summary>
        public static Pitch getPitch(int midiHalftone) {

            int octave = (int)Math.Floor(midiHalftone / (float)12) - midiOctaveDifference;
            int addHalftones = midiHalftone % 12;

            NoteEnum baseNote = (NoteEnum)addHalftones;
            AccidentalEnum accidental = AccidentalEnum.NONE;

            if (!(baseNote.Equals(NoteEnum.A) || baseNote.Equals(NoteEnum.B) || baseNote.Equals(NoteEnum.C) || baseNote.Equals(NoteEnum.D) || baseNote.Equals(NoteEnum.E) || baseNote.Equals(NoteEnum.F) || baseNote.Equals(NoteEnum.G))) {
                baseNote = (NoteEnum)(addHalftones - 1);
                accidental = AccidentalEnum.SHARP;
            }

            return new Pitch(baseNote, (short)octave, accidental);
        }

        /// <summary>
        /// Linear search for the member's position, then the following member, wrapping from the
        /// last back to the first.
        /// </summary>
        private NoteEnum getNextFundamentalNote(NoteEnum fundamental) {
            int index = 0;
            for (; index < enumValues.Length; index++) {
                NoteEnum iter = enumValues[index];
                if (iter == fundamental) break;
            }
            index++;
            index = index % enumValues.Length;
            return enumValues[index];
        }

        /// <summary>
        /// Previous member in declared order, wrapping from the first to the last.
        /// </summary>
        private NoteEnum getPreviousFundamentalNote(NoteEnum fundamental) {
            int index = 0;
            for (; index < enumValues.Length; index++) {
                NoteEnum iter = enumValues[index];
                if (iter == fundamental) break;
            }
            index--;
            if (index < 0) index += enumValues.Length;
            return enumValues[index];
        }

        /// <summary>
        /// Respells this instance in place and keeps halfTone. Flats move to the previous member
        /// and sharps to the next. The new accidental is halfTone minus the new note's halftone in
        /// its octave, which moves by one when the step wraps past B or C. NONE is left as it is.
        /// Equality reads note and accidental, so the changed pitch no longer equals pitches it
        /// matched before.
        /// </summary>
        public void doEnharmonicChange() {
            switch (accidental) {
                case AccidentalEnum.DOUBLEFLAT:
                case AccidentalEnum.FLAT:
                    fundamentalNote = getPreviousFundamentalNote(fundamentalNote);
                    if (fundamentalNote == enumValues[enumValues.Length - 1]) octave--;
                    accidental = (AccidentalEnum)(halfTone - ((int)fundamentalNote + (octave + xmlOctaveDifference) * 12));
                    break;
                case AccidentalEnum.SHARP:
                case AccidentalEnum.DOUBLESHARP:
                    fundamentalNote = getNextFundamentalNote(fundamentalNote);
                    if (fundamentalNote == enumValues[0]) octave++;
                    accidental = (AccidentalEnum)(halfTone - ((int)fundamentalNote + (octave + xmlOctaveDifference) * 12));
                    break;

            }
        }

        /// <summary>
        /// For non-negative input the remainder lies in 0..11; a value that is not a natural note
        /// is replaced by the one above.
        /// </summary>
        public static NoteEnum ceiling(int halftone) {
            halftone %= 12;


            NoteEnum n = (NoteEnum)halftone;

            if (!(n.Equals(NoteEnum.A) || n.Equals(NoteEnum.B) || n.Equals(NoteEnum.C) || n.Equals(NoteEnum.D) || n.Equals(NoteEnum.E) || n.Equals(NoteEnum.F) || n.Equals(NoteEnum.G))) {
                n = (NoteEnum)(halftone + 1);
            }

            return n;
        }

        /// <summary>
        /// Counterpart of ceiling that takes the value one below a non-natural note.
        /// </summary>
        public static NoteEnum floor(int halftone) {
            halftone %= 12;


            NoteEnum n = (NoteEnum)halftone;

            if (!(n.Equals(NoteEnum.A) || n.Equals(NoteEnum.B) || n.Equals(NoteEnum.C) || n.Equals(NoteEnum.D) || n.Equals(NoteEnum.E) || n.Equals(NoteEnum.F) || n.Equals(NoteEnum.G))) {
                n = (NoteEnum)(halftone - 1);
            }

            return n;
        }

        #endregion

        public override string ToString() {
            return "Note: " + fundamentalNote.ToString() + ", octave: " + octave.ToString() + ", alter: " + accidental.ToString();
        }

        /// <summary>
        /// Compares note, octave and accidental only, so two spellings of one sound, such as before
        /// and after doEnharmonicChange, are unequal.
        /// </summary>
        public static bool operator ==(Pitch p1, Pitch p2) {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(p1, p2)) {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)p1 == null) || ((object)p2 == null)) {
                return false;
            }
            // Return true if the fields match:
            return (p1.FundamentalNote == p2.FundamentalNote) && (p1.Octave == p2.Octave) && (p1.Accidental == p2.Accidental);
        }

        public static bool operator !=(Pitch p1, Pitch p2) {
            return !(p1 == p2);
        }

        /// <summary>
        /// A non-Pitch argument, including null, gives false; otherwise the field comparison in
        /// operator == decides.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is Pitch)
                return this == (Pitch)obj;
            return false;
        }

        public override int GetHashCode() {
            return ((int)fundamentalNote * 31 + octave) * 31 + (int)accidental;
        }
    }

}
