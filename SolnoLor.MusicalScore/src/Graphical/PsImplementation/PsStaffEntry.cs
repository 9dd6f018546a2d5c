using SolnoLor.RenderingCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MusicalScore.VoiceData;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using PlacementEnum = SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules.PlacementEnum;
using StemEnum = SolnoLor.MusicalScore.Graphical.NoteElements.StemEnum;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public class PsStaffEntry : GraphicalStaffEntry
    {
        private bool beamAndCrossedBeamAtSameNote = false;

        public List<GraphicalLine> NoteHelperLines { get; } = new List<GraphicalLine>();
        public List<GraphicalTechnicalInstruction> GraphicalTechInstructions { get; } =
            new List<GraphicalTechnicalInstruction>();

        public List<GraphicalArpeggio> Arpeggios { get; } = new List<GraphicalArpeggio>();
        public List<GraphicalOrnamentContainer> GraphicalOrnamentContainers { get; } = new List<GraphicalOrnamentContainer>();

        public PsStaffEntry(PsStaffEntry staffEntryParent, PsGraphicalMeasure measure) : base(measure, null, staffEntryParent)
        {
        }

        public PsStaffEntry(SourceStaffEntry sourceStaffEntry, PsGraphicalMeasure measure) : base(measure,
            sourceStaffEntry, null) 
        {
        }

        /// <summary>
        /// calculates all ledger lines for this staff entry. It checks the highest and lowest notes of the notes graphical objects, in every voice
        /// If there is an above ledger line needed, it calls calculate ledgerLineAbove for every needed ledger line and every note with lowest y position
        /// If there is a below ledger line needed, it calls calculate ledgerLineBelow for every needed ledger line for every note with highest y position
        /// </summary>
        public void calculateLedgerLines(EngravingRules rules)
        {
            // Both extremes start at 0, the top staff line. A note only counts as "highest" if it
            // lies above the staff, and only counts as "lowest" if it lies below it, so notes
            // inside the staff never produce ledger lines.
            float yMin = 0;     // is the position on the y axis of the highest note
            float xPosForYMin = float.MaxValue; // is the x position of the note that is highest
            float yMax = 0; // is the position on the y axis of the lowest note
            float xPosForYMax = float.MaxValue; // is the x position of the note that is lowest


            //Find Highest and lowest notes and positions
            foreach (var graphicalVoiceEntry in GraphicalVoiceEntries)
            {
                foreach (var graphicalNote in graphicalVoiceEntry.Notes)
                {
                    // Notes without a pitch are skipped, so a rest never gets ledger lines.
                    if (graphicalNote.PositionAndShape.RelativePosition.Y <
                        yMin && graphicalNote.SourceNote.Pitch != null)
                    {
                        yMin = graphicalNote.PositionAndShape.RelativePosition.Y;
                        // The x position keeps the leftmost candidate seen so far rather than the
                        // x of the final extreme note, because it starts at float.MaxValue and is
                        // only ever lowered.
                        xPosForYMin = Math.Min(xPosForYMin,
                            graphicalVoiceEntry.PositionAndShape.RelativePosition.X +
                            graphicalNote.PositionAndShape.RelativePosition.X);
                    }

                    if (graphicalNote.PositionAndShape.RelativePosition.Y >
                        yMax && graphicalNote.SourceNote.Pitch != null)
                    {
                        yMax = graphicalNote.PositionAndShape.RelativePosition.Y;
                        xPosForYMax = Math.Min(xPosForYMax,
                            graphicalVoiceEntry.PositionAndShape.RelativePosition.X +
                            graphicalNote.PositionAndShape.RelativePosition.X);
                    }
                }
            }

            //Calculate ledger lines for the found notes
            if (yMax > 4.5f)
            {
                calculateLedgerLinesBelow(xPosForYMax, yMax, rules, false);
            }

            // Below -0.5 the note sits at least on the first line above the staff, which is the
            // first position that needs a ledger line. A note at -0.5 sits in the space just above
            // the staff and needs none.
            if (yMin < -0.5f)
            {
                calculateLedgerLinesAbove(xPosForYMin, yMin, rules, false);

            }
        }

        /// <summary>
        /// calculates all ledger lines above for this staff entry
        /// </summary>
        /// <param name="xPos">the horizontal position of the note that is topmost</param>
        /// <param name="yPos">the vertical position of the note that is topmost</param>
        /// <param name="rules">the engraving rules</param>
        public void calculateLedgerLinesAbove(float xPos, float yPos, EngravingRules rules, bool grace)
        {
            //set variables
            float between_staff_lines = rules.BetweenStaffLinesDistance;
            float correctionFactor = 1;
            if (grace)
            {
                // Grace notes are drawn smaller, so their ledger lines are shortened by the same
                // scaling factor.
                correctionFactor = (float)rules.GraceNoteScalingFactor;
            }
            float line_half_width = ((rules.LedgerLineLength/2) * correctionFactor);
            float start_x_offset = xPos - line_half_width;
            float end_x_offset = xPos + line_half_width;

            //calculate number of needed ledger lines
            int numLines = (int)Math.Abs(Math.Floor(yPos + 0.5));

            //calculate position and generate ledger line each time
            for (int i = numLines; i > 0; i--)
            {
                PointF_2D start = new PointF_2D(start_x_offset, -i * between_staff_lines);
                PointF_2D end = new PointF_2D(end_x_offset, -i * between_staff_lines);
                GraphicalLine addLine = new GraphicalLine(start, end, rules.LedgerLineWidth);
                NoteHelperLines.Add(addLine);
            }
        }

        /// <summary>
        /// calculates all ledger lines below for this staff entry
        /// </summary>
        /// <param name="xPos">the horizontal position of the note that is the lowest</param>
        /// <param name="yPos">the vertical position of the note that is the lowest</param>
        /// <param name="rules">the engraving rules</param>
        public void calculateLedgerLinesBelow(float xPos, float yPos, EngravingRules rules, bool grace)
        {
            //set variables
            float between_staff_lines = rules.BetweenStaffLinesDistance;

            float correctionFactor = 1;
            if (grace)
            {
                correctionFactor = (float) rules.GraceNoteScalingFactor;
            }
            float line_half_width = ((rules.LedgerLineLength / 2) * correctionFactor);
            float start_x_offset = xPos - line_half_width;
            float end_x_offset = xPos + line_half_width;
                
            //calculate number of needed ledger lines
            int numLines = (int)Math.Ceiling(yPos - 4.5);

            //calculate position and generate ledger line each time
            for (int i = numLines; i > 0; i--)
            {
                PointF_2D start = new PointF_2D(start_x_offset, (4 + i) * between_staff_lines);
                PointF_2D end = new PointF_2D(end_x_offset, (4 + i) * between_staff_lines);
                GraphicalLine addLine = new GraphicalLine(start, end, rules.LedgerLineWidth);
                NoteHelperLines.Add(addLine);
            }
        }

        /// <summary>
        /// gets the lowest y position of a note of a certain note list
        /// </summary>
        /// <param name="noteList">a list of graphical notes</param>
        /// <returns> the lowest y value of the input note list</returns>
        public static float findMinYForGraphicalNoteList(List<PsGraphicalNote> noteList)
        {
            // An empty list returns float.MaxValue. The result includes each note's top border
            // margin, unlike findGraphicalNotesMinY, which uses bare note positions.
            float minY = float.MaxValue;
            for (int j = 0, jlen = noteList.Count; j < jlen; j++)
            {
                var gn = noteList[j];
                minY = Math.Min(minY, gn.PositionAndShape.RelativePosition.Y + gn.PositionAndShape.BorderMarginTop);
            }

            return minY;
        }

        /// <summary>
        /// gets the lowest Y position of all notes in all voices in the staffentry
        /// </summary>
        /// <returns> the lowest y value of all the notes in all voices</returns>
        public float findGraphicalNotesMinY()
        {
            float minY = float.MaxValue;
            for (int j = 0, __LEN = GraphicalVoiceEntries.Count; j < __LEN; j++)
            {
                var notes = GraphicalVoiceEntries[j].Notes;
                for (int i = 0, len = notes.Count; i < len; ++i)
                {
                    var n = notes[i];
                    minY = Math.Min(minY, n.PositionAndShape.RelativePosition.Y);
                }
            }

            return minY;
        }

        /// <summary>
        /// gets the highest y position of a note of a certain note list
        /// </summary>
        /// <param name="noteList">a list of graphical notes</param>
        /// <returns> the highest y value of the input note list</returns>
        public static float findMaxYForGraphicalNoteList(List<PsGraphicalNote> noteList)
        {
            // An empty list returns float.MinValue. The result includes each note's bottom border
            // margin.
            float maxY = float.MinValue;
            for (int j = 0, jlen = noteList.Count; j < jlen; j++)
            {
                var gn = noteList[j];
                maxY = Math.Max(maxY, gn.PositionAndShape.RelativePosition.Y + gn.PositionAndShape.BorderMarginBottom);
            }

            return maxY;
        }

        /// <summary>
        /// gets the highest Y position of all notes in all voices in the staffentry
        /// </summary>
        /// <returns> the highest y value of all the notes in all voices</returns>
        public float findGraphicalNotesMaxY()
        {
            float maxY = float.MinValue;
            for (int j = 0, __LEN = GraphicalVoiceEntries.Count; j < __LEN; j++)
            {
                var notes = GraphicalVoiceEntries[j].Notes;
                for (int i = 0, len = notes.Count; i < len; ++i)
                {
                    var n = notes[i];
                    maxY = Math.Max(maxY, n.PositionAndShape.RelativePosition.Y);
                }
            }

            return maxY;
        }

        /// <summary>
        /// calculate the graphical Arpeggios for the given voiceEntry
        /// </summary>
        /// <param name="voiceEntriesWithArpeggios">a list of existing voiceEntries with Arpeggios</param>
        /// <param name="arpeggioDistance">the distance from the arpeggio to the left edge of the bounding box</param>
        public void calculateArpeggio(List<VoiceEntry> voiceEntriesWithArpeggios, float arpeggioDistance)
        {
            //the distance overall is the position of the leftest point of the bounding box subtracted by the arpeggios distance
            float arpeggioRelativeXPos = (PositionAndShape.BorderMarginLeft - arpeggioDistance);
            float minY = 0f, maxY = 0f;
            // With several voice entries, the span runs from the last note of the first entry to
            // the first note of the last entry.
            if (voiceEntriesWithArpeggios.Count > 1)
            {
                //either there are more than on voiceEntries with arpeggios so the note with the highest and 
                //lowest yPosition has to be found individually
                maxY = findVoiceEntryGraphicalNotes(voiceEntriesWithArpeggios.First()).Last().PositionAndShape
                    .RelativePosition.Y;
                minY = findVoiceEntryGraphicalNotes(voiceEntriesWithArpeggios.Last()).First().PositionAndShape
                    .RelativePosition.Y;
            }
            else
            {
                //or there is only one in which case, the highest and lowest position can be estimated
                var ve = voiceEntriesWithArpeggios[0];
                // With a single voice entry, the span stays within that entry when it is the only
                // one or is a chord. A single note among several voices spans all notes of the
                // staff entry instead.
                if (SourceStaffEntry.VoiceEntries.Count == 1 || ve.Notes.Count > 1)
                {
                    minY = findVoiceEntryGraphicalNotes(ve)[0].PositionAndShape
                        .RelativePosition.Y;
                    maxY = findVoiceEntryGraphicalNotes(ve).Last().PositionAndShape
                        .RelativePosition.Y;
                }
                else
                {
                    //otherwise the arpeggio spans all notes of the staffentry
                    maxY = findGraphicalNotesMinY();
                    minY = findGraphicalNotesMaxY();
                }
            }

            //after the arpeggio has been calculated, it is added to the list of staffentry and the boundingbox gets instantiated again
            GraphicalArpeggio addArpeggio = new GraphicalArpeggio(arpeggioRelativeXPos, maxY,
                minY, this);
            Arpeggios.Add(addArpeggio);
            PositionAndShape.calculateBoundingBox();
        }

        /// <summary>
        /// if two stafentries have one note each that are connected to a beam, there is a graphicalBeam created(if the voice entry has been checked for graphical beams in the sourceImporter)
        /// </summary>
        /// <param name="voiceEntries">The Source note list of the source stafentry that keep the beam information</param>
        /// <param name="graceStaffEntries">The List of graphical graceStffEntries where the graceGraphicalNotes are</param>
        public static void checkAndCreateGraphicalBeamForGraceNotesFromVoiceEntries(List<VoiceEntry> voiceEntries,
            List<PsStaffEntry> graceStaffEntries)
        {
            Beam b = voiceEntries[0].Notes[0].NoteBeam;
            // The beam must hold at least as many notes as there are grace voice entries, because
            // notes are matched by index below.
            if (b.Notes.Count < voiceEntries.Count)
            {
            }
            else
            {
                // The extended note list is set to the beam's own notes, which the beam enum
                // calculation reads.
                b.ExtendedNoteList = b.Notes;
                GraphicalBeam graphicalBeam = new GraphicalBeam(b);
                for (int i = 0; i < voiceEntries.Count; i++)
                {
                    // Each grace staff entry gives its first note of its first voice. The note is
                    // linked only when it matches the beam's note at the same index.
                    PsGraphicalNote gn = (PsGraphicalNote)graceStaffEntries[i].GraphicalVoiceEntries[0].Notes[0];
                    if (gn.SourceNote == b.Notes[i])
                    {
                        graphicalBeam.Notes.Add(gn);
                        gn.Beam = graphicalBeam;
                    }
                }

                // Beam enums are only computed for a filled beam, and a partially matched beam is
                // left without them.
                if (graphicalBeam.isFilled())
                {
                    graphicalBeam.initializeBeamEnumsList();
                    graphicalBeam.calculateBeamEnumsFromExtendedList();
                }
            }
        }

        //sets stem from one gn to another
        public static void setStemToBaseNote(PsGraphicalNote first, PsGraphicalNote last)
        {
            // The stem moves from the first note to the last one. Nothing changes when the first
            // note has no stem, and any stem already on the last note is replaced.
            if (first.NoteStem != null)
            {
                Stem s = first.NoteStem;
                //removes the stem from the first note
                first.NoteStem = null;
                //sets the stem to the last note
                last.NoteStem = s;
            }
        }

        /// <summary>
        /// sets the stemDirection in the given Note to the given direction
        /// </summary>
        /// <param name="graphicalNote">the graphical note that has the graphical stem of the voice</param>
        /// <param name="direction">the direction the stem from the voice should be set to</param>
        public static void setStemDirection(PsGraphicalNote graphicalNote, StemEnum direction)
        {
            if (graphicalNote.NoteStem != null)
            {
                graphicalNote.NoteStem.Direction = direction;
            }
        }

        /// <summary>
        /// checks if the current staffentry has a Stem
        /// </summary>
        /// <returns>whether or not the staffentry has a stem</returns>
        public bool hasStem()
        {
            for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
            {
                List<GraphicalNote> reversedVoiceEntrys = GraphicalVoiceEntries[i].Notes;
                for (int j = 0, jlen = reversedVoiceEntrys.Count; j < jlen; j++)
                {
                    // the first note that is found and has a stem is returned 
                    var gn = (PsGraphicalNote)reversedVoiceEntrys[j];
                    if (gn.NoteStem != null)
                    {
                        return true;
                    }
                }
            }
                       
            return false;
        }

        /// <summary>
        /// checks in which stemDirection the stem in the staffentry is pointing
        /// </summary>
        /// <returns>the direction of the first found stem in the staffentry</returns>
        public StemEnum getStemDirection()
        {
            // Returns the direction of the first stem found in voice and note order, or StemNone
            // when no note has a stem.
            foreach (GraphicalVoiceEntry graphicalVoiceEntry in GraphicalVoiceEntries)
            {
                List<GraphicalNote> reversedVoiceEntrys = graphicalVoiceEntry.Notes;
                for (int i = 0, len = reversedVoiceEntrys.Count; i < len; i++)
                {
                    var gn = (PsGraphicalNote)reversedVoiceEntrys[i];
                    if (gn.NoteStem != null)
                    {
                        return gn.NoteStem.Direction;
                    }
                }
            }

            return StemEnum.StemNone;
        }

        /// <summary>
        /// Checks if there is at least one note of the current staffentry which has a beam
        /// </summary>
        /// <returns>if the current staffentry has a beam</returns>
        public bool hasBeam()
        {
            for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
            {
                List<GraphicalNote> notes = GraphicalVoiceEntries[i].Notes;
                for (int j = 0, jlen = notes.Count; j < jlen; j++)
                {
                    var gn = (PsGraphicalNote)notes[j];
                    if (gn.Beam != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// collects and returns all the beams that start in the notes of this staffentry
        /// </summary>
        /// <returns>all beams that are beginning with a note of this staffentry</returns>
        public List<GraphicalBeam> getStartingGraphicalBeams()
        {
            //creates list of graphicalBeams that contains all the beams that start with the notes of this staffEntry
            List<GraphicalBeam> graphicalBeams = new List<GraphicalBeam>();
            for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
            {
                List<GraphicalNote> notes = GraphicalVoiceEntries[i].Notes;
                for (int j = 0, jlen = notes.Count; j < jlen; j++)
                {
                    var gn = (PsGraphicalNote)notes[j];
                    //if the note has a beam and it is the beginning of this beam the beam gets added
                    if (gn.Beam != null && gn.Beam.Notes[0] == gn)
                    {
                        graphicalBeams.Add(gn.Beam);
                    }
                }
            }

            return graphicalBeams;
        }

        /// <summary>
        /// collects and returns all the beams that end in the notes of this staffentry
        /// </summary>
        /// <returns>all beams that are ending with a note of this staffentry</returns>
        public List<GraphicalBeam> getEndingGraphicalBeams()
        {
            //same as getStartingBeams, just that here the beams in which the last note is in this staffentry get returned
            List<GraphicalBeam> graphicalBeams = new List<GraphicalBeam>();
            for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
            {
                List<GraphicalNote> notes = GraphicalVoiceEntries[i].Notes;
                for (int j = 0, jlen = notes.Count; j < jlen; j++)
                {
                    var gn = (PsGraphicalNote)notes[j];
                    if (gn.Beam != null && gn.Beam.Notes[gn.Beam.Notes.Count - 1] == gn)
                    {
                        graphicalBeams.Add(gn.Beam);
                    }
                }
            }

            return graphicalBeams;
        }

        /// <summary>
        /// Checks if the current staffentry contains different notes with two beams attached
        /// if there are two beams attached to the same note it doesn't count
        /// it also has to be between different staff
        /// </summary>
        /// <returns>if the current staffEntry has notes with crossedBeams</returns>
        public bool hasBeamAndCrossedBeamAtSameNote()
        {
            GraphicalBeam beam1 = null;
            GraphicalBeam beam2 = null;
            Pitch p1 = null;

            //checks every note in every voiceEntry for beam, if a beam is detected it doesn't look for beams on the same note
            for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
            {
                List<GraphicalNote> notes = GraphicalVoiceEntries[i].Notes;
                for (int j = 0, jlen = notes.Count; j < jlen; j++)
                {
                    var gn = (PsGraphicalNote)notes[j];
                    if (gn.Beam != null)
                    {
                        GraphicalBeam gb = gn.Beam;
                        Pitch p = gn.SourceNote.Pitch;
                        if (beam1 == null)
                        {
                            beam1 = gb;
                            p1 = p;
                        }
                        else if (beam1 != gb && beam2 == null && gb.isMultiStaff() && p.FundamentalNote == p1.FundamentalNote &&
                            p.Octave == p1.Octave)
                        {
                            beam2 = gb;
                            beamAndCrossedBeamAtSameNote = true;
                            return true;
                        }
                    }
                }
            }

            //returns false if there is not exactly one beam and one crossbeam on the same note
            return false;
        }

        /// <summary>
        /// gets the GraphicalNote that has a normal beam attached if there are two notes that have a beam only on the same voiceEntry
        /// </summary>
        /// <returns>the gn with the normal beam</returns>
        public PsGraphicalNote getGraphicalNoteWithBeam()
        {
            PsGraphicalNote gBN = null;
            if (beamAndCrossedBeamAtSameNote)
            {
                //checks every note in every voiceEntry for beam, if the beam is found and is not a multiStaffBeam
                //the gn is returned
                for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
                {
                    List<GraphicalNote> notes = GraphicalVoiceEntries[i].Notes;
                    for (int j = 0, jlen = notes.Count; j < jlen; j++)
                    {
                        var gn = (PsGraphicalNote)notes[j];
                        // When several notes qualify, the last one found is returned. Both getters
                        // return null until hasBeamAndCrossedBeamAtSameNote has reported true.
                        if (gn.Beam != null && !gn.Beam.isMultiStaff())
                        {
                            gBN = gn;
                        }
                    }
                }
            }

            //returns null if no normal beam is found
            return gBN;
        }

        /// <summary>
        /// gets the GraphicalNote that has a multiStaffBeam attached if there are two notes that have a beam only on the same voiceEntry
        /// </summary>
        /// <returns>the gn with the normal crossed beam(beam that goes from one staff to the other)</returns>
        public PsGraphicalNote getGraphicalNoteWithCrossedBeam()
        {
            PsGraphicalNote crossedBeamGn = null;

            //checks every note in every voiceEntry for beam, if the beam is found and is a multiStaffBeam
            //the gn is returned
            if (beamAndCrossedBeamAtSameNote)
            {
                for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
                {
                    List<GraphicalNote> notes = GraphicalVoiceEntries[i].Notes;
                    for (int j = 0, jlen = notes.Count; j < jlen; j++)
                    {
                        var gn = (PsGraphicalNote)notes[j];
                        if (gn.Beam != null && gn.Beam.isMultiStaff())
                        {
                            crossedBeamGn = gn;
                        }
                    }
                }
            }

            return crossedBeamGn;
        }

        /// <summary>
        /// checks a voiceEntry for grahicalNotes that are displaced
        /// it checks is the current voiceEntry is the first between all other voiceEntries in the current staffEntry it sets the xDifferZero parameter 
        /// in the notes to true and sets the absolute position of the staffentry with the known position, so that the other notes can be placed correctly
        /// </summary>
        /// <param name="gve">The voiceEntry that is going to be checked</param>
        /// <param name="rules">the EngravingRules of this sheet</param>
        public void checkVoiceEntryForDisplacedNotes(GraphicalVoiceEntry gve, EngravingRules rules)
        {
            List<GraphicalNote> graphicalNotes = gve.Notes;
            // A single note cannot collide with itself inside its own voice, so there is nothing
            // to displace.
            if (graphicalNotes.Count <= 1)
            {
                return;
            }

            // In the first voice, the base note is the one that keeps the stem: the last note when
            // it has one, and the first note otherwise.
            if (gve == GraphicalVoiceEntries[0])
            {
                PsGraphicalNote firstNote = (PsGraphicalNote)graphicalNotes[0];
                PsGraphicalNote lastNote = (PsGraphicalNote)graphicalNotes[graphicalNotes.Count - 1];
                if (lastNote.NoteStem != null)
                {
                    calculateDisplacedNotesPosition(graphicalNotes, lastNote, rules);
                }
                else
                {
                    calculateDisplacedNotesPosition(graphicalNotes, firstNote, rules);
                }
            }
            else
            {
                // Later voices are checked against the first note of the voice entry just before
                // them in the list. A gap of less than one space counts as a collision: either the
                // pitches differ, or the pitch is the same but the heads differ.
                List<GraphicalNote> prevNotes = GraphicalVoiceEntries[GraphicalVoiceEntries.IndexOf(gve) - 1].Notes;
                if (prevNotes.Count > 0)
                {
                    PsGraphicalNote gnb = (PsGraphicalNote)prevNotes[0];
                    PsGraphicalNote gnt = (PsGraphicalNote)graphicalNotes[graphicalNotes.Count - 1];
                    Pitch p1 = gnb.SourceNote.Pitch;
                    Pitch p2 = gnt.SourceNote.Pitch;
                    if (p1 != null &&
                        ((p2 != p1 && Math.Abs(gnt.PositionAndShape.RelativePosition.Y - gnb.PositionAndShape.RelativePosition.Y) < 1) ||
                         (p2 == p1 && gnt.NoteHead.HeadSymbol != gnb.NoteHead.HeadSymbol && Math.Abs(gnt.PositionAndShape.RelativePosition.Y - gnb.PositionAndShape.RelativePosition.Y) < 1)))
                    {
                        // Absolute positions must be current before computeNonOverlappingPosition,
                        // because it searches against the entry's absolute bounding boxes.
                        PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();
                        gnt.PositionAndShape.computeNonOverlappingPosition(PositionAndShape, ColDirEnum.Right,
                            new PointF_2D(0, gnt.PositionAndShape.RelativePosition.Y));
                        PointF_2D tempPosition = gnt.PositionAndShape.RelativePosition;
                        // After clearing the overlap, DisplacedNoteMargin adds extra space. Every
                        // note of this voice then takes the same x, so the chord moves as a block.
                        tempPosition.X = tempPosition.X + rules.DisplacedNoteMargin;
                        gnt.PositionAndShape.RelativePosition = tempPosition;
                        //calculate New Extra note X Position
                        for (int i = 0, len = graphicalNotes.Count; i < len; ++i)
                        {
                            var gn = (PsGraphicalNote)graphicalNotes[i];
                            gn.PositionAndShape.RelativePosition = new PointF_2D(gnt.PositionAndShape.RelativePosition.X,
                                gn.PositionAndShape.RelativePosition.Y);
                        }
                    }

                    // When the same pitch has the same accidental in both voices, only one
                    // accidental is drawn, and the one on this voice is dropped.
                    if (p2 == p1 && gnt.Accidental != null && gnb.Accidental != null && gnt.Accidental.Symbol == gnb.Accidental.Symbol)
                    {
                        gnt.Accidental = null;
                    }

                    calculateDisplacedNotesPosition(graphicalNotes, gnt, rules);
                }
            }
        }

        /// <summary>
        /// Dots get placed on the top most note of a chord, meaning: in the top most voice, on a displaced note 
        /// in the same voice where there is a chord, if there are more than one dot they are placed next to each other etc.
        /// </summary>
        /// <param name="gve">the graphicalVoiceEntry of the voiceEntry to place the dots</param>
        /// <param name="voiceFlag">if there are more than one voice in the current staffentry</param>
        /// <param name="hasDotBefore"> if one of the dots of a graphical note has no dot after, this flag is set to true(when it's needed
        /// that all the dots are correctly refreshed</param>
        /// <param name="betweenDotsDistance">the distance that is standard between two dots</param>
        public void handleVoiceEntryDots(GraphicalVoiceEntry gve, bool voiceFlag, bool hasDotBefore, float betweenDotsDistance)
        {
            List<GraphicalNote> graphicalNotesInVoiceEntry = gve.Notes;

            //searches the topmost note of the voiceEntry
            float noteYMin = float.MaxValue;
            // If no note in the entry has dots, gnMin stays the first note, and the indexing of
            // its Dots below would fail. Callers must pass an entry with at least one dotted note.
            PsGraphicalNote gnMin = (PsGraphicalNote)graphicalNotesInVoiceEntry[0];
            for (int i = 0, len = gve.Notes.Count; i < len; ++i)
            {
                var gNote = (PsGraphicalNote)graphicalNotesInVoiceEntry[i];
                if (gNote.Dots != null)
                {
                    if (gNote.PositionAndShape.RelativePosition.Y < noteYMin)
                    {
                        noteYMin = gNote.PositionAndShape.RelativePosition.Y;
                        gnMin = gNote;
                    }
                }
            }

            //recieve the bounding box of the first dot of the first note of the voiceEntry
            BoundingBox dotBB = gnMin.Dots[0].PositionAndShape;
            PointF_2D pos = new PointF_2D();
            pos.X = findRightMarginForDotPlacement(gve) - dotBB.BorderMarginLeft;
            // This is true when the note's y is a whole number, meaning the note sits on a line.
            // Its dot is then raised half a space into the space above. For example, y = 2 puts
            // the dot at 1.5, while y = 2.5 leaves it at 2.5.
            bool noteIsOnLine =
                Math.Abs(Math.Floor(gnMin.PositionAndShape.RelativePosition.Y) -
                         gnMin.PositionAndShape.RelativePosition.Y) < 0.0000999999974737875f;
            float yOffset = noteIsOnLine ? 0.5f : 0.0f;
            pos.Y = gnMin.PositionAndShape.RelativePosition.Y - yOffset;
            dotBB.RelativePosition = pos;

            //goes through every note except for the topmost to calculate the y position
            if (graphicalNotesInVoiceEntry.Count > 1)
            {
                // This walks upward from the second-to-last note. Each dot is placed relative to
                // the previously placed dotted note (gnMin is reassigned), so that dots of
                // adjacent notes stack into separate spaces instead of landing on the same one.
                for (int i = graphicalNotesInVoiceEntry.Count - 2; i >= 0; i--)
                {
                    PsGraphicalNote gn = (PsGraphicalNote)graphicalNotesInVoiceEntry[i];
                    if (gn.Dots != null)
                    {
                        float yPos = gn.PositionAndShape.RelativePosition.Y - gnMin.PositionAndShape.RelativePosition.Y;
                        BoundingBox bbx = gn.Dots[0].PositionAndShape;
                        PointF_2D position = new PointF_2D();
                        position.X = pos.X;
                        position.Y = gn.PositionAndShape.RelativePosition.Y;
                        noteIsOnLine =
                            Math.Abs(Math.Floor(gn.PositionAndShape.RelativePosition.Y) -
                                     gn.PositionAndShape.RelativePosition.Y) <
                            0.0000999999974737875f;
                        float offset = 0;
                        // yPos is the distance in spaces to the dotted note placed before. At more
                        // than one space apart there is no crowding, so only the on-line lift of
                        // half a space applies.
                        if (yPos > 1)
                        {
                            offset = noteIsOnLine ? 0.5f : 0f;
                        }
                        else if (Math.Abs(yPos - 1.0f) < 0.0001f)
                        {
                            offset = noteIsOnLine ? -0.5f : 0;
                            if (yOffset > 0)
                            {
                                offset += yPos;
                            }
                        }
                        else
                        {
                            // These notes are closer than one space, as in a second. A note in a
                            // space pushes its dot a whole space down, and a note on a line pushes
                            // it half a space down, so the dot clears the neighbour's dot.
                            offset = noteIsOnLine ? -0.5f : -1;
                            if (yOffset > 0)
                            {
                                offset += yPos;
                            }
                        }

                        // The offset is subtracted, so a positive offset moves the dot up, toward
                        // smaller y.
                        position.Y += -offset;
                        bbx.RelativePosition = position;
                        gnMin = gn;
                        yOffset = offset;
                    }
                }
            }

            //set the position for d2 etc.
            for (int i = 0, len = gve.Notes.Count; i < len; ++i)
            {
                var gn = (PsGraphicalNote)graphicalNotesInVoiceEntry[i];
                if (gn.Dots != null)
                {
                    if (gn.Dots.Count > 1)
                    {
                        for (int j = 1; j < gn.Dots.Count; j++)
                        {
                            BoundingBox bbx = gn.Dots[j].PositionAndShape;
                            PointF_2D position = new PointF_2D();
                            // Extra dots line up to the right of the first dot at a fixed spacing
                            // and share its height. For example, with a spacing of 0.5 the second
                            // dot sits 0.5 right of the first, and the third sits 1.0 right of it.
                            position.X = gn.Dots[0].PositionAndShape.RelativePosition.X + j * betweenDotsDistance;
                            position.Y = gn.Dots[j - 1].PositionAndShape.RelativePosition.Y;
                            bbx.RelativePosition = position;
                        }
                    }
                }
            }

            //for the specific case that there is more than one voice colliding and one voiceEntry has
            //one or more dots and the other has none, the y position of the dotless voice has to be updated
            if (voiceFlag && hasDotBefore)
            {
                for (int i = 0, len = gve.Notes.Count; i < len; ++i)
                {
                    var gn = (PsGraphicalNote) graphicalNotesInVoiceEntry[i];
                    if (gn.Dots == null)
                    {
                        continue;
                    }
                    for (int j = 0, jlen = gn.Dots.Count; j < jlen; j++)
                    {
                        Dot dot = gn.Dots[j];
                        PointF_2D temp = dot.PositionAndShape.RelativePosition;
                        temp.Y = temp.Y + 1;
                        dot.PositionAndShape.RelativePosition = temp;
                    }
                }
            }
        }

        /// <summary>
        /// dots that were placed in the wrong position depending on the GraphicalNote are not calculated with the note position left top corner
        /// but just top ledt corner, so the still absolute dot position gets rectified to the relative postion of the graphicalNote
        /// </summary>
        public void correctDotPositions()
        {
            for (int j = 0, __LEN = GraphicalVoiceEntries.Count; j < __LEN; j++)
            {
                var notes = GraphicalVoiceEntries[j].Notes;
                for (int i = 0, len = notes.Count; i < len; ++i)
                {
                    var gNote = (PsGraphicalNote)notes[i];
                    if (gNote.Dots != null)
                    {
                        for (int k = 0, klen = gNote.Dots.Count; k < klen; k++)
                        {
                            Dot d = gNote.Dots[k];
                            PointF_2D corrector = d.PositionAndShape.RelativePosition;
                            corrector.X = corrector.X - gNote.PositionAndShape.RelativePosition.X;
                            corrector.Y = corrector.Y - gNote.PositionAndShape.RelativePosition.Y;
                            d.PositionAndShape.RelativePosition = corrector;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// checks if any of the notes in the current staffEntry has dots
        /// </summary>
        /// <returns> has dots in any note of the stafentry</returns>
        public bool hasDots()
        {
            for (int j = 0, __LEN = GraphicalVoiceEntries.Count; j < __LEN; j++)
            {
                var notes = GraphicalVoiceEntries[j].Notes;
                for (int i = 0, len = notes.Count; i < len; ++i)
                {
                    var gNote = (PsGraphicalNote)notes[i];
                    if (gNote.Dots != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// checks if any of the notes of the current staffentry has an accidental
        /// </summary>
        /// <returns>if any of the staffentry notes has an accidental</returns>
        public bool hasAccidental()
        {
            for (int j = 0, __LEN = GraphicalVoiceEntries.Count; j < __LEN; j++)
            {
                var notes = GraphicalVoiceEntries[j].Notes;
                for (int i = 0, len = notes.Count; i < len; ++i)
                {
                    var gNote = (PsGraphicalNote)notes[i];
                    if (gNote.Accidental != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks all notes in the voiceEntry and handles the accidentals displacement
        /// </summary>
        /// <param name="gve">the grahicalVoiceEntry to be handled</param>
        public void handleVoiceEntryAccidentals(GraphicalVoiceEntry gve)
        {
            PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();
            List<PsGraphicalNote> accidentalNotes = new List<PsGraphicalNote>();
            //collects the notes that have accidentals
            for (int i = 0, len = gve.Notes.Count; i < len; ++i)
            {
                var gNote = (PsGraphicalNote)gve.Notes[i];
                if (gNote.Accidental != null)
                {
                    accidentalNotes.Add(gNote);
                }
            }

            // The loop runs from the last accidental note backward, so that RemoveAt in the inner
            // loop leaves lower indices valid.
            for (int j = accidentalNotes.Count - 1; j >= 0 &&
                                                    accidentalNotes.Count > 0; j--)
            {
                Accidental accidental = accidentalNotes[j].Accidental;
                List<int> indeces = checkOctaveRule(gve.Notes, accidentalNotes, accidentalNotes[j]);
                // A group with more than one index means several accidentals with the same
                // fundamental note, the same note x and the same symbol. The members are first
                // pushed left clear of the voice entry, then all aligned to the leftmost x among
                // them.
                if (indeces.Count > 1)
                {
                    for (int i = accidentalNotes.Count - 1; i >= 0; i--)
                    {
                        if (indeces.Contains(i))
                        {
                            Accidental tempAccidental = accidentalNotes[i].Accidental;
                            tempAccidental.PositionAndShape.computeNonOverlappingPositionWithMargin(
                                gve.PositionAndShape, ColDirEnum.Left);
                        }
                    }

                    float xPos = findOctaveRuleXPosition(accidentalNotes, indeces);
                    // Members are removed from the highest index down, so the indices still
                    // waiting in the list are not shifted.
                    for (int i = accidentalNotes.Count - 1; i >= 0; i--)
                    {
                        if (indeces.Contains(i))
                        {
                            PointF_2D temp = accidentalNotes[i].Accidental.PositionAndShape.RelativePosition;
                            temp.X = xPos;
                            accidentalNotes[i].Accidental.PositionAndShape.RelativePosition = temp;
                            accidentalNotes.RemoveAt(i);
                        }
                    }

                    // This moves j back past the removed group. The loop's own decrement then
                    // continues with the next remaining lower index.
                    j = j - indeces.Count + 1;
                    if (accidentalNotes.Count == 0) //so there are no index out of bounds exception
                    {
                        return;
                    }
                }
                else
                {
                    // Notes that were displaced to the right get their accidental pushed left by
                    // the extra x, so the accidental clears the base column and not only the
                    // displaced head.
                    if (accidentalNotes[j].PositionAndShape.RelativePosition.X > 0)
                    {
                        accidental.PositionAndShape.computeNonOverlappingPositionWithMargin(gve.PositionAndShape,
                            ColDirEnum.Left, new PointF_2D(-accidentalNotes[j].PositionAndShape.RelativePosition.X, 0));
                    }
                    else
                    {
                        accidental.PositionAndShape.computeNonOverlappingPositionWithMargin(gve.PositionAndShape,
                            ColDirEnum.Left);
                    }
                }
            }
        }
        
        public void placeArticulationMarks(List<Articulation> articulations, GraphicalVoiceEntry gve)
        {
            if (gve == null || articulations.Count == 0)
            {
                return;
            }
            //get articulations as list that are ordered by placement
            var ordered = gve.ParentVoiceEntry.Articulations.OrderBy(a => a.Placement).ToList();
            PsGraphicalNote note = findingBaseNoteForArticulationMarks(gve.Notes, gve);

            //calculate positions
            PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();

            for (int i = 0; i < ordered.Count; i++)
            {
                Articulation A = ordered[i];
                switch (A.Placement)
                {
                    case ArticulationPlacement.NearNotehead:
                        placeNearNotehead(A, note);
                        break;
                    case ArticulationPlacement.AboveStaff:
                        placeAboveStaff(A, note);
                        break;
                    case ArticulationPlacement.BelowStaff:
                        placeBelowStaff(A, note);
                        break;
                    case ArticulationPlacement.BesideNote:
                        placeBesideNote(A, note);
                        break;
                    default:
                        break;
                }
            }

            //new bounding box for txt
            PositionAndShape.calculateBoundingBox();
        }

        private void placeNearNotehead(Articulation A, PsGraphicalNote note)
        {
            // base note x and y positions
            float noteXPos = note.PositionAndShape.RelativePosition.X;
            float noteYPos = note.PositionAndShape.RelativePosition.Y;

            // calculate margin between note and accent mark
            float dotOffset = (Math.Round(2 * noteYPos) % 2) == 0 ? 0.75f : 1;
            // With the stem up the mark goes below the head (positive offset). Otherwise it goes
            // above (the offset is negated). A full space is forced at the bottom and top staff
            // edges.
            if (note.NoteStem != null && note.NoteStem.Direction == StemEnum.StemUp)
            {
                if (noteYPos >= EngravingRules.BottomStaffLine)
                {
                    dotOffset = 1;
                }
            }
            else
            {
                if (noteYPos <= EngravingRules.TopStaffLine)
                {
                    dotOffset = 1;
                }

                dotOffset = -dotOffset;
            }

            // newPosition
            A.PositionAndShape.RelativePosition = new PointF_2D(noteXPos, noteYPos + dotOffset);
        }

        private void placeAboveStaff(Articulation A, PsGraphicalNote note)
        {
            // base note x and y positions
            float noteXPos = note.PositionAndShape.RelativePosition.X;
            float noteYPos = note.PositionAndShape.RelativePosition.Y;

            // calculate margin between note and accent mark
            float gnOffset = note.Beam != null ? EngravingRules.Rules.BeamWidth * 0.5f : 0f;
            // Without an up stem, the reference point is half a space above the notehead. With an
            // up stem it is the stem end, with the stem end point added as an offset relative to
            // the note.
            if (note.NoteStem == null || note.NoteStem.Direction == StemEnum.StemDown)
            {
                noteYPos -= EngravingRules.Rules.BetweenStaffLinesDistance * 0.5f;
            }
            else
            {
                noteYPos += note.NoteStem.EndPoint.Y;
                noteYPos -= gnOffset;
            }

            // newPosition default
            //if note position is below the  top staff line (line5 <= y) -> place at default position
            if (noteYPos < EngravingRules.TopStaffLine) A.PositionAndShape.RelativePosition = new PointF_2D(noteXPos, noteYPos - A.PositionAndShape.BorderMarginBottom);
            //otherwise -> place on the skybottom line
            else A.PositionAndShape.computeNonOverlappingPositionWithMargin(PositionAndShape, ColDirEnum.Up, new PointF_2D(noteXPos, EngravingRules.TopStaffLine - A.PositionAndShape.BorderMarginBottom));
        }

        private void placeBelowStaff(Articulation A, PsGraphicalNote note)
        {
            // base note x and y positions
            float noteXPos = note.PositionAndShape.RelativePosition.X;
            float noteYPos = note.PositionAndShape.RelativePosition.Y;

            // calculate margin between note and accent mark
            float gnOffset = note.Beam != null ? EngravingRules.Rules.BeamWidth * 0.5f : 0f;
            if (note.NoteStem == null || note.NoteStem.Direction == StemEnum.StemUp)
            {
                noteYPos += EngravingRules.Rules.BetweenStaffLinesDistance * 0.5f;
            }
            else
            {
                noteYPos += note.NoteStem.EndPoint.Y;
                noteYPos += gnOffset;
            }

            // newPosition default
            //if note position is above the  botttom staff line (y <= line1) -> place at default position
            if (noteYPos > EngravingRules.BottomStaffLine) A.PositionAndShape.RelativePosition = new PointF_2D(noteXPos, noteYPos + A.PositionAndShape.BorderMarginBottom);
            //otherwise -> place on the bottombottom line
            else A.PositionAndShape.computeNonOverlappingPositionWithMargin(PositionAndShape, ColDirEnum.Down, new PointF_2D(noteXPos, EngravingRules.BottomStaffLine + A.PositionAndShape.BorderMarginTop));
        }

        private void placeBesideNote(Articulation A, PsGraphicalNote note)
        {
            // base note xPos
            float noteXPos = note.PositionAndShape.RelativePosition.X;
            // Breath marks sit 3 units right of the note, and caesuras sit 10. Any other mark is
            // logged and still placed at the default of 3, at the height of the top staff line.
            float dist = 3;

            switch (A.BaseId)
            {
                case ArticulationEnum.breathmark:
                    dist = 3;
                    break;
                case ArticulationEnum.caesura:
                    dist = 10;
                    break;
                default:
                    MethodBase cm = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.ERROR, $"{cm.DeclaringType.Name}: {cm.Name}",
                        $"unable to Place {A.BaseId}");
                    break;
            }

            // newPosition
            A.PositionAndShape.RelativePosition = new PointF_2D(noteXPos + dist, EngravingRules.TopStaffLine);
        }

        /// <summary>
        /// Calculate the horizontal and vertical position of this staffEntry's ornament relative to the parent measure.
        /// </summary>
        /// <param name="voiceEntry">the voiceEntry with information about ornament place</param>
        /// <param name="beamWidth">the beam width for formating</param>
        /// <param name="rules">the engravingRules for formating</param>
        public void calculateOrnament(VoiceEntry voiceEntry, float beamWidth, EngravingRules rules)
        {

            PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();

            // default Placement ist Above (Upper Voice or Single Voice)
            PlacementEnum orn = PlacementEnum.Above;

            // get notes associated with voiceEntry
            List<GraphicalNote> notes = findVoiceEntryGraphicalNotes(voiceEntry);
            PsGraphicalNote baseNote = (PsGraphicalNote)notes[0];
            PsGraphicalNote firstNote = (PsGraphicalNote)notes[0];
            PsGraphicalNote lastNote = (PsGraphicalNote)notes[notes.Count - 1];
            float endpoint = 0;

            // In a single voice, the ornament base is the note at the stem end: the last note for
            // a downward stem, and the first note for an upward stem, whose stem end y is then
            // used. Otherwise the last note is used.
            bool muliVoice = ParentMeasure.hasMultipleVoices();
            if (!muliVoice)
            {
                if (lastNote.NoteStem != null && lastNote.NoteStem.Direction == StemEnum.StemDown)
                {
                    baseNote = lastNote;
                }
                else if (firstNote.NoteStem != null && firstNote.NoteStem.Direction == StemEnum.StemUp)
                {
                    baseNote = firstNote;
                    endpoint = baseNote.NoteStem.EndPoint.Y;
                }
                else
                {
                    baseNote = lastNote;
                }
            }
            else
            {
                // A linked voice puts its ornament below the staff, and all other voices put it
                // above.
                if (voiceEntry.ParentVoice is LinkedVoice)
                {
                    orn = PlacementEnum.Below;
                    if (firstNote.NoteStem != null)
                    {
                        baseNote = firstNote;
                    }
                    else
                    {
                        baseNote = lastNote;
                    }

                    if (baseNote.NoteStem != null)
                    {
                        endpoint = baseNote.NoteStem.EndPoint.Y;
                    }
                }
                else
                {
                    orn = PlacementEnum.Above;
                    if (lastNote.NoteStem != null)
                    {
                        baseNote = lastNote;
                    }
                    else
                    {
                        baseNote = firstNote;
                    }

                    if (baseNote.NoteStem != null)
                    {
                        endpoint = baseNote.NoteStem.EndPoint.Y;
                    }
                }
            }

            // An entry without a matching ornament container gets no ornament and no sky or bottom
            // line change. The base note search above still runs.
            GraphicalOrnamentContainer gOrnCon = findGraphicalOrnamentContainerFromVoiceEntry(voiceEntry);
            if (gOrnCon != null)
            {
                StaffLine sl = ParentMeasure.ParentStaffLine;
                SkyBottomLineCalculator sbc = new SkyBottomLineCalculator(rules);
                // These convert the entry's horizontal extent into staff-line coordinates (entry x
                // plus measure x). This is the range in which the sky or bottom line is read and
                // updated.
                float xOffset = PositionAndShape.RelativePosition.X + PositionAndShape.BorderMarginLeft +
                                ParentMeasure.PositionAndShape.RelativePosition.X;
                float xOffsetEnd = PositionAndShape.RelativePosition.X + PositionAndShape.BorderMarginRight +
                                   ParentMeasure.PositionAndShape.RelativePosition.X;
                float yPosExtremity = 0;
                float anotherBeamOffset = 0;

                //extra offset when the base note has a beam at a positive stem end
                if (baseNote.Beam != null)
                {
                    // A positive endpoint means the stem points down. A beam there needs another
                    // 1.5 beam widths of clearance.
                    if (endpoint > 0)
                    {
                        anotherBeamOffset = beamWidth * 1.5f;
                    }
                }

                if (gOrnCon.GetOrnamentContainer.GetOrnament == OrnamentEnum.DelayedTurn || gOrnCon.GetOrnamentContainer.GetOrnament == OrnamentEnum.DelayedInvertedTurn)
                {
                    //calculates placement for delayedTurns (centered from the note to the next note or end of measure)
                    xOffset = PositionAndShape.RelativePosition.X;
                    // Delayed turns are centred between this entry and the next one, or between
                    // this entry and the measure's width for the last entry. For example, with
                    // this entry at 10 and the next at 16, XPadding is 3, so the turn sits 3 units
                    // to the right.
                    if(ParentMeasure.staffEntries.IndexOf(this) < ParentMeasure.staffEntries.Count - 1)
                    {
                        xOffsetEnd = ParentMeasure.staffEntries[ParentMeasure.staffEntries.IndexOf(this) + 1].PositionAndShape.RelativePosition.X;
                    }
                    else
                    {
                        xOffsetEnd = ParentMeasure.PositionAndShape.Size.Width;
                    }
                    float XPadding = (xOffsetEnd - xOffset) / 2;
                    float YPadding = 0;
                    xOffset = ParentMeasure.PositionAndShape.RelativePosition.X + PositionAndShape.RelativePosition.X + XPadding + gOrnCon.PositionAndShape.BorderMarginLeft;
                    xOffsetEnd = ParentMeasure.PositionAndShape.RelativePosition.X + PositionAndShape.RelativePosition.X + XPadding + gOrnCon.PositionAndShape.BorderMarginRight;


                    if (orn == PlacementEnum.Above)
                    {
                        YPadding = -gOrnCon.PositionAndShape.BorderMarginBottom;
                        gOrnCon.PositionAndShape.RelativePosition = new PointF_2D(XPadding, YPadding);
                        yPosExtremity = gOrnCon.PositionAndShape.RelativePosition.Y + gOrnCon.PositionAndShape.BorderMarginTop;
                        // The sky line is only raised, never lowered. It is set to the ornament's
                        // top only when that top lies above the current minimum in the range.
                        if (yPosExtremity < sbc.getSkyLineMinInRange(sl, xOffset, xOffsetEnd))
                        {
                            sbc.setSkyLineInRange(sl, xOffset, xOffsetEnd, yPosExtremity);
                        }
                    }
                    else
                    {
                        YPadding = EngravingRules.BottomStaffLine - gOrnCon.PositionAndShape.BorderMarginTop;
                        gOrnCon.PositionAndShape.RelativePosition = new PointF_2D(XPadding, YPadding);
                        yPosExtremity = gOrnCon.PositionAndShape.RelativePosition.Y + gOrnCon.PositionAndShape.BorderMarginBottom;
                        if (yPosExtremity > sbc.getBottomLineMaxInRange(sl, xOffset, xOffsetEnd))
                        {
                            sbc.setBottomLineInRange(sl, xOffset, xOffsetEnd, yPosExtremity);
                        }
                    }
                }
                else
                {
                    // Grace notes before or after the entry narrow the range to the ornament's own
                    // margins, so the sky-line update does not spill over the grace notes.
                    if ((voiceEntry.GraceVoiceEntriesBefore != null) && (voiceEntry.GraceVoiceEntriesBefore.Count > 0))
                    {
                        xOffset = ParentMeasure.PositionAndShape.RelativePosition.X + PositionAndShape.RelativePosition.X + gOrnCon.PositionAndShape.BorderMarginLeft;
                    }


                    if ((voiceEntry.GraceVoiceEntriesAfter != null) && (voiceEntry.GraceVoiceEntriesAfter.Count > 0))
                    {
                        xOffsetEnd = ParentMeasure.PositionAndShape.RelativePosition.X + PositionAndShape.RelativePosition.X + gOrnCon.PositionAndShape.BorderMarginRight;
                    }

                    if (orn == PlacementEnum.Above)
                    {
                        float yOffset;
                        // A slur on the entry pushes the ornament a further 2 units away from the
                        // note.
                        if (voiceEntry.hasSlur())
                        {
                            yOffset = 2;
                        }
                        else
                        {
                            yOffset = 0;
                        }

                        // When the reference point (note plus stem end, less the beam clearance)
                        // lies below 0.5, the ornament just sits on top of the staff. Otherwise it
                        // is pushed up from that point until it stops overlapping.
                        if (baseNote.PositionAndShape.RelativePosition.Y + endpoint - anotherBeamOffset > 0.5)
                        {
                            gOrnCon.PositionAndShape.RelativePosition = new PointF_2D(0, -gOrnCon.PositionAndShape.BorderMarginBottom);
                        }
                        else
                        {
                            gOrnCon.PositionAndShape.computeNonOverlappingPositionWithMargin(PositionAndShape, ColDirEnum.Up,
                                new PointF_2D(0, baseNote.PositionAndShape.RelativePosition.Y + endpoint - anotherBeamOffset - yOffset));
                        }

                        // The bounding box is recomputed first, so that the entry's top margin
                        // includes the ornament before it is written into the sky line.
                        PositionAndShape.calculateBoundingBox();
                        yPosExtremity = PositionAndShape.BorderMarginTop;
                        if (yPosExtremity < sbc.getSkyLineMinInRange(sl, xOffset, xOffsetEnd))
                        {
                            sbc.setSkyLineInRange(sl, xOffset, xOffsetEnd, yPosExtremity);
                        }
                    }
                    else
                    {
                        float yOffset;
                        if (voiceEntry.hasSlur())
                        {
                            yOffset = 2;
                        }
                        else
                        {
                            yOffset = 0;
                        }
                        
                        // This is the mirror case below the staff, with 3.5 as the threshold and
                        // the bottom staff line as the resting place.
                        if (baseNote.PositionAndShape.RelativePosition.Y + endpoint + anotherBeamOffset < 3.5)
                        {
                            gOrnCon.PositionAndShape.RelativePosition = new PointF_2D(0, EngravingRules.BottomStaffLine - gOrnCon.PositionAndShape.BorderMarginTop);
                        }
                        else
                        {
                            gOrnCon.PositionAndShape.computeNonOverlappingPositionWithMargin(PositionAndShape, ColDirEnum.Down,
                                new PointF_2D(0, baseNote.PositionAndShape.RelativePosition.Y + endpoint + anotherBeamOffset + yOffset));
                        }
                        PositionAndShape.calculateBoundingBox();
                        yPosExtremity = PositionAndShape.BorderMarginBottom;
                        // The bottom line is only moved downward, when the entry now reaches
                        // further down than the current maximum in the range.
                        if (yPosExtremity > sbc.getBottomLineMaxInRange(sl, xOffset, xOffsetEnd))
                        {
                            sbc.setBottomLineInRange(sl, xOffset, xOffsetEnd, yPosExtremity);
                        }
                    }
                }


            }
        }

        /// <summary>
        /// checks if the current staffentry has crossed Beams, if at least on note is found with a crossed beam the flag is returned
        /// </summary>
        /// <returns>if the staffentry has a note with a crossBeam</returns>
        public bool hasCrossedBeams()
        {
            //checks every note of the staffentry for crossed beam, if one is found the flag is returned
            for (int i = 0, len = GraphicalVoiceEntries.Count; i < len; ++i)
            {
                List<GraphicalNote> notes = GraphicalVoiceEntries[i].Notes;
                for (int j = 0, jlen = notes.Count; j < jlen; j++)
                {
                    var gn = (PsGraphicalNote)notes[j];
                    // Returns on the first note that reports a crossed beam.
                    if (gn.hasCrossedBeam())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Handle the displaced notes.
        /// The basenote is the note, that is closest to the target, all other displaced notes are placed in the correct position in relation to the base note
        /// </summary>
        /// <param name="graphicalNotes">the notes that get moved</param>
        /// <param name="baseNote">the note that stays in place</param>
        private void calculateDisplacedNotesPosition(List<GraphicalNote> graphicalNotes, PsGraphicalNote baseNote, EngravingRules rules)
        {
            // the array contains all the yPositions of the stemmed notes
            float[] yStem = new float[graphicalNotes.Count];
            // the array contains the flags. if flag at the corresponding index is false the position is not counted
            bool[] modified = new bool[graphicalNotes.Count];

            //if the base Notes Stem is up or there is no stem, then the notes are being ordered in a way that when they are one on
            //the first position a stemDown is just under it, when there are two notes then the third should be one a stemDown area
            //is needed
            if ((baseNote.NoteStem != null && baseNote.NoteStem.Direction == StemEnum.StemUp) ||
                (baseNote.NoteStem == null && SourceStaffEntry != null && SourceStaffEntry.Link == null))
            {
                //sets the first yPosition of the stemmedNote
                yStem[0] = baseNote.PositionAndShape.RelativePosition.Y;
                //goes through all notes
                for (int i = 1; i < graphicalNotes.Count; i++)
                {
                    PsGraphicalNote gn = (PsGraphicalNote)graphicalNotes[i];
                    yStem[i] = gn.PositionAndShape.RelativePosition.Y;

                    //sets the position of the note if it is too close to its predecessor and has not been changed
                    if (Math.Abs(yStem[i] - yStem[i - 1]) < 1 && modified[i - 1] == false)
                    {
                        // Absolute positions are refreshed before each collision search, because
                        // the previous iteration may have moved a note.
                        PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();
                        gn.PositionAndShape.computeNonOverlappingPosition(PositionAndShape, ColDirEnum.Right,
                            new PointF_2D(baseNote.PositionAndShape.RelativePosition.X, yStem[i]));
                        modified[i] = true;
                    }
                }
            }
            //if the base note has a stem pointing down, the displaced notes are set to the left
            else if (baseNote.NoteStem != null && baseNote.NoteStem.Direction == StemEnum.StemDown)
            {
                yStem[graphicalNotes.Count - 1] = baseNote.PositionAndShape.RelativePosition.Y;
                //sets the posistion of the note if it is too close to its predecessor and has not been changed
                for (int i = graphicalNotes.Count - 2; i >= 0; i--)
                {
                    PsGraphicalNote gn = (PsGraphicalNote)graphicalNotes[i];
                    yStem[i] = gn.PositionAndShape.RelativePosition.Y;
                    if (Math.Abs(yStem[i] - yStem[i + 1]) < 1 && modified[i + 1] == false)
                    {
                        PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();
                        gn.PositionAndShape.computeNonOverlappingPosition(PositionAndShape, ColDirEnum.Left,
                            new PointF_2D(baseNote.PositionAndShape.RelativePosition.X, yStem[i]));
                        modified[i] = true;
                    }
                }
            }
            //otherwise every note that is too close to its predecessor is set to the right side of the base note
            else
            {
                yStem[0] = baseNote.PositionAndShape.RelativePosition.Y;
                for (int i = 1; i < graphicalNotes.Count; i++)
                {
                    PsGraphicalNote gn = (PsGraphicalNote)graphicalNotes[i];
                    yStem[i] = gn.PositionAndShape.RelativePosition.Y;
                    // In this branch every note within one space of its predecessor is moved
                    // right, whether or not the predecessor itself was moved.
                    if (Math.Abs(yStem[i] - yStem[i - 1]) < 1)
                    {
                        PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();
                        gn.PositionAndShape.computeNonOverlappingPosition(PositionAndShape, ColDirEnum.Right,
                            new PointF_2D(baseNote.PositionAndShape.RelativePosition.X, yStem[i]));
                    }
                }
            }
        }
        

        private bool doNoteListsCollide(List<GraphicalNote> notes1, List<GraphicalNote> notes2)
        {
            for (int i = 0, len = notes1.Count; i < len; ++i)
            {
                var gn_first_array = notes1[i];
                for (int j = 0, jlen = notes2.Count; j < jlen; j++)
                {
                    var gn_second_array = notes2[j];
                    // Notes within one space, inclusive, count as colliding, and a single such
                    // pair is enough.
                    if (Math.Abs(gn_second_array.PositionAndShape.RelativePosition.Y -
                                 gn_first_array.PositionAndShape.RelativePosition.Y) <= 1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// gets the position of the right margin for the placement of the dots
        /// </summary>
        /// <param name="graphicalNotes">the notes that are in the voiceEntry</param>
        /// <returns>the rightmost margin of the given notes</returns>
        private float findRightMarginFromSingleNoteListForDotPlacement(List<GraphicalNote> graphicalNotes)
        {
            // The margin starts at 0, so the result is never left of the entry origin.
            float rightMargin = 0;
            for (int i = 0, len = graphicalNotes.Count; i < len; ++i)
            {
                var gn = graphicalNotes[i];
                rightMargin = Math.Max(rightMargin,
                    gn.PositionAndShape.RelativePosition.X + gn.PositionAndShape.BorderMarginRight);
            }

            return rightMargin;
        }

        /// <summary>
        /// Dots move right past the notes of any other voice that collides with this one, so they
        /// do not land on another voice's heads.
        /// </summary>
        private float findRightMarginForDotPlacement(GraphicalVoiceEntry gve)
        {
            float rightMargin = findRightMarginFromSingleNoteListForDotPlacement(gve.Notes);
            //check other voiceEntries for collisions
            if (GraphicalVoiceEntries.Count > 1)
            {
                int currentVeIndex = GraphicalVoiceEntries.IndexOf(gve);
                for (int i = 0; i < GraphicalVoiceEntries.Count; i++)
                {
                    if (i != currentVeIndex)
                    {
                        if (doNoteListsCollide(gve.Notes, GraphicalVoiceEntries[i].Notes))
                        {
                            rightMargin = Math.Max(rightMargin, findRightMarginFromSingleNoteListForDotPlacement(GraphicalVoiceEntries[i].Notes));
                        }
                    }
                }
            }

            return rightMargin;
        }

        /// <summary>
        /// checks the octave rule for the accidental mark placement, if an accidental is in the same octave as another accidental
        /// they have to placed on the same position on the x axis, this method finds the accidentals that are in the same octave
        /// </summary>
        /// <param name="graphicalNotes">the graphical notes of the voiceEntry where the graphical note with the accidental is</param>
        /// <param name="accidentalNotes">the list of graphicalNotes that have accidentals (includes the graphicalNote)</param>
        /// <param name="graphicalNote">the graphical note with the accidental</param>
        /// <returns>the index in the list of those accidentalNotes that should have the same position on the x axis</returns>
        private List<int> checkOctaveRule(List<GraphicalNote> graphicalNotes, List<PsGraphicalNote> accidentalNotes,
            PsGraphicalNote graphicalNote)
        {
            List<int> indeces = new List<int>();
            if (graphicalNotes.Count > 0 && accidentalNotes.Count > 0 && graphicalNote != null)
            {
                // Only accidental notes with a lower index than the given one are compared. The
                // given note's own index is added first, and only when at least one match exists.
                // An empty result, or one with a single index, means the note is placed alone.
                int index = accidentalNotes.IndexOf(graphicalNote);
                NoteEnum n = graphicalNote.SourceNote.Pitch.FundamentalNote;
                for (int i = index - 1; i >= 0; i--)
                {
                    // The x values are compared with a tolerance of 0.0001, so notes that were
                    // displaced sideways never join a group with notes in the main column.
                    if (accidentalNotes[i] != graphicalNote &&
                        accidentalNotes[i].SourceNote.Pitch.FundamentalNote == n &&
                        Math.Abs(accidentalNotes[i].PositionAndShape.RelativePosition.X -
                                 graphicalNote.PositionAndShape.RelativePosition.X) < 0.0001f &&
                        (accidentalNotes[i].Accidental.Symbol == graphicalNote.Accidental.Symbol))
                    {
                        if (indeces.Contains(accidentalNotes.IndexOf(graphicalNote)) == false)
                        {
                            indeces.Add(accidentalNotes.IndexOf(graphicalNote));
                        }

                        indeces.Add(i);
                    }
                }
            }

            return indeces;
        }

        /// <summary>
        /// Gets the most left position of all the notes in the given indices
        /// </summary>
        /// <param name="accidentalNotes">The list of GraphicalNotes</param>
        /// <param name="indeces">The indices of the notes</param>
        /// <returns>the most left position of all the notes in the given indices</returns>
        private float findOctaveRuleXPosition(List<PsGraphicalNote> accidentalNotes, List<int> indeces)
        {
            float xPos = float.MaxValue;
            for (int i = 0, len = indeces.Count; i < len; ++i)
            {
                int index = indeces[i];
                if (xPos > accidentalNotes[index].Accidental.PositionAndShape.RelativePosition.X)
                {
                    xPos = accidentalNotes[index].Accidental.PositionAndShape.RelativePosition.X;
                }
            }

            return xPos;
        }

        /// <summary>
        /// finds the ornaments that are used in this staffentry
        /// </summary>
        /// <param name="voiceEntry">the voiceEntry that contains the ornament</param>
        /// <returns> the found graphical ornaments</returns>
        private GraphicalOrnamentContainer findGraphicalOrnamentContainerFromVoiceEntry(VoiceEntry voiceEntry)
        {
            for (int i = 0, len = GraphicalOrnamentContainers.Count; i < len; i++)
            {
                GraphicalOrnamentContainer graphicalOrnamentContainer = GraphicalOrnamentContainers[i];
                // Containers are matched by their source ornament container, and the first match
                // wins.
                if (graphicalOrnamentContainer.GetOrnamentContainer == voiceEntry.OrnamentContainer)
                {
                    return graphicalOrnamentContainer;
                }
            }

            return null;
        }
        private PsGraphicalNote findingBaseNoteForArticulationMarks(List<GraphicalNote> notes, GraphicalVoiceEntry gve)
        {
            // The notes list must not be empty, because both ends are read unconditionally.
            PsGraphicalNote firstNote = (PsGraphicalNote)notes[0];
            PsGraphicalNote lastNote = (PsGraphicalNote)notes[notes.Count - 1];
            PsGraphicalNote baseNote;

            bool multiVoice = ParentMeasure.hasMultipleVoices();
            if (!multiVoice)
            {
                if (lastNote.NoteStem != null && lastNote.NoteStem.Direction == StemEnum.StemDown)
                {
                    baseNote = lastNote;
                }
                else if (firstNote.NoteStem != null && firstNote.NoteStem.Direction == StemEnum.StemUp)
                {
                    baseNote = firstNote;
                }
                else
                {
                    // In one voice with no decisive stem, the base note is the one nearer the
                    // middle line (y = 2). For example, with the first note at 1 and the last at
                    // 3, the first note is chosen. With the first at 2.5 and the last at 1.5,
                    // |0.5| is not greater than |0.5|, so the first note is chosen.
                    if (notes.Count == 1)
                    {
                        baseNote = firstNote;
                    }
                    else if (firstNote.PositionAndShape.RelativePosition.Y <= 2)
                    {
                        baseNote = firstNote;
                    }
                    else if (lastNote.PositionAndShape.RelativePosition.Y > 2)
                    {
                        baseNote = lastNote;
                    }
                    else
                    {
                        float min = Math.Abs(firstNote.PositionAndShape.RelativePosition.Y - 2);
                        float max = Math.Abs(lastNote.PositionAndShape.RelativePosition.Y - 2);
                        if (min > max)
                        {
                            baseNote = lastNote;
                        }
                        else
                        {
                            baseNote = firstNote;
                        }
                    }
                }
            }
            else
            {
                // In a measure with several voices, a linked voice uses its first note when that
                // note has a stem, and other voices use their last note when that note has a stem.
                // Each falls back to the other end.
                if (gve.ParentVoiceEntry.ParentVoice is LinkedVoice)
                {
                    baseNote = firstNote.NoteStem != null ? firstNote: lastNote;
                }
                else
                {
                    baseNote = lastNote.NoteStem != null ? lastNote : firstNote;
                }
            }

            return baseNote;

        }
    }
}
