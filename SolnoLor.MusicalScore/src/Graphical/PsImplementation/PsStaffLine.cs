/*
 * A staff line that holds per-line lists of slurs, expressions, repetition endings and
 * instructions, octave shifts and comments. The beam queries walk measures, then staff entries,
 * voice entries and notes, and stop at the first match. getOrderedGraphicalSlurs pairs each slur
 * with its duration and sorts the pairs.
 */
using System.Collections.Generic;
using SolnoLor.MusicalScore.Graphical.StaffLineElements;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    using SolnoLor.MusicalScore.Graphical.Expressions;
    using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
    using SolnoLor.MusicalScore.Graphical.GraphicalRepetitionInstructions;
    using SolnoLor.MusicalScore.Graphical.HelperObjects;
    using SolnoLor.MusicalScore.Graphical.SheetData;
    using SolnoLor.MusicalScore.VoiceData;
    using Common.DataObjects;

    public class PsStaffLine : StaffLine
    {
        public List<GraphicalSlur> GraphicalSlurs { get; } = new List<GraphicalSlur>();
        public List<AbstractGraphicalExpression> AbstractExpressions { get; set; } = new List<AbstractGraphicalExpression>();
        public List<GraphicalRepetitionEnding> GraphicalEndings { get; set; } = new List<GraphicalRepetitionEnding>();
        public List<AbstractGraphicalRepetitionInstruction> RepetitionInstructions { get; set; } = new List<AbstractGraphicalRepetitionInstruction>();
        public List<GraphicalOctaveShift> OctaveShifts { get; set; } = new List<GraphicalOctaveShift>();
        public List<GraphicalComment> Comments { get; set; } = new List<GraphicalComment>();

        public PsStaffLine(MusicSystem parentSystem, Staff parentStaff) : base(parentSystem, parentStaff)
        {
        }

        /// <summary>
        /// Each note is cast to PsGraphicalNote, so a note of any other type throws. The method
        /// returns true at the first crossed beam and false if it finds none.
        /// </summary>
        public bool hasCrossedBeam()
        {
            for (var i = 0; i < measures.Count; i++)
            {
                var measure = measures[i];
                for (var j = 0; j < measure.staffEntries.Count; j++)
                {
                    var graphicalStaffEntry = measure.staffEntries[j];
                    foreach (var graphicalVoiceEntry in graphicalStaffEntry.GraphicalVoiceEntries)
                    {
                        var graphicalNotes = graphicalVoiceEntry.Notes;
                        for (int iNote = 0, count = graphicalNotes.Count; iNote < count; iNote++)
                        {
                            var psGraphicalNote = (PsGraphicalNote)graphicalNotes[iNote];
                            if (psGraphicalNote.Beam != null && psGraphicalNote.Beam.Crossed)
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first staff entry whose check succeeds, or null if none does, even though
        /// the name reads like a yes/no test. Every staff entry must be a PsStaffEntry.
        /// </summary>
        public PsStaffEntry hasStaffEntryWithBeamAndCrossedBeam()
        {
            for (var i = 0; i < measures.Count; i++)
            {
                var measure = measures[i];
                for (var j = 0; j < measure.staffEntries.Count; j++)
                {
                    var psStaffEntry = (PsStaffEntry)measure.staffEntries[j];
                    if (psStaffEntry.hasBeamAndCrossedBeamAtSameNote()) return psStaffEntry;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new list and leaves GraphicalSlurs unchanged. The order of the result comes
        /// from GraphicalSlurSorter.
        /// </summary>
        public List<KeyValuePair<Fraction, GraphicalSlur>> getOrderedGraphicalSlurs()
        {
            List<KeyValuePair<Fraction, GraphicalSlur>> slurs = new List<KeyValuePair<Fraction, GraphicalSlur>>();
            GraphicalSlurSorter gss = new GraphicalSlurSorter();
            for (var i = 0; i < GraphicalSlurs.Count; i++)
            {
                var slur = GraphicalSlurs[i];
                // The key is the slur's duration, its end timestamp minus its start. For example,
                // a start of 1/4 and an end of 3/4 give 1/2.
                Fraction length = Fraction.minus(slur.Slur.EndNote.getAbsoluteTimestamp(), slur.Slur.StartNote.getAbsoluteTimestamp());
                slurs.Add(new KeyValuePair<Fraction, GraphicalSlur>(length, slur));
            }            
            slurs.Sort(gss);
            return slurs;
        }
    }
}
