/*
 * Turns a source Beam and the graphical notes that join it into drawable beam lines and a bounding
 * box. Notes arrive one by one through addOrInsertGraphicalNote and are kept in timestamp order
 * until isFilled reports that every note of the source beam is present. The expected order is
 * then: initializeBeamEnumsList, which gives Beams one empty list per note;
 * calculateBeamEnumsFromExtendedList, which fills NumberOfLinesList and Beams from note lengths;
 * and computeLines, which runs the stem calculator, turns the enum lists into GraphicalLine
 * segments in Lines and sets the bounding box through calcPsi. The Crossed flag switches positions
 * from measure-relative to music-system-relative coordinates, both in computeBeamPosition and in
 * calcPsi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical.NoteBindingElements
{
    public class GraphicalBeam : GraphicalObject
    {
        #region Fields
        // Contains a list of all the beams (number of lines list) for each graphical note in the GraphicalBeam object
        public List<List<BeamEnum>> Beams { get; } = new List<List<BeamEnum>>();

        // The graphical notes in the beam
        public List<PsGraphicalNote> Notes { get; } = new List<PsGraphicalNote>();

        // The beam lines used to render the beam
        public List<GraphicalLine> Lines { get; } = new List<GraphicalLine>();

        // List that yields the number of lines per beam in a group of beams (excluding non-beamable note events such as breaks)
        public List<int> NumberOfLinesList { get; } = new List<int>();
        #endregion

        #region Constructors
        // Create a new Graphical Beam taking as input a Beam object
        public GraphicalBeam(Beam beam)
        {
            // Crossed must be set before computeLines to take effect, since computeBeamPosition
            // and calcPsi both read it.
            GetBeam = beam;
            Crossed = false;
            Linked = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The source beam object
        /// </summary>
        public Beam GetBeam { get; }

        // True if the beam is crossing several stave lines
        public bool Crossed { get; set; }

        // True if the beam is linked to the next one
        public bool Linked { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Add or insert a new graphical note in the beam based on the ordering defined by their timestamps
        /// </summary>
        /// <param name="graphicalNote"></param>
        public void addOrInsertGraphicalNote(PsGraphicalNote graphicalNote)
        {
            // Scans from the end for the last note whose timestamp is not later than the new one
            // and inserts right after it, so equal timestamps keep arrival order. Example: with
            // timestamps 0, 1/8, 1/4 a new 1/8 note lands at index 2; a note earlier than all of
            // them fails every test and goes to index 0 when the scan reaches i == 0.
            if (Notes.Count == 0)
            {
                Notes.Add(graphicalNote);
            }
            else
            {
                for (int i = Notes.Count - 1; i >= 0; i--)
                {
                    if (Notes[i].SourceNote.getAbsoluteTimestamp() <= graphicalNote.SourceNote.getAbsoluteTimestamp())
                    {
                        Notes.Insert(i + 1, graphicalNote);
                        break;
                    }
                    if (i == 0)
                    {
                        Notes.Insert(0, graphicalNote);
                    }
                }
            }
        }

        // Create a Beam Enums list for each graphical note added
        public void initializeBeamEnumsList()
        {
            // Appends and does not clear, so Beams has exactly Notes.Count lists only when it
            // starts empty and the beam is already filled.
            for (int i = 0; i < Notes.Count; i++)
            {
                Beams.Add(new List<BeamEnum>());
            }
        }

        // Returns true if all of the Beam's notes are in the GraphicalBeam
        // (The number of notes in the GraphicalBeam matches the Beam's note count)
        public bool isFilled()
        {
            // A missing source beam counts as not filled. Only the counts are compared, not which
            // notes are present.
            if (GetBeam == null)
            {
                return false;
            }
            return GetBeam.Notes.Count == Notes.Count;
        }

        // Checks if the notes in the GraphicalBeam are spread over several staff lines
        public bool isMultiStaff()
        {
            // An unfilled beam is never reported as multi-staff. Otherwise each later note's staff
            // line is compared by reference with the first note's, and one differing line is
            // enough.
            if (!isFilled())
            {
                return false;
            }
            StaffLine staffLine1 = Notes[0].ParentStaffEntry.ParentMeasure.ParentStaffLine;
            for (int i = 1; i < Notes.Count; i++)
            {
                PsStaffEntry staffEntry = (PsStaffEntry)Notes[i].ParentStaffEntry;
                if (staffEntry.ParentMeasure.ParentStaffLine != staffLine1)
                {
                    return true;
                }
            }
            return false;
        }

        // Get the index of the line with the greatest beam width
        public int getLongestLineIndex()
        {
            // An empty list gives -1, which callers must check. Width is End.X minus Start.X; the
            // strict comparison keeps the first line on ties, e.g. widths 4, 6, 6 give index 1.
            if (Lines.Count == 0)
            {
                return -1;
            }

            if (Lines.Count == 1)
            {
                return 0;
            }

            int numInd = 0;
            float maxX = float.MinValue;
            for (int i = 0; i < Lines.Count; i++)
            {
                if (maxX < Lines[i].End.X - Lines[i].Start.X)
                {
                    maxX = Lines[i].End.X - Lines[i].Start.X;
                    numInd = i;
                }
            }

            return numInd;
        }

        // Get the index of the line with the smallest vertical position
        public int getHighestBeamLineIndex()
        {
            // Both endpoints of every line are compared, so a sloped line counts by its smaller Y.
            // Example: lines with (Start.Y 3, End.Y 5) and (4, 2) give index 1, because 2 is the
            // smallest value. Ties keep the earlier line.
            if (Lines.Count == 0)
            {
                return -1;
            }

            if (Lines.Count == 1)
            {
                return 0;
            }

            int numInd = 0;
            float maxY = float.MaxValue;
            for (int i = 0; i < Lines.Count; i++)
            {
                if (maxY > Lines[i].Start.Y)
                {
                    maxY = Lines[i].Start.Y;
                    numInd = i;
                }
                if (maxY > Lines[i].End.Y)
                {
                    maxY = Lines[i].End.Y;
                    numInd = i;
                }
            }

            return numInd;
        }

        // Get the index of the line with the greatest vertical position
        public int getLowestBeamLineIndex()
        {
            // Mirror of getHighestBeamLineIndex: the largest Y among both endpoints wins, so the
            // same two example lines give index 0 because of End.Y 5.
            if (Lines.Count == 0)
            {
                return -1;
            }

            if (Lines.Count == 1)
            {
                return 0;
            }

            int numInd = 0;
            float maxY = float.MinValue;
            for (int i = 0; i < Lines.Count; i++)
            {
                if (maxY < Lines[i].Start.Y)
                {
                    maxY = Lines[i].Start.Y;
                    numInd = i;
                }
                if (maxY < Lines[i].End.Y)
                {
                    maxY = Lines[i].End.Y;
                    numInd = i;
                }
            }

            return numInd;
        }

        /// <summary>
        /// Computes a list of segments required to render the beam
        /// </summary>
        public void computeLines(EngravingRules rules)
        {
            // Cannot beam only one note
            if (Notes.Count < 2)
            {
                return;
            }

            // Check if the beam consists of grace notes
            bool graceNotesBeam = false;
            // Only the first note is checked: the IsGrace flag behind its graphical voice entry
            // decides grace scaling for the whole beam, which shrinks both the hook length and the
            // spacing between line depths.
            if (Notes[0].ParentVoiceEntry != null && Notes[0].ParentVoiceEntry.ParentVoiceEntry.IsGrace)
            {
                graceNotesBeam = true;
            }

            // Calculate the ideal stem height
            StemCalculator stemCalculator = new StemCalculator(rules);
            // Stem lengths are set before any beam point is computed, because computeBeamPosition
            // reads each stem's end point.
            stemCalculator.computeIdealBeamStemsLength(this, graceNotesBeam);

            // Create a vector that represents the start of each new beam
            int numberOfBeams = NumberOfLinesList.Max();
            PointF_2D?[] beamsBegin = new PointF_2D?[numberOfBeams];
            for (int i = 0; i < numberOfBeams; i++)
            {
                beamsBegin[i] = null;
            }

            // Clearing lets computeLines be rerun without duplicating segments.
            Lines.Clear();

            // Assign a GraphicalBeam to all GraphicalNotes contained into the GraphicalBeam object that are connected to a chord, after
            // having assigned a stem to the chord
            for (int i = 0; i < Notes.Count; i++)
            {
                // A note without its own stem is swapped for the last graphical note found for the
                // same source voice entry in its staff entry. That note is pointed back at this
                // beam, and later steps work with it instead.
                if (Notes[i].NoteStem == null)
                {
                    List<GraphicalNote> graphicalNotesList = ((PsStaffEntry)Notes[i].ParentStaffEntry).findVoiceEntryGraphicalNotes(Notes[i].SourceNote.ParentVoiceEntry);
                    PsGraphicalNote graphicalNote = (PsGraphicalNote)graphicalNotesList[graphicalNotesList.Count - 1];
                    graphicalNote.Beam = this;
                    Notes[i] = graphicalNote;
                }
            }

            // Compute the beam start/end offsets from the main beam
            float totalLength = rules.BeamForwardLength;
            if (graceNotesBeam)
            {
                totalLength *= rules.GraceNoteScalingFactor;
            }
            float xOffset = 0;
            float yOffset = 0;
            // The offsets point along the depth-0 line from the first to the last note, so hooks
            // follow the beam's slope.
            parametricEquation(ref xOffset, ref yOffset, totalLength, rules, graceNotesBeam);

            // Compute the beam lines
            for (int i = 0; i < Beams.Count; i++)
            {
                // graphicalNote1 falls back to the first note of its voice entry only if that note
                // has a stem; the break ends the search after that single note whatever its stem.
                PsGraphicalNote graphicalNote1 = Notes[i];
                if (graphicalNote1.NoteStem == null)
                {
                    List<GraphicalNote> graphicalNotesList = graphicalNote1.ParentVoiceEntry.Notes;
                    foreach (PsGraphicalNote graphicalNote in graphicalNotesList)
                    {
                        if (graphicalNote.NoteStem != null)
                        {
                            graphicalNote1 = graphicalNote;
                        }
                        break;
                    }
                }

                // Beams[i] lists markers only for the deepest lines at this note, so its j-th
                // marker sits at depth j + beamsDiff. Example: counts 1, 2, 1 give Beams [Begin],
                // [Backward], [End]; for the middle note beamsDiff is 2 - 1 = 1, so its hook is
                // drawn at depth 1 while the outer notes open and close depth 0.
                int beamsNum = Beams[i].Count;
                int beamsDiff = NumberOfLinesList[i] - beamsNum;
                for (int j = 0; j < Beams[i].Count; j++)
                {
                    int curBeamInd = j + beamsDiff;
                    switch (Beams[i][j])
                    {
                        case BeamEnum.BeamBegin:
                            // An existing open start at this depth is kept, so the earliest begin
                            // wins.
                            if (!beamsBegin[curBeamInd].HasValue)
                            {
                                PointF_2D pointsXy1 = computeBeamPosition(graphicalNote1, curBeamInd, rules, graceNotesBeam);
                                beamsBegin[curBeamInd] = pointsXy1;
                            }

                            break;
                        case BeamEnum.BeamEnd:
                            // A line is drawn only if a start is open at this depth; the slot is
                            // reset either way so a later begin can reuse it.
                            if (beamsBegin[curBeamInd].HasValue)
                            {
                                PointF_2D pointsXy1 = computeBeamPosition(graphicalNote1, curBeamInd, rules, graceNotesBeam);
                                GraphicalLine line = new GraphicalLine(beamsBegin[curBeamInd].Value, pointsXy1, 0, 0);
                                Lines.Add(line);
                            }

                            beamsBegin[curBeamInd] = null;
                            break;
                        case BeamEnum.BeamBackward:
                            {
                                // A backward hook runs from the point moved back by the offsets up
                                // to the note; a forward hook runs from the note out by the
                                // offsets.
                                PointF_2D pointsXy1 = computeBeamPosition(graphicalNote1, curBeamInd, rules, graceNotesBeam);
                                PointF_2D pointsXy2 = new PointF_2D(pointsXy1.X - xOffset, pointsXy1.Y - yOffset);
                                GraphicalLine line = new GraphicalLine(pointsXy2, pointsXy1, 0, 0);
                                Lines.Add(line);
                                break;
                            }
                        case BeamEnum.BeamForward:
                            {
                                PointF_2D pointsXy1 = computeBeamPosition(graphicalNote1, curBeamInd, rules, graceNotesBeam);
                                PointF_2D pointsXy2 = new PointF_2D(pointsXy1.X + xOffset, pointsXy1.Y + yOffset);
                                GraphicalLine line = new GraphicalLine(pointsXy1, pointsXy2, 0, 0);
                                Lines.Add(line);
                                break;
                            }
                    }
                }
            }

            // Runs only for a crossed beam with at least two lines, unless
            // areStartNoteAndEndNoteOnSameStaff reports a multi-staff beam whose first and last
            // notes share a staff. The end points of the first two lines are exchanged, and the
            // slope of the new first line is then used to stretch or shrink the stems of the inner
            // notes to meet it.
            if (Crossed && Lines.Count > 1 && !areStartNoteAndEndNoteOnSameStaff())
            {
                PointF_2D startPoint = Lines[0].End;
                Lines[0].End = Lines[1].End;
                Lines[1].End = startPoint;

                // First beam line of the starting staff
                PsGraphicalNote beamStartNote = Notes[0];

                // Last beam line of the ending staff
                PsGraphicalNote beamEndNote = Notes[Notes.Count - 1];

                // A note without its own stem borrows the stem of the last note in its voice
                // entry, but its position below is still read from the beam's first note itself.
                Stem upStem = null;
                if (Notes[0].NoteStem == null)
                {
                    upStem = ((PsGraphicalNote)Notes[0].ParentVoiceEntry.Notes.Last()).NoteStem;
                }
                else
                {
                    upStem = beamStartNote.NoteStem;
                }

                float upStemPosY = beamStartNote.PositionAndShape.RelativePosition.Y;
                float upStemPosX = beamStartNote.ParentStaffEntry.PositionAndShape.RelativePosition.X;

                Stem lowStem = null;
                if (beamEndNote.NoteStem == null)
                {
                    lowStem = ((PsGraphicalNote)beamEndNote.ParentVoiceEntry.Notes.Last()).NoteStem;
                }
                else
                {
                    lowStem = beamEndNote.NoteStem;
                }

                float lowStemPosY = beamEndNote.PositionAndShape.RelativePosition.Y;
                float lowStemPosX = beamEndNote.ParentStaffEntry.PositionAndShape.RelativePosition.X;

                GraphicalLine beamLine = Lines[0];
                // Slope of the first line after the swap, as Y change per unit of X. Example:
                // start (0, 10) and end (20, 14) give 0.2.
                float m2 = (beamLine.End.Y - beamLine.Start.Y) / (beamLine.End.X - beamLine.Start.X);

                // Every note except the first and the last; with two notes this is empty and no
                // stem changes.
                PsGraphicalNote[] secondaryGraphicalNotes = Notes.Skip(1).Take(Notes.Count - 2).ToArray();

                for (int i = 0, len = secondaryGraphicalNotes.Length; i < len; ++i)
                {
                    PsGraphicalNote secondaryGraphicalNote = secondaryGraphicalNotes[i];
                    Stem secondaryStem = null;
                    float secondaryStemPosY;
                    float secondaryStemPosX;
                    if (secondaryGraphicalNote.NoteStem == null)
                    {
                        PsGraphicalNote graphicalNote = (PsGraphicalNote)secondaryGraphicalNote.ParentVoiceEntry.Notes.Last();
                        secondaryStem = graphicalNote.NoteStem;
                        secondaryStemPosY = graphicalNote.PositionAndShape.RelativePosition.Y;
                        secondaryStemPosX = graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X;
                    }
                    else
                    {
                        secondaryStem = secondaryGraphicalNote.NoteStem;
                        secondaryStemPosY = secondaryGraphicalNote.PositionAndShape.RelativePosition.Y;
                        secondaryStemPosX = secondaryGraphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X;
                    }

                    // diffX is measured from the first note's staff entry in both branches below.
                    float diffX = secondaryStemPosX - upStemPosX;
                    // Stems pointing the same way as the first note's stem are fitted from that
                    // stem and the first note's Y. All others are fitted from the last note's stem
                    // and Y.
                    if (secondaryStem != null && upStem != null && secondaryStem.Direction == upStem.Direction)
                    {
                        // newLength is the reference stem length plus how far this note lies off
                        // the slope. Example: m2 0.2, diffX 10 and the note 1 unit below the first
                        // note give diffYNote = 1 - 2 = -1, so an up stem of length 3.5 yields a
                        // target of 2.5.
                        float diffYNote = secondaryStemPosY - upStemPosY - diffX * m2;
                        float newLength = upStem.Length + diffYNote;
                        // Changes of 0.01 or less are ignored. The end point moves in Y by the
                        // length difference; for example, lengthening from 2.5 to 3 lowers
                        // EndPoint.Y by 0.5. The staff entry's bounding box is then recalculated
                        // so it covers the new stem.
                        if (Math.Abs(newLength - secondaryStem.Length) > 0.01f)
                        {
                            secondaryStem.updateStem(
                                secondaryStem.StartPoint,
                                new PointF_2D(
                                    secondaryStem.EndPoint.X,
                                    secondaryStem.EndPoint.Y - (newLength - secondaryStem.Length)
                                )
                            );
                            secondaryGraphicalNote.ParentStaffEntry.PositionAndShape.calculateBoundingBox();
                        }
                    }
                    else
                    {
                        float diffYNote = secondaryStemPosY - lowStemPosY - diffX * m2;
                        float newLength = lowStem.Length + diffYNote;
                        if (Math.Abs(newLength - secondaryStem.Length) > 0.01f)
                        {
                            secondaryStem.updateStem(
                                secondaryStem.StartPoint,
                                new PointF_2D(
                                    secondaryStem.EndPoint.X,
                                    secondaryStem.EndPoint.Y - (newLength - secondaryStem.Length)
                                )
                            );
                            secondaryGraphicalNote.ParentStaffEntry.PositionAndShape.calculateBoundingBox();
                        }
                    }
                }
            }

            // Runs last so the bounding box reflects the final lines, including the swap above.
            calcPsi(rules);
        }

        /// Compute the beam enums of each note from the number of beam lines of the neighbouring notes
        public void calculateBeamEnumsFromExtendedList()
        {
            // Requires GetBeam to be non-null and Beams to hold at least GetBeam.Notes.Count
            // lists. numFlags is 0.125 divided by the note length's real value, and each doubling
            // band adds a line: 0.125 gives numFlags 1 and one line, 0.0625 gives 2 and two lines,
            // and 0.03125 gives 4 and three lines.
            for (int i = 0; i < GetBeam.Notes.Count; i++)
            {
                Note note = GetBeam.Notes[i];
                Fraction length = note.Length;
                float numFlags = 0.125f / length.RealValue;
                int res = 0;
                // Values up to 1, and any value above 16, leave res at 0, so such notes get a
                // single line.
                if (numFlags > 1 && numFlags <= 2)
                {
                    res = 1;
                }
                else if (numFlags > 2 && numFlags <= 4)
                {
                    res = 2;
                }
                else if (numFlags > 4 && numFlags <= 8)
                {
                    res = 3;
                }
                else if (numFlags > 8 && numFlags <= 16)
                {
                    res = 4;
                }

                // Tuplet notes get one line fewer, but never fewer than one line in total.
                if (note.NoteTuplet != null)
                {
                    res = Math.Max(0, res - 1);
                }
                NumberOfLinesList.Add(1 + res);
            }

            // Each note compares its line count with its neighbours, treating a missing neighbour
            // as 0. Lines shared with the previous note but not the next end here; lines shared
            // with the next but not the previous begin here; lines shared with neither become
            // hooks. Example: counts 2, 1 give [Begin, Forward] for the first note and [End] for
            // the second.
            for (int i = 0; i < GetBeam.Notes.Count; i++)
            {
                int curNumFlags = NumberOfLinesList[i];

                int prevNumFlags;
                if (i > 0)
                {
                    prevNumFlags = NumberOfLinesList[i - 1];
                }
                else
                {
                    prevNumFlags = 0;
                }

                int nextNumFlags;
                if (i < GetBeam.Notes.Count - 1)
                {
                    nextNumFlags = NumberOfLinesList[i + 1];
                }
                else
                {
                    nextNumFlags = 0;
                }

                // Hooks point forward only when the next note has more lines than the previous
                // one; equal neighbours give 0 and so a backward hook.
                int value = nextNumFlags - prevNumFlags;
                for (int j = 0; j < Math.Min(prevNumFlags, curNumFlags) - nextNumFlags; j++)
                {
                    Beams[i].Add(BeamEnum.BeamEnd);
                }

                // Begins and hooks are only added when this note has more lines than the previous
                // one.
                if (curNumFlags - prevNumFlags > 0)
                {
                    for (int j = 0; j < Math.Min(nextNumFlags, curNumFlags) - prevNumFlags; j++)
                    {
                        Beams[i].Add(BeamEnum.BeamBegin);
                    }

                    for (int j = 0; j < curNumFlags - Math.Max(nextNumFlags, prevNumFlags); j++)
                    {

                        if (value > 0)
                        {
                            Beams[i].Add(BeamEnum.BeamForward);
                        }
                        else
                        {
                            Beams[i].Add(BeamEnum.BeamBackward);
                        }
                    }
                }
            }
        }
        #endregion

        #region Helper Methods

        // Check the height of each single beamed over the rule engraving
        private float calculateLinesHeight(EngravingRules rules)
        {
            // One line gives twice BeamWidth. Otherwise the height is the Y distance between the
            // start points of the highest and lowest lines plus twice BeamWidth; for example,
            // starts at 10 and 11.5 with BeamWidth 0.5 give 2.5. With no lines, the else path
            // returns 0.
            float lineHeight = 0;
            if (Lines.Count == 1)
            {
                lineHeight = 2 * rules.BeamWidth;
            }
            else
            {
                // A negative index (no lines) gives a height of 0.
                if (getHighestBeamLineIndex() < 0 || getLowestBeamLineIndex() < 0)
                {
                    return 0;
                }
                GraphicalLine highestLine = Lines[getHighestBeamLineIndex()];
                GraphicalLine lowestLine = Lines[getLowestBeamLineIndex()];
                lineHeight = Math.Abs(highestLine.Start.Y - lowestLine.Start.Y) + 2 * rules.BeamWidth;
            }
            return lineHeight;
        }

        // Check if the stem is too long of too small and fix the structure
        private void checkMinMaxStemsLength(EngravingRules rules)
        {
            // initialize the distances to be checked
            float maxDistance = float.MinValue;
            float minDistance = float.MaxValue;

            // Reads the current Lines, so the height reflects whatever computeLines last produced.
            float lineHeight = calculateLinesHeight(rules);

            for (int i = 0, len = Notes.Count; i < len; ++i)
            {
                PsGraphicalNote note = Notes[i];
                Stem stemUnderTreatment = null;

                // lastNote is element 0 and firstNote the final element of the voice entry's
                // notes; the stem comes from the note itself or, if it has none, from that final
                // element.
                List<GraphicalNote> beamedNotes = note.ParentVoiceEntry.Notes;
                PsGraphicalNote lastNote = (PsGraphicalNote)beamedNotes[0];
                PsGraphicalNote firstNote = (PsGraphicalNote)beamedNotes[beamedNotes.Count - 1];

                if (note.NoteStem == null)
                {
                    stemUnderTreatment = firstNote.NoteStem;
                }
                else
                {
                    stemUnderTreatment = note.NoteStem;
                }

                if (stemUnderTreatment == null)
                {
                    continue;
                }

                float stemLength = stemUnderTreatment.Length;

                // Retrieve the distance between the beginning of the stem and the beam line for the last note beamed
                stemLength -= lastNote.PositionAndShape.RelativePosition.Y - firstNote.PositionAndShape.RelativePosition.Y;

                // Retrieve the smallest and greatest value we have
                maxDistance = Math.Max(maxDistance, stemLength);
                minDistance = Math.Min(minDistance, stemLength);
            }

            // Check if the greatest length is greater than the maximum stem length in the
            // engraving rules, in that case fix the stem and all the notes displaced
            if (maxDistance > rules.StemMaxLength)
            {
                // newRelativeHeight is the smaller of how far the shortest stem exceeds
                // StemMinLength and how far StemMinLength exceeds lineHeight, and nothing changes
                // unless both are positive. Example: minDistance 4, StemMinLength 2.5 and
                // lineHeight 1.5 give min(1.5, 1) = 1.
                float newRelativeHeight = Math.Min(
                    minDistance - rules.StemMinLength,
                    rules.StemMinLength - lineHeight
                );
                if (newRelativeHeight > 0)
                {
                    // direction stays StemUp unless some treated stem is not up; all beam lines
                    // are afterwards shifted in that single direction.
                    StemEnum direction = StemEnum.StemUp;
                    for (int i = 0, len = Notes.Count; i < len; ++i)
                    {
                        PsGraphicalNote note = Notes[i];
                        Stem stemUnderTreatment = null;

                        List<GraphicalNote> beamedNotes = note.ParentVoiceEntry.Notes;
                        PsGraphicalNote firstNote = (PsGraphicalNote)beamedNotes[beamedNotes.Count - 1];

                        if (note.NoteStem == null)
                        {
                            stemUnderTreatment = firstNote.NoteStem;
                        }
                        else
                        {
                            stemUnderTreatment = note.NoteStem;
                        }

                        if (stemUnderTreatment == null)
                        {
                            continue;
                        }

                        // PointF_2D is a value type (it is used as PointF_2D?), so the edited
                        // stemEnd only reaches the stem through updateStem.
                        PointF_2D stemEnd = stemUnderTreatment.EndPoint;
                        if (stemUnderTreatment.Direction == StemEnum.StemUp)
                        {
                            stemEnd.Y += newRelativeHeight;
                        }
                        else
                        {
                            stemEnd.Y -= newRelativeHeight;
                            direction = StemEnum.StemDown;
                        }

                        stemUnderTreatment.updateStem(stemUnderTreatment.StartPoint, stemEnd);
                        note.ParentStaffEntry.PositionAndShape.calculateBoundingBox();
                    }

                    // Resolve the line of the beam
                    for (int i = 0; i < Lines.Count; i++)
                    {
                        GraphicalLine line = Lines[i];
                        // Lines move by the same amount as the stem ends, in the direction chosen
                        // above, so they stay attached.
                        if (direction == StemEnum.StemUp)
                        {
                            line.Start = new PointF_2D(line.Start.X, line.Start.Y + newRelativeHeight);
                            line.End = new PointF_2D(line.End.X, line.End.Y + newRelativeHeight);
                        }
                        else
                        {
                            line.Start = new PointF_2D(line.Start.X, line.Start.Y - newRelativeHeight);
                            line.End = new PointF_2D(line.End.X, line.End.Y - newRelativeHeight);
                        }
                    }
                }
            }

            // Check if the smallest length is smaller than
            // the minimum allowed distance between the note head and the beam line
            if (minDistance - lineHeight < rules.StemMinAllowedDistanceBetweenNoteHeadAndBeamLine)
            {
                // delta is the absolute gap between the shortest stem and the line height.
                // Example: minDistance 2 and lineHeight 2.5 give -0.5, below a positive allowed
                // distance, and delta 0.5; up stems then get EndPoint.Y reduced by 0.5, and the
                // lines move with them. minDistance is still the value measured before the first
                // correction.
                float delta = Math.Abs(minDistance - lineHeight);
                StemEnum direction = StemEnum.StemUp;
                for (int i = 0, len = Notes.Count; i < len; ++i)
                {
                    PsGraphicalNote note = Notes[i];
                    Stem stemUnderTreatment = null;

                    List<GraphicalNote> beamedNotes = note.ParentVoiceEntry.Notes;
                    PsGraphicalNote firstNote = (PsGraphicalNote)beamedNotes[beamedNotes.Count - 1];

                    if (note.NoteStem == null)
                    {
                        stemUnderTreatment = firstNote.NoteStem;
                    }
                    else
                    {
                        stemUnderTreatment = note.NoteStem;
                    }

                    if (stemUnderTreatment == null)
                    {
                        continue;
                    }

                    PointF_2D stemEnd = stemUnderTreatment.EndPoint;
                    if (stemUnderTreatment.Direction == StemEnum.StemUp)
                    {
                        stemEnd.Y -= delta;
                    }
                    else
                    {
                        stemEnd.Y += delta;
                        direction = StemEnum.StemDown;
                    }

                    stemUnderTreatment.updateStem(stemUnderTreatment.StartPoint, stemEnd);
                    note.ParentStaffEntry.PositionAndShape.calculateBoundingBox();
                }

                // Resolve the line of the beam
                for (int i = 0; i < Lines.Count; i++)
                {
                    GraphicalLine line = Lines[i];
                    if (direction == StemEnum.StemUp)
                    {
                        line.Start = new PointF_2D(line.Start.X, line.Start.Y - delta);
                        line.End = new PointF_2D(line.End.X, line.End.Y - delta);
                    }
                    else
                    {
                        line.Start = new PointF_2D(line.Start.X, line.Start.Y + delta);
                        line.End = new PointF_2D(line.End.X, line.End.Y + delta);
                    }
                }
            }
        }

        /// <summary>
        /// Calculate PSI and calculate the borders of the beam
        ///
        /// The BoundingBox is calculated relative to the GraphicalMeasure of the first note
        /// of the beam, or relative to its music system if the beam is crossed
        /// </summary>
        /// <param name="rules"></param>
        private void calcPsi(EngravingRules rules)
        {
            // The parent box matches the coordinate space of computeBeamPosition: the measure for
            // a normal beam, and the music system when Crossed adds the staff line and measure
            // offsets.
            if (!Crossed)
            {
                BoundingBox boundingBox1 = Notes[0].ParentStaffEntry.ParentMeasure.PositionAndShape;
                boundingBox = new BoundingBox(this, boundingBox1, false);
            }
            else
            {
                BoundingBox boundingBox1 = Notes[0].ParentStaffEntry.ParentMeasure.ParentStaffLine.ParentMusicSystem.PositionAndShape;
                boundingBox = new BoundingBox(this, boundingBox1, false);
            }
            // With no lines, the box keeps its parent but gets no borders.
            int highestIndex = getHighestBeamLineIndex();
            int lowestIndex = getLowestBeamLineIndex();

            // A negative index (no lines) leaves the box without borders.
            if (highestIndex < 0 || lowestIndex < 0)
            {
                return;
            }

            PointF_2D minStart, maxEnd;

            // minStart is the higher endpoint (smaller Y) of the highest line, and maxEnd the
            // lower endpoint of the lowest line.
            if (Lines[highestIndex].Start.Y > Lines[highestIndex].End.Y)
            {
                minStart = Lines[highestIndex].End;
            }
            else
            {
                minStart = Lines[highestIndex].Start;
            }

            if (Lines[lowestIndex].Start.Y > Lines[lowestIndex].End.Y)
            {
                maxEnd = Lines[lowestIndex].Start;
            }
            else
            {
                maxEnd = Lines[lowestIndex].End;
            }

            // The origin sits at the longest line's start X and halfway between the top and bottom
            // points; borders extend half a BeamWidth beyond them. Example: minStart.Y 2, maxEnd.Y
            // 6 and BeamWidth 0.5 give origin Y 4, BorderTop -2.25 and BorderBottom 2.25, with
            // BorderRight equal to the longest line's width. The margins copy the borders.
            boundingBox.RelativePosition = new PointF_2D(Lines[getLongestLineIndex()].Start.X, minStart.Y + (maxEnd.Y - minStart.Y) / 2);
            boundingBox.BorderLeft = 0;
            boundingBox.BorderRight = Lines[getLongestLineIndex()].End.X - Lines[getLongestLineIndex()].Start.X;
            boundingBox.BorderTop = minStart.Y - boundingBox.RelativePosition.Y - rules.BeamWidth / 2;
            boundingBox.BorderBottom = maxEnd.Y - boundingBox.RelativePosition.Y + rules.BeamWidth / 2;
            boundingBox.BorderMarginLeft = boundingBox.BorderLeft;
            boundingBox.BorderMarginRight = boundingBox.BorderRight;
            boundingBox.BorderMarginTop = boundingBox.BorderTop;
            boundingBox.BorderMarginBottom = boundingBox.BorderBottom;
        }

        // Return if the beam is spanning multiple staff lines while its first and last notes belong to the same staff
        private bool areStartNoteAndEndNoteOnSameStaff()
        {
            // Staffs are compared by reference through each note's staff line; an unfilled beam,
            // or one on a single staff line, gives false.
            if (isMultiStaff())
            {
                PsGraphicalNote beamStartNote = Notes[0];
                PsGraphicalNote beamEndNote = Notes[Notes.Count - 1];
                if (beamStartNote.ParentStaffEntry.ParentMeasure.ParentStaffLine.ParentStaff ==
                    beamEndNote.ParentStaffEntry.ParentMeasure.ParentStaffLine.ParentStaff)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the point at distance length from the first note's depth-0 beam point toward the
        /// last note's, and returns it relative to the first point. The expression reduces to t
        /// times the difference: points (0, 0) and (30, 40) give d 50, and length 1.25 gives t
        /// 0.025 with offsets 0.75 and 1.
        /// </summary>
        private void parametricEquation(ref float xOffset, ref float yOffset, float length, EngravingRules rules, bool grace)
        {
            PointF_2D newPoint1 = computeBeamPosition(Notes[0], 0, rules, grace);
            PointF_2D newPoint2 = computeBeamPosition(Notes[Notes.Count - 1], 0, rules, grace);

            float d = euclideanDistance(newPoint1, newPoint2);
            float t = length / d;

            xOffset = (1 - t) * newPoint1.X + t * newPoint2.X - newPoint1.X;
            yOffset = (1 - t) * newPoint1.Y + t * newPoint2.Y - newPoint1.Y;
        }

        private float euclideanDistance(PointF_2D origin, PointF_2D end)
        {
            float xPart = (float)Math.Pow(end.X - origin.X, 2);
            float yPart = (float)Math.Pow(end.Y - origin.Y, 2);
            return (float)Math.Sqrt(xPart + yPart);
        }

        // Compute the graphical point of the beam
        // starting from a graphical note
        private PointF_2D computeBeamPosition(
            PsGraphicalNote graphicalNote,
            int beamDepth,
            EngravingRules rules,
            bool grace
        )
        {
            // X sums the staff entry, voice entry and note offsets, while Y is the note's own
            // offset only. When Crossed, X also adds the staff line and measure offsets, and Y
            // adds those plus the staff and voice entry offsets, giving music-system-relative
            // positions.
            PointF_2D point;
            point = default(PointF_2D);

            GraphicalStaffEntry staffEntry = graphicalNote.ParentStaffEntry;
            GraphicalVoiceEntry voiceEntry = graphicalNote.ParentVoiceEntry;

            point.X = staffEntry.PositionAndShape.RelativePosition.X +
                voiceEntry.PositionAndShape.RelativePosition.X +
                graphicalNote.PositionAndShape.RelativePosition.X;
            point.Y = graphicalNote.PositionAndShape.RelativePosition.Y;

            if (Crossed)
            {
                point.X = staffEntry.ParentMeasure.ParentStaffLine.PositionAndShape.RelativePosition.X +
                    staffEntry.ParentMeasure.PositionAndShape.RelativePosition.X +
                    staffEntry.PositionAndShape.RelativePosition.X +
                    voiceEntry.PositionAndShape.RelativePosition.X +
                    graphicalNote.PositionAndShape.RelativePosition.X;
                point.Y = staffEntry.ParentMeasure.ParentStaffLine.PositionAndShape.RelativePosition.Y +
                    staffEntry.ParentMeasure.PositionAndShape.RelativePosition.Y +
                    staffEntry.PositionAndShape.RelativePosition.Y +
                    voiceEntry.PositionAndShape.RelativePosition.Y +
                    graphicalNote.PositionAndShape.RelativePosition.Y;
            }

            // Depth spacing is one beam width plus one gap, scaled for grace beams. Example:
            // BeamWidth 0.5, BeamSpaceWidth 0.25 and depth 2 shift the point by 1.5 from the
            // stem's end point, added for up stems and subtracted for stems of any other
            // direction.
            float multiplier = rules.BeamWidth + rules.BeamSpaceWidth;
            if (grace)
            {
                multiplier *= rules.GraceNoteScalingFactor;
            }
            if (graphicalNote.NoteStem != null && graphicalNote.NoteStem.Direction == StemEnum.StemUp)
            {
                return new PointF_2D(point.X + graphicalNote.NoteStem.EndPoint.X, point.Y + graphicalNote.NoteStem.EndPoint.Y + multiplier * beamDepth);
            }

            if (graphicalNote.NoteStem != null)
            {
                return new PointF_2D(point.X + graphicalNote.NoteStem.EndPoint.X, point.Y + graphicalNote.NoteStem.EndPoint.Y - multiplier * beamDepth);
            }

            // A note without a stem yields its own position, with no depth shift.
            return new PointF_2D(point.X, point.Y);
        }

        // Get a list of all notes in the GraphicalBeam with an upward stem
        private List<PsGraphicalNote> getStemUpNotesList()
        {
            // Notes without a stem are left out of both this list and the down-stem list.
            List<PsGraphicalNote> graphicalNotesList = new List<PsGraphicalNote>();
            for (int i = 0; i < Notes.Count; i++)
            {
                PsGraphicalNote graphicalNote = Notes[i];
                if (graphicalNote.NoteStem != null && graphicalNote.NoteStem.Direction == StemEnum.StemUp)
                {
                    graphicalNotesList.Add(graphicalNote);
                }
            }
            return graphicalNotesList;
        }

        // Get a list of all notes in the GraphicalBeam with a downward stem
        private List<PsGraphicalNote> getStemDownNotesList()
        {
            List<PsGraphicalNote> graphicalNotesList = new List<PsGraphicalNote>();

            for (int i = 0; i < Notes.Count; i++)
            {
                PsGraphicalNote graphicalNote = Notes[i];
                if (graphicalNote.NoteStem != null && graphicalNote.NoteStem.Direction == StemEnum.StemDown)
                {
                    graphicalNotesList.Add(graphicalNote);
                }
            }
            return graphicalNotesList;
        }

        // Get a split list of notes in the beam into two
        private List<List<PsGraphicalNote>> getMultiStaffBeamSeparateNotesList()
        {
            // Returns null unless isMultiStaff holds. curLine becomes the first note's staff line
            // and lastLine the first different one met; whichever has the lower index in the music
            // system's StaffLines fills the first list. Notes on any third staff line go into
            // neither list, and the result holds two lists, top first.
            if (isMultiStaff())
            {
                List<List<PsGraphicalNote>> graphicalNotesList = new List<List<PsGraphicalNote>>();
                List<PsGraphicalNote> firstLineGraphicalNotesList = new List<PsGraphicalNote>();
                List<PsGraphicalNote> secondLineGraphicalNotesList = new List<PsGraphicalNote>();
                StaffLine topLine = null;
                StaffLine bottomLine = null;
                StaffLine curLine = null;
                StaffLine lastLine = null;
                for (int i = 0, len = Notes.Count; i < len; ++i)
                {
                    GraphicalMeasure measure = Notes[i].ParentStaffEntry.ParentMeasure;

                    if (curLine == null)
                    {
                        curLine = measure.ParentStaffLine;
                    }

                    if (lastLine == null && curLine != null)
                    {
                        if (measure.ParentStaffLine != curLine)
                        {
                            lastLine = measure.ParentStaffLine;
                        }
                    }
                }

                // Find top and bottom staff
                if (curLine != null && lastLine != null && curLine != lastLine)
                {
                    int curLineIndex = curLine.ParentMusicSystem.StaffLines.IndexOf(curLine);
                    int lastLineIndex = lastLine.ParentMusicSystem.StaffLines.IndexOf(lastLine);
                    if (curLineIndex > lastLineIndex)
                    {
                        topLine = lastLine;
                        bottomLine = curLine;
                    }
                    else
                    {
                        topLine = curLine;
                        bottomLine = lastLine;
                    }
                }

                if (topLine != null && bottomLine != null)
                {
                    foreach (PsGraphicalNote graphicalNote in Notes)
                    {
                        GraphicalMeasure measure = graphicalNote.ParentStaffEntry.ParentMeasure;
                        if (measure.ParentStaffLine == topLine)
                        {
                            firstLineGraphicalNotesList.Add(graphicalNote);
                        }
                        if (measure.ParentStaffLine == bottomLine)
                        {
                            secondLineGraphicalNotesList.Add(graphicalNote);
                        }
                    }

                }

                graphicalNotesList.Add(firstLineGraphicalNotesList);
                graphicalNotesList.Add(secondLineGraphicalNotesList);
                return graphicalNotesList;
            }
            return null;
        }

        // Get the first upward stem tip
        public PointF_2D getFirstUpwardStemTip()
        {
            // Requires at least one note with an up stem, since the helper indexes the filtered
            // list directly. X is the staff entry offset plus the note offset plus the stem's
            // start X, and Y is the note offset plus the stem's end Y; these sums are
            // measure-relative whatever Crossed is.
            PointF_2D point = new PointF_2D();
            PsGraphicalNote graphicalNote = getFirstGraphicalNoteWithUpwardStem();
            Stem stem = graphicalNote.NoteStem;
            if (stem != null)
            {
                point = new PointF_2D(graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                                      graphicalNote.PositionAndShape.RelativePosition.X + stem.StartPoint.X,
                    graphicalNote.PositionAndShape.RelativePosition.Y + stem.EndPoint.Y);
            }

            return point;
        }

        // Get the last upward stem tip
        public PointF_2D getLastUpwardStemTip()
        {
            // Same sums as getFirstUpwardStemTip, taken from the last note whose stem points up.
            PointF_2D point = new PointF_2D();
            PsGraphicalNote graphicalNote = getLastGraphicalNoteWithUpwardStem();
            Stem stem = graphicalNote.NoteStem;
            if (stem != null)
            {
                point = new PointF_2D(graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                                      graphicalNote.PositionAndShape.RelativePosition.X + stem.StartPoint.X,
                    graphicalNote.PositionAndShape.RelativePosition.Y + stem.EndPoint.Y);
            }

            return point;
        }

        // Get the first downward stem tip
        public PointF_2D getFirstDownwardStemTip()
        {
            // Same sums as getFirstUpwardStemTip, taken from the first note whose stem points
            // down; requires at least one such note.
            PointF_2D point = new PointF_2D();
            PsGraphicalNote graphicalNote = getFirstGraphicalNoteWithDownwardStem();
            Stem stem = graphicalNote.NoteStem;
            if (stem != null)
            {
                point = new PointF_2D(graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                                      graphicalNote.PositionAndShape.RelativePosition.X + stem.StartPoint.X,
                    graphicalNote.PositionAndShape.RelativePosition.Y + stem.EndPoint.Y);
            }

            return point;
        }

        // Get the last downward stem tip
        public PointF_2D getLastDownwardStemTip()
        {
            // Same sums again, taken from the last note whose stem points down.
            PointF_2D point = new PointF_2D();

            PsGraphicalNote graphicalNote = getLastGraphicalNoteWithDownwardStem();
            Stem stem = graphicalNote.NoteStem;
            if (stem != null)
            {
                point = new PointF_2D(graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                                      graphicalNote.PositionAndShape.RelativePosition.X + stem.StartPoint.X,
                    graphicalNote.PositionAndShape.RelativePosition.Y + stem.EndPoint.Y);
            }

            return point;
        }

        // Get the first graphical note in the Beam with an upward stem
        private PsGraphicalNote getFirstGraphicalNoteWithUpwardStem()
        {
            // Takes element 0 of getStemUpNotesList, which holds only notes whose stem exists and
            // points up.
            PsGraphicalNote graphicalNote = null;
            List<PsGraphicalNote> upwardStemGraphicalNotesList = getStemUpNotesList();

            graphicalNote = upwardStemGraphicalNotesList[0];

            if (graphicalNote.NoteStem != null)
            {
                return graphicalNote;
            }
            return (PsGraphicalNote)graphicalNote.ParentVoiceEntry.Notes[graphicalNote.ParentVoiceEntry.Notes.Count - 1];
        }

        // Get the last graphical note in the Beam with an upward stem
        private PsGraphicalNote getLastGraphicalNoteWithUpwardStem()
        {
            // Takes the final element of the same filtered up-stem list.
            PsGraphicalNote graphicalNote = null;
            List<PsGraphicalNote> upwardStemGraphicalNotesList = getStemUpNotesList();

            graphicalNote = upwardStemGraphicalNotesList[upwardStemGraphicalNotesList.Count - 1];
            if (graphicalNote.NoteStem != null)
            {
                return graphicalNote;
            }
            return (PsGraphicalNote)graphicalNote.ParentVoiceEntry.Notes[graphicalNote.ParentVoiceEntry.Notes.Count - 1];
        }

        // Get the first graphical note in the Beam with a downward stem
        private PsGraphicalNote getFirstGraphicalNoteWithDownwardStem()
        {
            // Takes element 0 of getStemDownNotesList, which holds only notes whose stem exists
            // and points down.
            PsGraphicalNote graphicalNote = null;
            List<PsGraphicalNote> downwardStemGraphicalNotesList = getStemDownNotesList();

            graphicalNote = downwardStemGraphicalNotesList[0];

            if (graphicalNote.NoteStem != null)
            {
                return graphicalNote;
            }
            return (PsGraphicalNote)graphicalNote.ParentVoiceEntry.Notes[graphicalNote.ParentVoiceEntry.Notes.Count - 1];
        }

        // Get the last graphical note in the Beam with a downward stem
        private PsGraphicalNote getLastGraphicalNoteWithDownwardStem()
        {
            // Takes the final element of the filtered down-stem list.
            PsGraphicalNote graphicalNote = null;
            List<PsGraphicalNote> downwardStemGraphicalNotesList = getStemDownNotesList();

            graphicalNote = downwardStemGraphicalNotesList[downwardStemGraphicalNotesList.Count - 1];

            if (graphicalNote.NoteStem != null)
            {
                return graphicalNote;
            }
            return (PsGraphicalNote)graphicalNote.ParentVoiceEntry.Notes[graphicalNote.ParentVoiceEntry.Notes.Count - 1];
        }
        #endregion
    }
}
