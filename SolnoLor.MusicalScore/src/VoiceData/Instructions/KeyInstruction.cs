/*
 * Represents a key signature as a signed count of accidentals, positive for sharps and negative
 * for flats, together with a major or minor mode. That count drives the other methods: it selects
 * how many entries to take from the fixed sharp or flat order tables, which gives the list of
 * altered notes and decides whether a given pitch is raised or lowered. The count and mode
 * together select the tonic pitch. Two instructions are equal when count and mode match, whatever
 * staff entry they belong to.
 */
using SolnoLor.Common.DataObjects;
using System;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData.Instructions {

    public class KeyInstruction : AbstractNotationInstruction {

        /// <summary>
        /// Signed accidental count; the table-based methods expect a value from -7 to 7, since each
        /// order table holds seven notes.
        /// </summary>
        public short Key { get; set; }

        public KeyEnum Mode { get; set; }

        /// <summary>
        /// Creates a key with no parent staff entry; the defaults give zero accidentals and mode
        /// none.
        /// </summary>
        public KeyInstruction(short key = 0, KeyEnum mode = KeyEnum.none) {
            Key = key;
            Mode = mode;
        }

        public KeyInstruction(SourceStaffEntry parent, short key, KeyEnum mode) : base(parent) {
            Key = key;
            Mode = mode;
        }

        public KeyInstruction(KeyInstruction keyInstruction) : this(keyInstruction.parent, keyInstruction.Key, keyInstruction.Mode) {
            this.Key = keyInstruction.Key;
            this.Mode = keyInstruction.Mode;
        }

        /// <summary>
        /// Takes the first Key entries of the sharp order, or the first -Key entries of the flat
        /// order, so Key 3 yields F, C, G and Key -2 yields B, E; Key 0 yields an empty list.
        /// </summary>
        public List<NoteEnum> getFundamentalNotesOfAccidentals() {
            List<NoteEnum> accidentals = new List<NoteEnum>();
            if (Key > 0) {
                for (int i = 0; i < Key; i++) {
                    accidentals.Add(sharpPositionList[i]);
                }
            } else if (Key < 0) {
                for (int i = 0; i < -Key; i++) {
                    accidentals.Add(flatPositionList[i]);
                }
            }
            return accidentals;
        }

        public AccidentalEnum getAlterationForPitch(Pitch pitch) {
            // A note is altered when its position in the sharp or flat order is below the
            // accidental count: with Key 2, C sits at index 1 and returns SHARP, while G at index
            // 2 returns NONE.
            if (Key > 0 && Array.IndexOf(sharpPositionList, pitch.FundamentalNote) < Key) {
                return AccidentalEnum.SHARP;
            } else if (Key < 0 && Array.IndexOf(flatPositionList, pitch.FundamentalNote) < Math.Abs(Key)) {
                return AccidentalEnum.FLAT;
            } else {
                return AccidentalEnum.NONE;
            }
        }

        /// <summary>
        /// Returns the Pitch which serves as the Root of the current key instruction.
        /// This assumes the lowest Octave is 0.
        /// If the key is out of range, null is returned.
        /// </summary>
        public Pitch getRootPitch() {
            // Each count maps to a major tonic and, for minor, the tonic a minor third lower, so
            // Key 3 gives A in major and F sharp in minor; any mode other than minor takes the
            // major branch.
            switch (Key) {
                case -7:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.A, 0, AccidentalEnum.FLAT);

                    return new Pitch(NoteEnum.C, 0, AccidentalEnum.FLAT);

                case -6:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.E, 0, AccidentalEnum.FLAT);

                    return new Pitch(NoteEnum.G, 0, AccidentalEnum.FLAT);

                case -5:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.B, 0, AccidentalEnum.FLAT);

                    return new Pitch(NoteEnum.D, 0, AccidentalEnum.FLAT);

                case -4:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.F, 0, AccidentalEnum.NONE);

                    return new Pitch(NoteEnum.A, 0, AccidentalEnum.FLAT);

                case -3:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.C, 0, AccidentalEnum.NONE);

                    return new Pitch(NoteEnum.E, 0, AccidentalEnum.FLAT);

                case -2:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.G, 0, AccidentalEnum.NONE);

                    return new Pitch(NoteEnum.B, 0, AccidentalEnum.FLAT);

                case -1:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.D, 0, AccidentalEnum.NONE);

                    return new Pitch(NoteEnum.F, 0, AccidentalEnum.NONE);

                case 0:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.A, 0, AccidentalEnum.NONE);

                    return new Pitch(NoteEnum.C, 0, AccidentalEnum.NONE);

                case 1:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.E, 0, AccidentalEnum.NONE);

                    return new Pitch(NoteEnum.G, 0, AccidentalEnum.NONE);

                case 2:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.B, 0, AccidentalEnum.NONE);

                    return new Pitch(NoteEnum.D, 0, AccidentalEnum.NONE);

                case 3:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.F, 0, AccidentalEnum.SHARP);

                    return new Pitch(NoteEnum.A, 0, AccidentalEnum.NONE);

                case 4:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.C, 0, AccidentalEnum.SHARP);

                    return new Pitch(NoteEnum.E, 0, AccidentalEnum.NONE);

                case 5:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.G, 0, AccidentalEnum.SHARP);

                    return new Pitch(NoteEnum.B, 0, AccidentalEnum.NONE);

                case 6:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.D, 0, AccidentalEnum.SHARP);

                    return new Pitch(NoteEnum.F, 0, AccidentalEnum.SHARP);

                case 7:
                    if (Mode == KeyEnum.minor)
                        return new Pitch(NoteEnum.A, 0, AccidentalEnum.SHARP);

                    return new Pitch(NoteEnum.C, 0, AccidentalEnum.SHARP);

                default:
                    return null;
            }
        }

        public override string ToString() {
            // Key and mode are joined with no separator, so Key 2 in major prints as "Key:
            // 2major".
            return "Key: " + this.Key.ToString() + Mode.ToString();
        }

        public static bool operator ==(KeyInstruction key1, KeyInstruction key2) {
            if (ReferenceEquals(key1, key2)) {
                return true;
            }

            if (ReferenceEquals(key1, null) || ReferenceEquals(key2, null)) {
                return false;
            }
            // Equality looks only at accidental count and mode; the parent staff entry is not
            // compared.
            return key1.Key == key2.Key && key1.Mode == key2.Mode;
        }

        public static bool operator !=(KeyInstruction key1, KeyInstruction key2) {
            return !(key1 == key2);
        }

        /// <summary>
        /// Static form of getFundamentalNotesOfAccidentals that reads the count from the given
        /// instruction, with the same order and range; a null instruction throws when Key is read.
        /// </summary>
        public static List<NoteEnum> getNoteEnumList(KeyInstruction instruction) {
            var noteEnumList = new List<NoteEnum>();
            if (instruction.Key > 0)
                for (var i = 0; i < instruction.Key; i++) {
                    noteEnumList.Add(sharpPositionList[i]);
                }

            if (instruction.Key < 0)
                for (var i = 0; i < Math.Abs(instruction.Key); i++) {
                    noteEnumList.Add(flatPositionList[i]);
                }

            return noteEnumList;
        }

        public static List<KeyInstruction> getAllPossibleMajorKeyInstructions() {
            List<KeyInstruction> ret = new List<KeyInstruction>();
            // The loop runs while i is at most 7, producing major keys for counts -7 through 7 in
            // ascending order, fifteen in all.
            for (short i = -7; i <= 7; i++) {
                KeyInstruction keyInstruction = new KeyInstruction(i, KeyEnum.major);
                ret.Add(keyInstruction);
            }
            return ret;
        }

        /// <summary>
        /// Pairs a note name with a half-tone number in public fields.
        /// </summary>
        public class NoteEnumToHalfToneLink
        {
            public NoteEnum Note;
            public int HalfTone;
            public NoteEnumToHalfToneLink(NoteEnum note, int halftone)
            {
                Note = note;
                HalfTone = halftone;
            }
        }

        /// <summary>
        /// Order in which sharps are added to a key signature; the note at index i is sharpened
        /// once the count exceeds i.
        /// </summary>
        private static readonly NoteEnum[] sharpPositionList = new[]
            {NoteEnum.F, NoteEnum.C, NoteEnum.G, NoteEnum.D, NoteEnum.A, NoteEnum.E, NoteEnum.B};

        /// <summary>
        /// Flat order, the sharp order reversed; used the same way for negative counts.
        /// </summary>
        private static readonly NoteEnum[] flatPositionList = new[]
            {NoteEnum.B, NoteEnum.E, NoteEnum.A, NoteEnum.D, NoteEnum.G, NoteEnum.C, NoteEnum.F};

        public override bool Equals(object obj) {
            // Delegates to the overloaded == so Equals and the operator agree; objects that are
            // not KeyInstruction are never equal.
            return obj is KeyInstruction && this == (KeyInstruction)obj;
        }
        public override int GetHashCode() {
            return unchecked(((int)Key * 397) ^ Mode.GetHashCode());
        }
    }
}
