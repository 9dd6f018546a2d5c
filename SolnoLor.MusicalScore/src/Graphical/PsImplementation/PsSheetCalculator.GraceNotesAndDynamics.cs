/*
 * These methods finish layout details for one staff line: they lay out grace entries after a main
 * entry, place augmentation dots across the voices of a staff entry, move grace-note beams and
 * find a slur's graphical form. They also set the vertical placement of chord symbols and
 * instantaneous dynamics. Placement above or below the staff works through a
 * SkyBottomLineCalculator built from the shared rules: a method reads the sky or bottom line over
 * an x range, positions the element, then writes the element's edge back so later elements avoid
 * it. An instantaneous dynamic is appended to the staff line's expression list before being
 * placed. The expression just before it may then be adjusted: a preceding wedge is shortened, or
 * the new dynamic is pushed right past a preceding one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public partial class PsSheetCalculator : MusicSheetCalculator
    {
        /// <summary>
        /// Lays out after-grace entries from first to last, each placed BorderMarginRight +
        /// GraceNoteXOffset from the main entry.
        /// </summary>
        private void calcGraceAfterBordersAndStems(PsStaffEntry graphicalStaffEntry, bool measureHasMultipleVoices)
        {
            // Example: a main entry with BorderMarginRight 1.2 and GraceNoteXOffset 0.2 puts the
            // first grace entry's left edge at x 1.4 relative to the main entry.
            var lastGraceEntryPosOffset = graphicalStaffEntry.PositionAndShape.BorderMarginRight + rules.GraceNoteXOffset;
            for (int i = 0; i < graphicalStaffEntry.GraceStaffEntriesAfter.Count; i++)
            {
                GraphicalStaffEntry graphicalGraceStaffEntry = graphicalStaffEntry.GraceStaffEntriesAfter[i];
                // The voices are laid out before the bounding box is calculated, so
                // BorderMarginLeft on the next lines reflects the notes as placed.
                layoutVoiceEntries(graphicalGraceStaffEntry, measureHasMultipleVoices);
                graphicalGraceStaffEntry.PositionAndShape.calculateBoundingBox();
                // Subtracting BorderMarginLeft makes the grace entry's left edge, rather than its
                // origin, land at the offset.
                graphicalGraceStaffEntry.PositionAndShape.RelativePosition = new PointF_2D(lastGraceEntryPosOffset - graphicalGraceStaffEntry.PositionAndShape.BorderMarginLeft, 0);

                // The next offset comes from the main entry's recalculated right border, so the
                // following grace entry is placed after the one just positioned instead of at the
                // same x.
                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
                lastGraceEntryPosOffset = graphicalStaffEntry.PositionAndShape.BorderMarginRight + rules.GraceNoteXOffset;

                ((PsStaffEntry)graphicalGraceStaffEntry).calculateLedgerLines(rules);
            }
        }

        /// <summary>
        /// Dots are handled per voice entry that has notes. Each entry gets an up or down side, and
        /// a flag saying whether a preceding voice entry had dots. All dot positions are then
        /// corrected together for the whole staff entry.
        /// </summary>
        private void handleStaffEntryDotsAndAccidentals(PsStaffEntry graphicalStaffEntry)
        {
            // The first note is taken from the unfiltered list, and its Pitch alone decides
            // whether any voice uses parity-based placement; with a null Pitch, placeDotsUp stays
            // false for every voice.
            PsGraphicalNote firstNote = (PsGraphicalNote)graphicalStaffEntry.GraphicalVoiceEntries[0].Notes[0];
            var hasDotBefore = false;
            // Voice entries without notes are dropped here, so handleVoiceEntryDots never receives
            // an empty one.
            GraphicalVoiceEntry[] graphicalVoiceEntries = graphicalStaffEntry.GraphicalVoiceEntries.Where(n => n.Notes.Count > 0).ToArray();
            for (int i = 0, length = graphicalVoiceEntries.Length; i < length; i++)
            {
                GraphicalVoiceEntry gve = graphicalVoiceEntries[i];
                VoiceEntry parentVoiceEntry = gve.ParentVoiceEntry;
                var dotsExist = false;
                var placeDotsUp = false;

                if (firstNote.SourceNote.Pitch != null)
                {
                    // Example: VoiceId 2 gives placeDotsUp true and VoiceId 1 gives false.
                    placeDotsUp = parentVoiceEntry.ParentVoice.VoiceId % 2 == 0;
                }

                // dotsExist becomes true if at least one note of this voice entry has Dots.
                for (int note = 0, noteCount = gve.Notes.Count; note < noteCount; note++)
                {
                    PsGraphicalNote graphicalNote = (PsGraphicalNote)gve.Notes[note];
                    if (graphicalNote.Dots != null)
                    {
                        dotsExist = true;
                    }
                }
                // hasDotBefore is never reset inside the loop, so once set it stays true for
                // all later voices.
                if (dotsExist && !ReferenceEquals(gve.Notes, graphicalStaffEntry.GraphicalVoiceEntries[0].Notes))
                {
                    // The index is looked up in the unfiltered list, so upperGve is the voice
                    // entry directly before this one in the staff entry, even if it has no notes.
                    // The ReferenceEquals test above skips the voice entry that shares the first
                    // entry's Notes list.
                    var index = graphicalStaffEntry.GraphicalVoiceEntries.IndexOf(gve);
                    GraphicalVoiceEntry upperGve = graphicalStaffEntry.GraphicalVoiceEntries[index - 1];
                    for (int note = 0, noteCount = upperGve.Notes.Count; note < noteCount; note++)
                    {
                        PsGraphicalNote graphicalNote = (PsGraphicalNote)upperGve.Notes[note];
                        if (graphicalNote.Dots != null)
                        {
                            hasDotBefore = true;
                        }
                    }
                }
                if (dotsExist)
                {
                    // Only voice entries with dots are passed on, with BetweenDotsDistance as the
                    // spacing and hasDotBefore telling whether an earlier voice entry carried
                    // dots.
                    graphicalStaffEntry.handleVoiceEntryDots(gve, placeDotsUp, hasDotBefore, rules.BetweenDotsDistance);
                }
            }
            // This runs once for the staff entry, even when no voice entry had dots.
            graphicalStaffEntry.correctDotPositions();
        }

        /// <summary>
        /// A beam is handled only from its first note, so a beam shared by several grace notes has
        /// its lines computed once. It also needs isFilled to be true.
        /// </summary>
        private void calcGraceBeams(List<GraphicalStaffEntry> graceStaffEntries, GraphicalStaffEntry staffEntry)
        {
            foreach (GraphicalStaffEntry graceStaffEntry in graceStaffEntries)
            {
                foreach (GraphicalVoiceEntry gve in graceStaffEntry.GraphicalVoiceEntries)
                {
                    foreach (GraphicalNote gn in gve.Notes)
                    {
                        var psGn = (PsGraphicalNote) gn;
                        GraphicalBeam graphicalBeam = psGn.Beam;
                        if (graphicalBeam != null && graphicalBeam.isFilled() && ReferenceEquals(psGn, graphicalBeam.Notes[0]))
                        {
                            graphicalBeam.computeLines(rules);
                            // Both ends of every beam line are moved right by the main staff
                            // entry's x position; example: X 12 turns a line from (1,0)-(3,-1)
                            // into (13,0)-(15,-1).
                            float noteLength = staffEntry.PositionAndShape.RelativePosition.X;
                            for (int i = 0, length = graphicalBeam.Lines.Count; i < length; i++)
                            {
                                var line = graphicalBeam.Lines[i];
                                line.Start = new PointF_2D(line.Start.X + noteLength, line.Start.Y);
                                line.End = new PointF_2D(line.End.X + noteLength, line.End.Y);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search by reference identity: returns the first graphical slur wrapping this
        /// exact Slur, or null when there is none or the list is empty.
        /// </summary>
        private GraphicalSlur findGraphicalSlurFromSlur(List<GraphicalSlur> graphicalSlurs, Slur slur)
        {
            for (int i = 0, length = graphicalSlurs.Count; i < length; i++)
            {
                var graphicalSlur = graphicalSlurs[i];
                if (ReferenceEquals(slur, graphicalSlur.Slur))
                {
                    return graphicalSlur;
                }
            }
            return null;
        }

        /// <summary>
        /// Two passes put every chord symbol of the line on one common height. The first finds the
        /// highest skyline point under any chord container, and the second places all containers
        /// there and marks their spans as occupied.
        /// </summary>
        private void calculateChordSymbolsPositionsForStaffLine(StaffLine staffLine, List<GraphicalStaffEntry> staffEntries)
        {
            // An empty list returns before a calculator is created.
            if (staffEntries.Count == 0) return;
            var skyBottomLineCalculator = new SkyBottomLineCalculator(rules);

            // Starting at 0 keeps maxUpLine at or above 0 even when the skyline under every
            // container is lower.
            float maxUpLine = 0f;
            for (int i = 0, length = staffEntries.Count; i < length; i++)
            {
                GraphicalStaffEntry staffEntry = staffEntries[i];
                GraphicalChordSymbolContainer chordContainer = staffEntry.GraphicalChordContainer;
                // Absolute x is the entry's x within its measure plus the measure's x within the
                // line.
                float absPosX = staffEntry.PositionAndShape.RelativePosition.X + staffEntry.ParentMeasure.PositionAndShape.RelativePosition.X;
                float chordBorderLeft = absPosX + chordContainer.PositionAndShape.BorderMarginLeft;
                float chordBorderRight = absPosX + chordContainer.PositionAndShape.BorderMarginRight;
                // Upward is negative y, so Math.Min keeps the highest point; example: minimums
                // -2.5 and -4 give maxUpLine -4.
                maxUpLine = Math.Min(maxUpLine, skyBottomLineCalculator.getSkyLineMinInRange(staffLine, chordBorderLeft, chordBorderRight));
            }

            for (int i = 0, length = staffEntries.Count; i < length; i++)
            {
                GraphicalStaffEntry staffEntry = staffEntries[i];
                GraphicalChordSymbolContainer chordContainer = staffEntry.GraphicalChordContainer;
                // With maxUpLine -4 and BorderMarginBottom 0.3 the container sits at y -4.3, so
                // its bottom edge touches the common line.
                chordContainer.PositionAndShape.RelativePosition = new PointF_2D(0, maxUpLine - chordContainer.PositionAndShape.BorderMarginBottom);

                float absPosX = staffEntry.PositionAndShape.RelativePosition.X + staffEntry.ParentMeasure.PositionAndShape.RelativePosition.X;
                float chordBorderLeft = absPosX + chordContainer.PositionAndShape.BorderMarginLeft;
                float chordBorderRight = absPosX + chordContainer.PositionAndShape.BorderMarginRight;
                // The skyline over each container's span is raised by the container's height above
                // the common line, so elements placed later stay clear of the chord symbols.
                skyBottomLineCalculator.setSkyLineInRange(staffLine,
                    chordBorderLeft, chordBorderRight, maxUpLine - chordContainer.PositionAndShape.MarginSize.Height);
            }
        }

        /// <summary>
        /// The dynamic is registered on the staff line, may be shifted against the preceding
        /// expression, and then gets a y from the sky line (Above) or bottom line (Below). That
        /// line is updated with its edge.
        /// </summary>
        private void calculateGraphicalInstantaniousDynamic(GraphicalInstantaniousDynamicExpression graphicalInstantaniousDynamic, PsStaffLine staffLine, PointF_2D relative)
        {
            // Adding first lets IndexOf find the dynamic; when it is the only entry the index is 0
            // and no previous expression is used.
            staffLine.AbstractExpressions.Add(graphicalInstantaniousDynamic);
            var left = relative.X + graphicalInstantaniousDynamic.PositionAndShape.BorderMarginLeft;
            var right = relative.X + graphicalInstantaniousDynamic.PositionAndShape.BorderMarginRight;
            var skyBottomLineCalculator = new SkyBottomLineCalculator(rules);
            AbstractGraphicalExpression previousExpression = null;
            var indexOfGraphicalInstantaniousDynamic = staffLine.AbstractExpressions.IndexOf(graphicalInstantaniousDynamic);
            if (indexOfGraphicalInstantaniousDynamic > 0)
            {
                previousExpression = staffLine.AbstractExpressions[indexOfGraphicalInstantaniousDynamic - 1];
            }
            if (previousExpression != null)
            {
                // if GraphicalAbstractExpression is Continuous Expression i.e. The last Expression precedes the InstantaniousDynamic used
                if (previousExpression is GraphicalContinuousDynamicExpression)
                {
                    var gcde = (GraphicalContinuousDynamicExpression) previousExpression;
                    // left and right are passed by value here, so shortening the wedge does not
                    // move this dynamic.
                    optimizePreviousContDynamicXPositionForInstDynamic(staffLine, skyBottomLineCalculator,
                        graphicalInstantaniousDynamic, gcde, left, right);
                }
                else if (previousExpression is GraphicalInstantaniousDynamicExpression)
                {
                    var gide = (GraphicalInstantaniousDynamicExpression) previousExpression;
                    // relative, left and right are passed by ref so a shift made there carries
                    // into the y calculation and line update below.
                    optimizePreviousInstDynamicXPositionForInstDynamic(gide, graphicalInstantaniousDynamic,
                        ref relative, ref left, ref right);
                }
            }
            // A placement other than Above or Below leaves the dynamic's position and both lines
            // unchanged.
            if (graphicalInstantaniousDynamic.GetInstantaniousDynamic.Placement ==
                PlacementEnum.Above)
            {
                // The smallest sky line value over the dynamic's span is the highest obstacle it
                // must clear.
                float maxUpLine = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, left, right);
                var y = 0f;
                // For a staff of a multi-staff instrument other than its first, the dynamic is
                // kept from rising beyond the middle of the gap to the staff line above.
                if (staffLine.isPartOfMultiStaffInstrument() && !ReferenceEquals(staffLine.ParentStaff, staffLine.ParentStaff.ParentInstrument.Staves[0]))
                {
                    // The staff line above is the one just before this one in the system's list.
                    var previousStaffLine = staffLine.ParentMusicSystem.StaffLines[staffLine.ParentMusicSystem.StaffLines.IndexOf(staffLine) - 1];
                    var previousStaffLineDistanceFromTop = staffLine.PositionAndShape.RelativePosition.Y - previousStaffLine.PositionAndShape.RelativePosition.Y - rules.StaffHeight;
                    // Example: lines at y 0 and 14 with StaffHeight 4 give a gap of 10 and a limit
                    // of -5. A maxUpLine of -3 gives y -5, while -6 places the dynamic above the
                    // sky line.
                    if (maxUpLine > -previousStaffLineDistanceFromTop/ 2)
                    {
                        y = -previousStaffLineDistanceFromTop / 2;
                    }
                    else
                    {
                        // Subtracting BorderMarginBottom puts the dynamic's bottom edge exactly on
                        // the sky line.
                        y = (maxUpLine - graphicalInstantaniousDynamic.PositionAndShape.BorderMarginBottom);
                    }
                }
                else
                {
                    y = (maxUpLine - graphicalInstantaniousDynamic.PositionAndShape.BorderMarginBottom);
                }
                graphicalInstantaniousDynamic.PositionAndShape.RelativePosition = new PointF_2D(relative.X, y);
                // The sky line over the span is set to the dynamic's top edge.
                skyBottomLineCalculator.setSkyLineInRange(staffLine, left, right,
                    (y + graphicalInstantaniousDynamic.PositionAndShape.BorderMarginTop));
            }
            else if (graphicalInstantaniousDynamic.GetInstantaniousDynamic.Placement ==
                     PlacementEnum.Below)
            {
                // The largest bottom line value over the span is the lowest obstacle the dynamic
                // must clear.
                float maxUpLine = skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, left, right);
                var y = 0f;
                // For a staff other than the last of a multi-staff instrument, the dynamic is
                // centred in the gap to the next staff line when it fits above that centre.
                if (staffLine.isPartOfMultiStaffInstrument() && !ReferenceEquals(staffLine.ParentStaff, staffLine.ParentStaff.ParentInstrument.Staves.Last()))
                {
                    StaffLine nextStaffLine = staffLine.ParentMusicSystem.StaffLines[staffLine.ParentMusicSystem.StaffLines.IndexOf(staffLine) + 1];
                    // Example: lines at y 0 and 14 with StaffHeight 4 give a gap of 10 and a
                    // centre of 9. maxUpLine 6 with BorderMarginBottom 1 gives 7 < 9, so y becomes
                    // 9.
                    var currentStaffLineDistanceFromTop = nextStaffLine.PositionAndShape.RelativePosition.Y - staffLine.PositionAndShape.RelativePosition.Y - rules.StaffHeight;
                    var currentStaffLangWidthUnderneathLowerBoundingBoxPoint = graphicalInstantaniousDynamic.PositionAndShape.BorderMarginBottom;
                    if (maxUpLine + currentStaffLangWidthUnderneathLowerBoundingBoxPoint < rules.StaffHeight+currentStaffLineDistanceFromTop/2)
                    {
                        // if there is enough space at least for center of this symbol place it on the center of this free space
                        y = rules.StaffHeight + currentStaffLineDistanceFromTop / 2;
                    }
                    else
                    {
                        // Subtracting BorderMarginTop puts the dynamic's top edge exactly on the
                        // bottom line.
                        y = (maxUpLine - graphicalInstantaniousDynamic.PositionAndShape.BorderMarginTop);
                    }
                }
                else
                {
                    y = (maxUpLine - graphicalInstantaniousDynamic.PositionAndShape.BorderMarginTop);
                }
                graphicalInstantaniousDynamic.PositionAndShape.RelativePosition = new PointF_2D(relative.X, y);
                // The bottom line over the span is set to the dynamic's bottom edge.
                skyBottomLineCalculator.setBottomLineInRange(staffLine, left, right,
                    (y + graphicalInstantaniousDynamic.PositionAndShape.BorderMarginBottom));
            }
        }

        /// <summary>
        /// The current dynamic is moved right only when it shares placement and Measure with the
        /// previous one and starts less than DistanceBetweenAdjacentDynamics after it. The ref
        /// parameters return the new position and borders.
        /// </summary>
        private void optimizePreviousInstDynamicXPositionForInstDynamic(GraphicalInstantaniousDynamicExpression previousGraphicalInstDynamic,
            GraphicalInstantaniousDynamicExpression graphicalInstantaniousDynamic, ref PointF_2D relative, ref float left,
            ref float right)
        {
            var previousExpressionRightBorder = previousGraphicalInstDynamic.PositionAndShape.RelativePosition.X +
                                                      previousGraphicalInstDynamic.PositionAndShape.BorderMarginRight;
            // Example: previous right border 10, distance 0.5 and left 9.8 give a shift of 0.7, so
            // left becomes 10.5.
            if (left < previousExpressionRightBorder + rules.DistanceBetweenAdjacentDynamics
                            && previousGraphicalInstDynamic.GetInstantaniousDynamic.Placement ==
                            graphicalInstantaniousDynamic.GetInstantaniousDynamic.Placement
                             && ReferenceEquals(previousGraphicalInstDynamic.Measure,
                                         graphicalInstantaniousDynamic.Measure))
            {
                // i.e. if InstantaniousDynamics are too close to each other and ...
                float previousAndCurrentDynamicDistance = previousExpressionRightBorder + rules.DistanceBetweenAdjacentDynamics - left;
                relative.X += previousAndCurrentDynamicDistance;
                // Both borders are recomputed from the shifted x so the caller reads and writes
                // the sky or bottom line over the new span.
                left = relative.X + graphicalInstantaniousDynamic.PositionAndShape.BorderMarginLeft;
                right = relative.X + graphicalInstantaniousDynamic.PositionAndShape.BorderMarginRight;
            }
        }

        /// <summary>
        /// Shortens a preceding wedge so it ends WedgeHorizontalMargin before an instantaneous
        /// dynamic that overlaps its end on the same staff line and side. It then updates the sky
        /// or bottom line.
        /// </summary>
        private void optimizePreviousContDynamicXPositionForInstDynamic(StaffLine staffLine, SkyBottomLineCalculator skyBottomLineCalculator,
            GraphicalInstantaniousDynamicExpression graphicalInstantaniousDynamic,
            GraphicalContinuousDynamicExpression graphicalContinuousDynamic, float left, float right)
        {
            // The end of a wedge comes from its own box, and the end of a verbal expression from
            // its label's box.
            float wedgeRightBorder = 0;
            if (!graphicalContinuousDynamic.IsVerbal)
            {
                wedgeRightBorder = graphicalContinuousDynamic.PositionAndShape.RelativePosition.X + graphicalContinuousDynamic.PositionAndShape.BorderMarginRight;
            }
            else
            {
                wedgeRightBorder = graphicalContinuousDynamic.GetGraphicalLabel.PositionAndShape.RelativePosition.X + graphicalContinuousDynamic.GetGraphicalLabel.PositionAndShape.BorderMarginRight;
            }
            // checks if actual wedge right border reaches into the instantaniousDynamic
            if ((Math.Abs(left - wedgeRightBorder) < 1f || left < wedgeRightBorder) && right > wedgeRightBorder
                && graphicalContinuousDynamic.ContinuousDynamic.Placement == graphicalInstantaniousDynamic.GetInstantaniousDynamic.Placement
                && ReferenceEquals(graphicalContinuousDynamic.ParentStaffLine, staffLine))
            {
                // Reached only when the dynamic starts left of the old end, or within 1 unit of
                // it, and ends right of it. Placement and parent staff line must also match.
                var oldWedgeRightBorder = wedgeRightBorder;
                wedgeRightBorder = left - rules.WedgeHorizontalMargin;
                // A verbal expression is cleaned up but gets no new lines; only crescendo and
                // diminuendo wedges are rebuilt.
                graphicalContinuousDynamic.cleanUp();
                if (graphicalContinuousDynamic.IsVerbal)
                {
                }
                else if (graphicalContinuousDynamic.ContinuousDynamic.DynamicType == ContDynamicEnum.crescendo)
                {
                    // The wedge is rebuilt from its existing x and y to the shortened right
                    // border, then calcPsi runs with the staff line's box.
                    graphicalContinuousDynamic.createCrescendoLines(
                                graphicalContinuousDynamic.PositionAndShape.RelativePosition.X,
                                wedgeRightBorder,
                                graphicalContinuousDynamic.PositionAndShape.RelativePosition.Y,
                                rules.WedgeOpeningLength,
                                rules.WedgeLineWidth);
                    graphicalContinuousDynamic.calcPsi(staffLine.PositionAndShape);
                }
                else
                {
                    graphicalContinuousDynamic.createDiminuendoLines(
                                graphicalContinuousDynamic.PositionAndShape.RelativePosition.X,
                                wedgeRightBorder,
                                graphicalContinuousDynamic.PositionAndShape.RelativePosition.Y,
                                rules.WedgeOpeningLength,
                                rules.WedgeLineWidth);
                    graphicalContinuousDynamic.calcPsi(staffLine.PositionAndShape);
                }

                // Only wedges update the lines. Above uses Lines[0] against the sky line, and
                // Below uses Lines[1] against the bottom line.
                if (graphicalContinuousDynamic.ContinuousDynamic.Placement == PlacementEnum.Above)
                {
                    if (!graphicalContinuousDynamic.IsVerbal)
                    {
                        skyBottomLineCalculator.updateSkyLineWithWedge(staffLine,
                            graphicalContinuousDynamic.Lines[0].Start,
                            graphicalContinuousDynamic.Lines[0].End);
                        // The range between the new and old wedge ends is reset, since the
                        // shortened wedge no longer occupies it.
                        skyBottomLineCalculator.resetSkyLineInRange(staffLine, wedgeRightBorder, oldWedgeRightBorder);
                    }
                }
                else
                {
                    if (!graphicalContinuousDynamic.IsVerbal)
                    {
                        skyBottomLineCalculator.updateBottomLineWithWedge(staffLine,
                            graphicalContinuousDynamic.Lines[1].Start,
                            graphicalContinuousDynamic.Lines[1].End);
                        // The same reset on the bottom line frees the space the shortened wedge
                        // gave up below the staff.
                        skyBottomLineCalculator.resetBottomLineInRange(staffLine, wedgeRightBorder, oldWedgeRightBorder);
                    }
                }
            }
        }
    }
}
