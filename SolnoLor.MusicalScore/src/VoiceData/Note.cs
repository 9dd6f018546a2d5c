/*
 * Represents one note or rest in a voice: its length, its pitch, its links to voice and staff
 * entries, and the beam, tuplet, tie and slurs it belongs to. A null Pitch marks a rest, and
 * HalfTone is derived from the pitch at construction. The timing members combine the note's own
 * length or tie duration with the timestamps of its parent entries.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using MusicalScore.Enums;

namespace SolnoLor.MusicalScore.VoiceData
{
    public class Note
    {
        public enum Appearance
        {
            Normal,
            Grace,
            Cue
        }



        public bool AccidentalParantheses = false;
        public bool ShowNaturalAccidental = false;
        public bool IsCue { get; private set; } = false;

        public List<Slur> NoteSlurs { get; } = new List<Slur>();
        public string PlaybackInstrumentId { get; set; } = null;

        public Note(VoiceEntry voiceEntry, SourceStaffEntry parentStaffEntry, Fraction length, Pitch pitch,
            bool accidentalParantheses = false, bool showNaturalAccidental = false, NoteHeadShape shape = NoteHeadShape.NORMAL, bool headIsFilled = false, bool isCue = false)
        {
            ParentVoiceEntry = voiceEntry;
            ParentStaffEntry = parentStaffEntry;
            Length = length;
            Pitch = pitch;
            // Rests have no pitch, so HalfTone falls back to 0; Pitch cannot be reassigned, so
            // HalfTone changes only through its own setter.
            if (pitch != null)
            {
                HalfTone = pitch.getHalfTone();
            }
            else
            {
                HalfTone = 0;
            }
            AccidentalParantheses = accidentalParantheses;
            ShowNaturalAccidental = showNaturalAccidental;
            HeadShape = shape;
            HeadShapeFilled = headIsFilled;
            IsCue = isCue;
        }
        public VoiceEntry ParentVoiceEntry { get; set; }
        public SourceStaffEntry ParentStaffEntry { get; }

        public Staff ParentStaff
        {
            get
            {
                return ParentStaffEntry.ParentStaff;
            }
        }

        public Fraction Length { get; set; }

        /// <summary>
        /// The first note of a tie plays for the whole tie's Duration; every other note, tied or
        /// not, plays its own Length.
        /// </summary>
        public Fraction PlaybackLength
        {
            get
            {
                if (NoteTie == null) return Length;
                if (NoteTie.StartNote != this) return Length;
                return NoteTie.Duration;
            }
        }

        public Pitch Pitch { get; }
        public int HalfTone { get; set; }

        public Beam NoteBeam { get; set; }

        public Tuplet NoteTuplet { get; set; }

        public Tie NoteTie { get; set; }

        public NoteState State { get; set; }

        //checks if linked note is rest
        public bool isRest()
        {
            return Pitch == null;
        }

        public override string ToString()
        {
            if (Pitch != null)
            {
                return Pitch + ", length: " + Length;
            }
            else
            {
                return "rest note, length: " + Length;
            }
        }

        public StemEnum StemDirectionXml { get; set; }

        /// <summary>
        /// Adds the AbsoluteTimestamp of the measure holding the staff entry to the voice entry's
        /// Timestamp. E.g. 1/4 into a measure starting at 3 gives 13/4. ParentVoiceEntry and the
        /// staff entry's container and measure must be set.
        /// </summary>
        public Fraction getAbsoluteTimestamp()
        {
            var absoluteTimestamp = Fraction.createFromFraction(ParentVoiceEntry.Timestamp);
            absoluteTimestamp.add(
                ParentStaffEntry.VerticalContainerParent.ParentMeasure.AbsoluteTimestamp);
            return absoluteTimestamp;
        }

        /// <summary>
        /// Stays null until a color is assigned.
        /// </summary>
        private PSColor? _color;

        public PSColor? Color
        {
            get => _color;
            set => _color = value;
        }

        public PSColor OverlayColor { get; set; }

        public NoteHeadShape HeadShape { get; private set; }

        public bool HeadShapeFilled { get; private set; }

        /// <summary>
        /// Returns true when a slur already in NoteSlurs has both ends set, starts on the same note
        /// as the given slur, and ends on this note; the given slur's own end note is not compared.
        /// </summary>
        public bool checkForDoubleSlur(Slur slur)
        {
            for (var i = 0; i < NoteSlurs.Count; i++)
            {
                var noteSlur = NoteSlurs[i];
                if (noteSlur.StartNote != null && noteSlur.EndNote != null && slur.StartNote != null &&
                    slur.StartNote == noteSlur.StartNote && noteSlur.EndNote == this)
                {
                    return true;
                }
            }
            return false;
        }


        public enum NoteHeadShape
        {
            CIRCLEX,
            DIAMOND,
            NORMAL,
            RECTANGLE,
            SLASH,
            SQUARE,
            TRIANGLE,
            X
        }
    }
}
