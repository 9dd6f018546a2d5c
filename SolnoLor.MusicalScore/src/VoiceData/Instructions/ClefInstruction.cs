/*
 * Describes a clef by type, staff line and octave offset, and derives from them a reference pitch
 * and a vertical reference position. The derived values are computed once in the constructor, so
 * changing ClefType, Line or OctaveOffset later through their setters leaves ClefPitch and
 * ReferenceCyPosition unchanged. Equality compares the derived pitch and the line. Static helpers
 * pick a default clef per MIDI instrument, list a fixed set of selectable clefs and tell which
 * clef types the constructor can handle.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;

namespace SolnoLor.MusicalScore.VoiceData.Instructions
{
    public class ClefInstruction : AbstractNotationInstruction
    {
        public ClefEnum ClefType { get; set; } = ClefEnum.G;

        // Used as the position of the clef symbol on a staff, where 1 is the bottommost line at the A/F point of a G/F clef, and 5 is the top-most line
        public int Line { get; set; } = 2;

        //default value
        public int OctaveOffset { get; set; } = 0;

        /// <summary>
        /// The three inputs are assigned before calcParameters because it reads them. A ClefEnum
        /// other than G, F, C or percussion makes calcParameters throw ArgumentOutOfRangeException,
        /// so the constructor fails for any type that isSupportedClef rejects.
        /// </summary>
        public ClefInstruction(ClefEnum clefType = ClefEnum.G, int octaveOffset = 0, int line = 2)
        {
            Line = line;
            ClefType = clefType;
            OctaveOffset = octaveOffset;
            calcParameters();
        }

        public Pitch ClefPitch { get; set; }

        public float ReferenceCyPosition { get; set; }

        public static bool operator ==(ClefInstruction clef1, ClefInstruction clef2)
        {
            if (ReferenceEquals(clef1, clef2))
            {
                return true;
            }

            if (ReferenceEquals(clef1, null) || ReferenceEquals(clef2, null))
            {
                return false;
            }

            return clef1.ClefPitch == clef2.ClefPitch &&
                   clef1.Line == clef2.Line;
        }


        public static bool operator !=(ClefInstruction clef1, ClefInstruction clef2)
        {
            return !(clef1 == clef2);
        }

        public static ClefInstruction getDefaultClefFromMidiInstrument(MidiInstrument instrument)
        {
            switch (instrument)
            {
                // Keyboard instruments
                case MidiInstrument.Acoustic_Grand_Piano:
                    return new ClefInstruction(ClefEnum.F, 0, 4);

                // Bass instruments
                case MidiInstrument.Electric_Bass_finger:
                case MidiInstrument.Electric_Bass_pick:
                case MidiInstrument.Fretless_Bass:
                case MidiInstrument.Slap_Bass_1:
                case MidiInstrument.Slap_Bass_2:
                case MidiInstrument.Synth_Bass_1:
                case MidiInstrument.Synth_Bass_2:
                case MidiInstrument.Contrabass:
                    return new ClefInstruction(ClefEnum.F, 0, 4);

                // Violins
                case MidiInstrument.Violin:
                case MidiInstrument.Viola:
                case MidiInstrument.Cello:
                    // Violin clef
                    return new ClefInstruction(ClefEnum.G, 0, 2);
                default:
                    return new ClefInstruction(ClefEnum.G, 0, 2);
            }
        }

        public static List<ClefInstruction> getAllPossibleClefs()
        {
            List<ClefInstruction> clefInstructions = new List<ClefInstruction>();

            // G
            for (int oktave = 0; oktave <= 2; oktave++)
            {
                ClefInstruction clefInstruction = new ClefInstruction(ClefEnum.G, oktave);
                clefInstructions.Add(clefInstruction);
            }

            for (int oktave = -2; oktave <= 0; oktave++)
            {
                ClefInstruction clefInstruction = new ClefInstruction(ClefEnum.F, oktave, 4);
                clefInstructions.Add(clefInstruction);
            }

            return clefInstructions;
        }

        /// <summary>
        /// Lists the same four types that calcParameters handles, so checking here first avoids the
        /// exception from the constructor.
        /// </summary>
        public static bool isSupportedClef(ClefEnum clef)
        {
            switch (clef)
            {
                case ClefEnum.G:
                case ClefEnum.C:
                case ClefEnum.F:
                case ClefEnum.percussion:
                    return true;
            }

            return false;
        }

        public override string ToString()
        {
            return "ClefType: " + ClefType.ToString();
        }

        private void calcParameters()
        {
            switch (ClefType)
            {
                case ClefEnum.G:
                    ClefPitch = new Pitch(NoteEnum.G, (short) (1 + OctaveOffset), AccidentalEnum.NONE);

                    ReferenceCyPosition = 5 - Line + 2;
                    break;
                case ClefEnum.F:
                    ClefPitch = new Pitch(NoteEnum.F, (short) (OctaveOffset), AccidentalEnum.NONE);

                    ReferenceCyPosition = 5 - Line + 1.5f;
                    break;
                case ClefEnum.C:
                    ClefPitch = new Pitch(NoteEnum.C, (short) (1 + OctaveOffset), AccidentalEnum.NONE);

                    ReferenceCyPosition = 5 - Line;
                    break;
                case ClefEnum.percussion:
                    ClefPitch = new Pitch(NoteEnum.C, (short) 2, AccidentalEnum.NONE);

                    ReferenceCyPosition = 1.5f;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("clefType");
            }
        }

        /// <summary>
        /// Delegates to the == operator for another ClefInstruction. Any other object, including
        /// null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ClefInstruction)
            {
                return (this == (ClefInstruction) obj);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return Line.GetHashCode();
        }
    }
}
