using System;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    /// <summary>
    /// Base for a drawn note. It ties a source note to its voice entry and staff entry, and keeps
    /// the length that is actually drawn plus the dot count derived from it.
    /// </summary>
    public abstract class GraphicalNote : Clickable
    {
        #region Constructor

        /// <summary>
        /// init the graphical note starting with the source note
        /// </summary>
        protected GraphicalNote(Note note, GraphicalVoiceEntry parentVoiceEntry, Fraction graphicalNoteLength = null, float scaleFactor = 1f) {
            SourceNote = note;
            ParentVoiceEntry = parentVoiceEntry;
            ParentStaffEntry = parentVoiceEntry.ParentStaffEntry;
            this.scaleFactor = scaleFactor;

            if (graphicalNoteLength != null) {
                GraphicalNoteLength = graphicalNoteLength;
            } else {
                GraphicalNoteLength = note.Length;
            }
            // This must run after SourceNote is set, because the dot count is skipped for tuplet
            // notes.
            numberOfDots = calculateNumberOfNeededDots(GraphicalNoteLength);
        }

        /// <summary>
        /// Used when there is no source note. SourceNote stays null, so the dot count always goes
        /// through the non-tuplet path.
        /// </summary>
        protected GraphicalNote(Fraction graphicalNoteLength, BoundingBox parentObject, float scaleFactor = 1f) {
            GraphicalNoteLength = graphicalNoteLength;
            this.scaleFactor = scaleFactor;
            numberOfDots = calculateNumberOfNeededDots(GraphicalNoteLength);
        }

        #endregion

        public Note SourceNote { get; protected set; }
        
        /// <summary>
        /// The GraphicalNoteLength is the length of the actually rendered note. For NormalNotes this is note.Length.
        /// For graceNotes this is some fraction close to 0, which depends on how many graceNotes there are.
        /// </summary>
        public Fraction GraphicalNoteLength { get; protected set; }

        public GraphicalStaffEntry ParentStaffEntry { get; protected set; }

        #region Apply Parent/Child Relationship

        private GraphicalVoiceEntry parentVoiceEntry;

        /// <summary>
        /// Keeps the parent's Notes list in step with this property: the note leaves its old
        /// entry's list and joins the new one. Setting null only detaches it. Setting the same
        /// parent again removes the note and appends it, which moves it to the end of the list.
        /// </summary>
        public GraphicalVoiceEntry ParentVoiceEntry {
            get => parentVoiceEntry;
            set 
            {
                if (parentVoiceEntry != null) {
                    //if the note is contained in the voiceEntryList, remove it and then set the new parent
                    if (parentVoiceEntry.Notes.Contains(this)) {
                        parentVoiceEntry.Notes.Remove(this);
                    }
                }
                
                parentVoiceEntry = value;
                parentVoiceEntry?.Notes.Add(this);
            }
        }

        #endregion


        //the needed number of dots are limited to 3. The actual number of dots depends on the fraction itself and can be lower
        public int numberOfDots { get; protected set; }

        /// <summary>
        /// The loop doubles dotFactor until it reaches the expanded numerator. For example, a
        /// numerator of 7 gives factors 2, 4, 8, so 2 dots. A numerator of 3 gives 1 dot, and a
        /// numerator of 1 gives 0. The result is capped at 3.
        /// </summary>
        private int calculateNumberOfNeededDots(Fraction fraction) {
            int actualDotNumber = 1;
            int dotFactor = 2;    //if there is only one dot -> factor is 2, if there are 2 -> factor is 4 and so on
            int numerator = fraction.getExpandedNumerator();

            // Tuplet notes always get 0 dots, since their numerators do not follow the dotted
            // pattern.
            if (SourceNote == null || SourceNote.NoteTuplet == null) {
                //this if is for tuplets -> if a tuplet is not complete -> too many or not enough dots are drawn
                //if there are no tuplets then:
                while (dotFactor < numerator) {
                    //increment the needed dot number until the numerator 
                    actualDotNumber += 1;
                    dotFactor = (int)Math.Pow(2, actualDotNumber);
                }
            }

            return Math.Min(3, actualDotNumber - 1);
        }
        
        /// <summary>
        /// Returns a transposed pitch without effecting the INTERNAL noteSteps. Please use the normalStep Variable SourceNote.Step when rendering into XML
        /// </summary>
        public virtual Pitch transpose(KeyInstruction keyInstruction, ClefInstruction activeClef, int halfTones, OctaveEnum octaveEnum) {
            // If no TransposeCalculator is set, the source pitch is returned unchanged.
            Pitch pitch = SourceNote.Pitch;
            if (MusicSheetCalculator.TransposeCalculator != null) {
                pitch = MusicSheetCalculator.TransposeCalculator.transposePitch(SourceNote.Pitch, keyInstruction, halfTones);
            }
            return pitch;
        }

        public float scaleFactor { get; protected set; }
    }
}
