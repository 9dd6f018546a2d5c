/*
 * Builds the Ps-specific graphical objects for laying out a score, such as systems, measures,
 * staff entries, notes and their attachments, mostly by wrapping the given model object in a Ps
 * subclass. Sizes come from the shared EngravingRules. Several methods cast abstract arguments to
 * Ps types, so they expect objects this factory created and throw InvalidCastException otherwise.
 * Beam handling keeps its state in two caller-owned lists, beams and graphicalBeams, whose
 * matching indices pair a model beam with its graphical beam until that beam is filled.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;
using SolnoLor.MusicalScore.Graphical.Lyrics;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using Slur = SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions.Slur;
using System;
using System.Collections.Generic;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;


namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public class PsGraphicalSymbolFactory : IGraphicalSymbolFactory
    {
        /// <summary>
        /// Holds the object EngravingRules.Rules returned when the class was first initialised,
        /// shared by every instance; createGraphicalTechnicalInstruction reads EngravingRules.Rules
        /// directly instead.
        /// </summary>
        private static readonly EngravingRules rules = EngravingRules.Rules;

        public PsGraphicalSymbolFactory()
        {
        }

        public MusicSystem createMusicSystem(GraphicalMusicPage page, int systemIndex)
        {
            return new PsMusicSystem(page, systemIndex);
        }

        public StaffLine createStaffLine(MusicSystem parentSystem, Staff parentStaff)
        {
            return new PsStaffLine(parentSystem, parentStaff);
        }

        public GraphicalNote createNote(Note note, GraphicalVoiceEntry graphicalVoiceEntry, ClefInstruction activeClef, OctaveEnum octaveShift = OctaveEnum.NONE, Fraction graphicalNoteLength = null)
        {
            // Notes are drawn at full size unless they are cue notes, which use the grace-note
            // scaling factor.
            float scaleFactor = 1.0f;
            if (note.IsCue)
            {
                scaleFactor = rules.GraceNoteScalingFactor;
            }
            return new PsGraphicalNote(
                note, graphicalVoiceEntry, 
                rules.BetweenStaffLinesDistance, 
                activeClef, 
                scaleFactor, 
                octaveShift, 
                graphicalNoteLength);
            
        }

        public GraphicalNote createGraceNote(Note note, GraphicalVoiceEntry graphicalVoiceEntry, ClefInstruction activeClef, OctaveEnum octaveShift = OctaveEnum.NONE, Fraction graphicalNoteLength = null)
        {
            // Grace notes always get the grace scaling factor, whether or not the note is a cue
            // note.
            return new PsGraphicalNote(
                note,
                graphicalVoiceEntry,
                rules.BetweenStaffLinesDistance,
                activeClef,
                rules.GraceNoteScalingFactor, 
                octaveShift,
                graphicalNoteLength);
        }

        public void addGraphicalAccidental(GraphicalNote graphicalNote, Pitch pitch, bool grace)
        {
            PsGraphicalNote graphicalNoteImpl = (PsGraphicalNote)graphicalNote;
            float scaleFactor = 1.0f;
            // A grace flag or a cue source note shrinks the accidental; a null SourceNote counts
            // as not cue, so the accidental stays full size unless grace is true.
            if (grace || (graphicalNote.SourceNote != null && graphicalNote.SourceNote.IsCue))
            {
                scaleFactor = rules.GraceNoteScalingFactor;
            }

            // The accidental enum is passed as its integer value and is placed relative to the
            // note's PositionAndShape, replacing any accidental the note already had.
            graphicalNoteImpl.Accidental = new Accidental(
                (int)pitch.Accidental, graphicalNote.PositionAndShape, scaleFactor);
        }

        public GraphicalMeasure createGraphicalMeasure(SourceMeasure sourceMeasure, Staff staff)
        {
            return new PsGraphicalMeasure(sourceMeasure, staff);
        }

        public GraphicalMeasure createExtraMeasure(StaffLine staffLine)
        {
            // Builds a measure that belongs only to a staff line and has no source measure behind
            // it.
            return new PsGraphicalMeasure(staffLine);
        }

        public GraphicalStaffEntry createStaffEntry(SourceStaffEntry sourceStaffEntry, GraphicalMeasure measure)
        {
            return new PsStaffEntry(sourceStaffEntry, (PsGraphicalMeasure)measure);
        }

        public GraphicalStaffEntry createGraceStaffEntry(GraphicalStaffEntry staffEntryParent, GraphicalMeasure measure)
        {
            // A grace staff entry is built from its parent staff entry rather than from a source
            // entry.
            return new PsStaffEntry((PsStaffEntry)staffEntryParent, (PsGraphicalMeasure)measure);
        }

        public GraphicalVoiceEntry createVoiceEntry(VoiceEntry parentVoiceEntry, GraphicalStaffEntry parentStaffEntry)
        {
            return new PsVoiceEntry(parentVoiceEntry, parentStaffEntry);
        }

        public void handleNoteInBeam(GraphicalNote graphicalNote, List<SolnoLor.MusicalScore.VoiceData.Beam> beams, List<GraphicalBeam> graphicalBeams)
        {
            // Uses the beam stored on the note itself, so SourceNote must not be null.
            this.handleNoteInBeam((PsGraphicalNote)graphicalNote, graphicalNote.SourceNote.NoteBeam, beams, graphicalBeams);
        }

        public void createGraphicalTechnicalInstruction(
            TechnicalInstruction technicalInstruction,
            GraphicalStaffEntry graphicalStaffEntry)
        {
            PsStaffEntry psStaffEntry = (PsStaffEntry)graphicalStaffEntry;
            Graphical.GraphicalStaffEntryElements.GraphicalTechnicalInstruction graphicalTInstruction = new Graphical.GraphicalStaffEntryElements.GraphicalTechnicalInstruction(technicalInstruction, psStaffEntry, EngravingRules.Rules.FingeringLabelFontHeight, EngravingRules.Rules.StaffHeight);
            var label = graphicalTInstruction.GraphicalLabel;
            // The label borders are set before the instruction is stored, so the staff entry
            // receives it with its size already known.
            label.setLabelPositionAndShapeBorders();
            psStaffEntry.GraphicalTechInstructions.Add(graphicalTInstruction);
        }

        public GraphicalLyricEntry createGraphicalLyricsEntry(
            SolnoLor.MusicalScore.VoiceData.Lyrics.LyricsEntry lyricsEntry,
            GraphicalStaffEntry graphicalStaffEntry)
        {
            return new GraphicalLyricEntry(
                lyricsEntry,
                graphicalStaffEntry,
                rules.LyricsHeight,
                rules.StaffHeight);
        }

        public GraphicalLyricWord createGraphicalLyricWord(LyricWord lyricWord)
        {
            return new GraphicalLyricWord(lyricWord);
        }

        public GraphicalSlur createGraphicalSlur(Slur slur)
        {
            return new GraphicalSlur(slur);
        }

        public void createInStaffClef(GraphicalStaffEntry graphicalStaffEntry,
            ClefInstruction clefInstruction)
        {
            // The clef is scaled by InStaffClefScalingFactor and joins the staff entry's other
            // graphical instructions.
            AbstractGraphicalInstruction inStaffClef = new GraphicalClefInstruction(clefInstruction, graphicalStaffEntry, true, rules.InStaffClefScalingFactor);
            graphicalStaffEntry.GraphicalInstructions.Add(inStaffClef);
        }

        public void createChordSymbol(SourceStaffEntry sourceStaffEntry, GraphicalStaffEntry graphicalStaffEntry, int transposeHalftones)
        {
            // The chord symbols are positioned under the staff entry's PositionAndShape and
            // shifted by transposeHalftones.
            GraphicalChordSymbolContainer cse = new GraphicalChordSymbolContainer(sourceStaffEntry.ChordContainer, graphicalStaffEntry.PositionAndShape, rules.ChordSymbolTextHeight, transposeHalftones);
            var label = cse.GetGraphicalLabel;
            label.setLabelPositionAndShapeBorders();
            // The bounding box is computed after the label borders are set, so it is based on the
            // finished label.
            cse.PositionAndShape.calculateBoundingBox();
            graphicalStaffEntry.GraphicalChordContainer = cse;
        }

        private void handleNoteInBeam(
            PsGraphicalNote graphicalNote, 
            SolnoLor.MusicalScore.VoiceData.Beam noteBeam, 
            List<SolnoLor.MusicalScore.VoiceData.Beam> beams, 
            List<GraphicalBeam> graphicalBeams)
        {
            // Contains keeps each model beam in the list once, so IndexOf below finds a single,
            // stable index.
            if (!beams.Contains(noteBeam))
            {
                beams.Add(noteBeam);
            }
            int beamIndex = beams.IndexOf(noteBeam);
            // An index past the end of graphicalBeams means this beam has no graphical beam yet.
            // For example, with beams [A, B] and graphicalBeams [gA], a note in B gets index 1,
            // which is greater than 0, so a new gB is appended at index 1 and the two lists stay
            // aligned.
            if (graphicalBeams.Count == 0 || beamIndex > graphicalBeams.Count - 1)
            {
                // no beam in beamlist -> new GraphicalBeam / beam not initialized
                GraphicalBeam graphicalBeam = new GraphicalBeam(noteBeam);
                graphicalNote.Beam = graphicalBeam;
                graphicalBeam.addOrInsertGraphicalNote(graphicalNote);
                graphicalBeams.Add(graphicalBeam);
            }
            else
            {
                // This relies on both lists holding the same beams in the same order; adding to
                // one list without the other would pair notes with the wrong graphical beam.
                GraphicalBeam beamFromBeams = graphicalBeams[beamIndex];
                graphicalNote.Beam = beamFromBeams;

                // insert GraphicalNote to GraphicalBeam in the appropriate order
                beamFromBeams.addOrInsertGraphicalNote(graphicalNote);
                // Once the beam holds all its notes, its beam enums are computed and the pair is
                // removed from both lists at the same index. For example, [A, B] with [gA, gB]
                // become [B] with [gB], so the lists stay aligned, and a later note whose beam is
                // A starts a new GraphicalBeam.
                if (beamFromBeams.isFilled())
                {
                    graphicalNote.Beam.initializeBeamEnumsList();
                    graphicalNote.Beam.calculateBeamEnumsFromExtendedList();
                    beams.Remove(noteBeam);
                    graphicalBeams.Remove(beamFromBeams);
                }
            }
        }
    }
}
