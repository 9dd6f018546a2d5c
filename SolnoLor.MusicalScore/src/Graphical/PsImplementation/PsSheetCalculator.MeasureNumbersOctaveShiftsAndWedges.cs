/*
 * Places measure numbers, repetition ending brackets, octave shifts, lyrics, labels and continuous
 * dynamics on staff lines. Most placements read the sky line (upper outline) or bottom line (lower
 * outline) of a staff line over the object's x range, put the object just outside it, and move
 * that line out past the object. Because each placement moves the outline, the order of the calls
 * decides which object ends up closer to the staff. Each method makes a fresh
 * SkyBottomLineCalculator from the rules; the lines it changes are those of the staff line passed
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.Lyrics;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.MusicSource;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    /// <summary>
    /// Measure numbers, octave shifts, lyrics and the placement of labels and wedges above or
    /// below a staff line, each put just outside its sky or bottom line, which is then moved out
    /// past the new symbol.
    /// </summary>
    public partial class PsSheetCalculator : MusicSheetCalculator
    {
        /// <summary>
        /// Numbers the first measure of each system from measure MeasureNumberLabelOffset on.
        /// </summary>
        protected override void calculateMeasureNumberPlacement(MusicSystem musicSystem)
        {
            // Only the first measure of the system's top staff line can get a number.
            StaffLine staffLine = musicSystem.StaffLines[0];
            GraphicalMeasure measure = staffLine.Measures[0];
            // Example: with an offset of 2, a system starting at measure 1 gets no number, and one
            // starting at measure 2 does.
            if (measure.measureNumber >= rules.MeasureNumberLabelOffset)
            {
                calculateSingleMeasureNumberPlacement(measure, staffLine, musicSystem);
            }
        }

        protected override void optimizeStaffLineDynamicExpressionsPositions()
        {
            // Every staff line is cast to PsStaffLine, so any other StaffLine type would throw an
            // InvalidCastException.
            foreach (GraphicalMusicPage page in graphicalMusicSheet.MusicPages)
                foreach (MusicSystem system in page.MusicSystems)
                    foreach (StaffLine staffLine in system.StaffLines)
                        optimizeDynamicExpressionsYPositionsPerStaffline((PsStaffLine)staffLine);
        }

        /// <summary>
        /// Brackets the endings of the repetition ("1.", "2."), each from the measure where its
        /// ending begins to the one where it ends, one bracket per staff line it covers, over the
        /// first visible staff; the last ending stays open on the right.
        /// </summary>
        protected override void calcGraphicalRepetitionEndingsRecursively(Repetition repetition)
        {
            List<SourceMeasure> sourceMeasures = graphicalMusicSheet.ParentMusicSheet.SourceMeasures;
            // Scans from the repetition's start to the end of the sheet, so every ending of this
            // repetition is found wherever it begins.
            for (int i = repetition.StartIndex; i < sourceMeasures.Count; i++)
            {
                foreach (RepetitionInstruction begin in sourceMeasures[i].FirstRepetitionInstructions)
                {
                    // Only ending instructions of this repetition that carry at least one ending
                    // number start a bracket.
                    if (begin.Type != RepetitionInstructionEnum.Ending || begin.ParentRepetition != repetition || begin.EndingIndices.Count == 0)
                        continue;
                    // The bracket runs to the first measure whose last repetition instructions
                    // contain any ending, or to the sheet's last measure.
                    int end = i;
                    while (end < sourceMeasures.Count - 1 && !sourceMeasures[end].LastRepetitionInstructions.Any(r => r.Type == RepetitionInstructionEnum.Ending))
                        end++;
                    // Example: with endings 1 and 2 in EndingStartIndices, the ending numbered 2
                    // gives 2 >= 2, so it counts as the last. With no keys the maximum is 0.
                    bool lastEnding = begin.EndingIndices.Max() >= repetition.EndingStartIndices.Keys.DefaultIfEmpty(0).Max();
                    // Example: ending numbers 1 and 2 give the text "1, 2.".
                    string text = string.Join(", ", begin.EndingIndices) + ".";
                    // Takes the first visible measure of each source measure; First throws if a
                    // column has none visible.
                    List<GraphicalMeasure> measures = Enumerable.Range(i, end - i + 1)
                        .Select(m => graphicalMusicSheet.MeasureList[m].First(gm => gm.isVisible())).ToList();
                    // GroupBy keeps the order in which staff lines first appear, so segments
                    // follow the music from left to right.
                    foreach (var segment in measures.GroupBy(m => m.ParentStaffLine))
                    {
                        GraphicalMeasure first = segment.First(), last = segment.Last();
                        // The highest point of the sky line over the whole segment, so the bracket
                        // clears everything under it.
                        float offset = new SkyBottomLineCalculator(rules).getSkyLineMinInRange(segment.Key, first.PositionAndShape.RelativePosition.X,
                            last.PositionAndShape.RelativePosition.X + last.PositionAndShape.Size.Width);
                        // The first flag is true for segments after the first line. The second is
                        // true when the segment stops before the ending's last measure, or when
                        // this is the last ending.
                        layoutSingleRepetitionEnding(first, last, text, offset, first != measures[0],
                            last != measures[measures.Count - 1] || lastEnding);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the octave shift from its start to its end timestamp; over a system break it gets
        /// a part on the start line and one on the end line.
        /// </summary>
        protected override void calculateSingleOctaveShift(SourceMeasure sourceMeasure, MultiExpression multiExpression, int measureIndex, int staffIndex)
        {
            // By default the shift runs to the end of the last measure on its start line.
            OctaveShift octaveShift = multiExpression.OctaveShiftStart;
            GraphicalMeasure startMeasure = graphicalMusicSheet.MeasureList[measureIndex][staffIndex];
            StaffLine startStaffLine = startMeasure.ParentStaffLine;
            GraphicalMeasure endMeasure = startStaffLine.Measures.Last();
            Fraction endTimestamp = Fraction.plus(endMeasure.parentSourceMeasure.AbsoluteTimestamp, endMeasure.parentSourceMeasure.Duration);
            if (octaveShift.ParentEndMultiExpression != null)
            {
                // If no graphical measure is found for the end expression, the default end measure
                // is kept, but the end timestamp still moves to the expression.
                endMeasure = graphicalMusicSheet.getGraphicalMeasureFromSourceMeasureAndIndex(octaveShift.ParentEndMultiExpression.ParentSourceMeasure, staffIndex) ?? endMeasure;
                endTimestamp = octaveShift.ParentEndMultiExpression.AbsoluteTimestamp;
            }
            StaffLine endStaffLine = endMeasure.ParentStaffLine;
            float startX = getRelativePositionInStaffLineFromTimestamp(multiExpression.AbsoluteTimestamp, staffIndex, startStaffLine, startStaffLine.isPartOfMultiStaffInstrument()).X;
            float endX = getRelativePositionInStaffLineFromTimestamp(endTimestamp, staffIndex, endStaffLine, endStaffLine.isPartOfMultiStaffInstrument(), 0, true, endMeasure).X;
            // A shift spanning a system break is split into two parts.
            bool split = endStaffLine != startStaffLine;
            // The first part ends at the staff line's full width when split.
            layoutOctaveShift(new GraphicalOctaveShift(octaveShift, startStaffLine, startX, split ? startStaffLine.PositionAndShape.Size.Width : endX, split, false), startStaffLine);
            if (split)
            {
                // The second part starts after the begin instructions of the end line's first
                // measure.
                layoutOctaveShift(new GraphicalOctaveShift(octaveShift, endStaffLine, endStaffLine.Measures[0].beginInstructionsWidth, endX, true, true), endStaffLine);
            }
        }

        private void layoutOctaveShift(GraphicalOctaveShift graphicalOctaveShift, StaffLine staffLine)
        {
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(rules);
            BoundingBox box = graphicalOctaveShift.PositionAndShape;
            // Positioned at 0 first; start and end are then read from the box and from dashesEnd.
            graphicalOctaveShift.setPosition(0);
            float start = graphicalOctaveShift.PositionAndShape.RelativePosition.X + box.BorderMarginLeft;
            // end covers at least the box's width, even when the dashes are shorter.
            float end = Math.Max(graphicalOctaveShift.dashesEnd.X, start + box.MarginSize.Width);
            if (graphicalOctaveShift.IsAbove)
            {
                // Subtracting the bottom margin makes the box's lower edge touch the sky line.
                // Example: sky -2 and a bottom margin of 0.5 give y -2.5; a top margin of -1.5
                // then moves the sky line to -4.
                float y = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, start, end) - box.BorderMarginBottom;
                graphicalOctaveShift.setPosition(y);
                skyBottomLineCalculator.setSkyLineInRange(staffLine, start, end, y + box.BorderMarginTop);
            }
            else
            {
                // Mirror case: the box's upper edge touches the bottom line, which then moves to
                // the box's lower edge.
                float y = skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, start, end) - box.BorderMarginTop;
                graphicalOctaveShift.setPosition(y);
                skyBottomLineCalculator.setBottomLineInRange(staffLine, start, end, y + box.BorderMarginBottom);
            }
            ((PsStaffLine)staffLine).OctaveShifts.Add(graphicalOctaveShift);
        }

        /// <summary>
        /// Puts all lyrics of the staff line on common baselines below its lowest point, one row
        /// per verse in the instrument's verse order, and returns the entries that carry lyrics.
        /// </summary>
        protected override List<GraphicalStaffEntry> calculateLyricsPositionsInStaffLine(StaffLine staffLine, List<int> lyricVersesNumber)
        {
            // First pass: finds the lowest point of the bottom line under any lyric, starting at
            // the bottom of the staff.
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(rules);
            List<GraphicalStaffEntry> lyricsStaffEntries = new List<GraphicalStaffEntry>();
            float lyricsStartY = rules.StaffHeight;
            foreach (GraphicalMeasure measure in staffLine.Measures)
            {
                foreach (GraphicalStaffEntry staffEntry in measure.staffEntries)
                {
                    if (staffEntry.LyricsEntries.Count == 0)
                        continue;
                    lyricsStaffEntries.Add(staffEntry);
                    // x is relative to the staff line: the measure's position plus the entry's
                    // position inside it.
                    float x = measure.PositionAndShape.RelativePosition.X + staffEntry.PositionAndShape.RelativePosition.X;
                    foreach (GraphicalLyricEntry lyricEntry in staffEntry.LyricsEntries)
                    {
                        BoundingBox box = lyricEntry.GraphicalLabel.PositionAndShape;
                        lyricsStartY = Math.Max(lyricsStartY, skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, x + box.BorderMarginLeft, x + box.BorderMarginRight));
                    }
                }
            }
            // Second pass: all lyric rows are measured from that one lowest point, so a verse
            // shares its baseline across the line.
            foreach (GraphicalStaffEntry staffEntry in lyricsStaffEntries)
            {
                float x = staffEntry.ParentMeasure.PositionAndShape.RelativePosition.X + staffEntry.PositionAndShape.RelativePosition.X;
                foreach (GraphicalLyricEntry lyricEntry in staffEntry.LyricsEntries)
                {
                    BoundingBox box = lyricEntry.GraphicalLabel.PositionAndShape;
                    // A verse number missing from the list gives -1 from IndexOf and is clamped to
                    // the first row.
                    int verse = Math.Max(0, lyricVersesNumber.IndexOf(lyricEntry.GetLyricsEntry.VerseNumber));
                    // Example: start 6, distance 1, top margin -1, lyrics height 2 and verse row 1
                    // give 6 + 1 + 1 + 3 = 11.
                    float y = lyricsStartY + rules.VerticalBetweenLyricsDistance - box.BorderMarginTop
                              + verse * (rules.LyricsHeight + rules.VerticalBetweenLyricsDistance);
                    // The y is converted to be relative to the staff entry, and the label's x is
                    // kept.
                    box.RelativePosition = new PointF_2D(box.RelativePosition.X, y - staffEntry.PositionAndShape.RelativePosition.Y);
                    // The bottom line only moves outwards, never back over something placed
                    // before.
                    float bottom = Math.Max(y + box.BorderMarginBottom, skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, x + box.BorderMarginLeft, x + box.BorderMarginRight));
                    skyBottomLineCalculator.setBottomLineInRange(staffLine, x + box.BorderMarginLeft, x + box.BorderMarginRight, bottom);
                }
            }
            return lyricsStaffEntries;
        }

        private GraphicalSheetLabel calculateLabel(StaffLine staffLine, PointF_2D relative, string text, FontStyles fontStyle, PlacementEnum placement, float fontHeight)
        {
            // Below the label hangs from its anchor (LeftTop); above it rests on it (LeftBottom).
            Label label = new Label(text, placement == PlacementEnum.Below ? TextAlignment.LeftTop : TextAlignment.LeftBottom, Fonts.TimesNewRoman);
            return calculateLabel(staffLine, relative, label, fontStyle, placement, fontHeight);
        }

        /// <summary>
        /// Makes a label at relative.X just above the sky line or below the bottom line of its width.
        /// A font height already set on the label wins over fontHeight.
        /// </summary>
        private GraphicalSheetLabel calculateLabel(StaffLine staffLine, PointF_2D relative, Label label, FontStyles fontStyle, PlacementEnum placement, float fontHeight)
        {
            label.FontStyle = fontStyle;
            // The label box is a child of the staff line's box, so relative.X is a staff-line
            // coordinate.
            GraphicalSheetLabel graphicalLabel = new GraphicalSheetLabel(label, label.FontHeight > 0 ? label.FontHeight : fontHeight,
                label.TextAlignment, staffLine.PositionAndShape);
            graphicalLabel.setLabelPositionAndShapeBorders();
            dropObjectOntoStaffline(staffLine, relative.X, placement, graphicalLabel.PositionAndShape);
            return graphicalLabel;
        }

        /// <summary>
        /// Places the box at x so that it touches the sky line from above (or the bottom line from
        /// below) over its width, and moves that line out to the box's far edge.
        /// </summary>
        private void dropObjectOntoStaffline(StaffLine staffLine, float x, PlacementEnum placement, BoundingBox box)
        {
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(rules);
            // left and right are the box's outer edges at x, in staff-line coordinates.
            float left = x + box.BorderMarginLeft;
            float right = x + box.BorderMarginRight;
            if (placement == PlacementEnum.Below)
            {
                // The box's upper edge touches the lowest point of the bottom line over its width.
                float y = skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, left, right) - box.BorderMarginTop;
                box.RelativePosition = new PointF_2D(x, y);
                skyBottomLineCalculator.setBottomLineInRange(staffLine, left, right, y + box.BorderMarginBottom);
            }
            else
            {
                // The box's lower edge touches the highest point of the sky line over its width.
                float y = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, left, right) - box.BorderMarginBottom;
                box.RelativePosition = new PointF_2D(x, y);
                skyBottomLineCalculator.setSkyLineInRange(staffLine, left, right, y + box.BorderMarginTop);
            }
        }

        /// <summary>
        /// Lays out a continuous dynamic: a verbal one as its label at the start, a wedge from start
        /// to end; a wedge over a system break ends at the line's end and goes on from the begin of
        /// the end line.
        /// </summary>
        private void calculateGraphicalContinuousDynamic(GraphicalContinuousDynamicExpression graphicalContinuousDynamic, StaffLine staffLine,
            StaffLine endStaffLine, PointF_2D start, PointF_2D end)
        {
            ((PsStaffLine)staffLine).AbstractExpressions.Add(graphicalContinuousDynamic);
            // The expression is added to the staff line before layout, also in the verbal case.
            PlacementEnum placement = graphicalContinuousDynamic.ContinuousDynamic.Placement;
            if (graphicalContinuousDynamic.IsVerbal)
            {
                // A verbal dynamic is placed as its label at start.X only; end and endStaffLine
                // are ignored.
                dropObjectOntoStaffline(staffLine, start.X, placement, graphicalContinuousDynamic.GetGraphicalLabel.PositionAndShape);
                return;
            }
            // A null endStaffLine means the dynamic stays on this staff line.
            bool split = endStaffLine != null && endStaffLine != staffLine;
            layoutWedge(graphicalContinuousDynamic, staffLine, start.X, split ? staffLine.PositionAndShape.Size.Width : end.X, placement);
            if (split)
            {
                // The part on the end line is a new expression starting at that line's first
                // measure and keeping the original end measure.
                GraphicalContinuousDynamicExpression secondPart = new GraphicalContinuousDynamicExpression(graphicalContinuousDynamic.ContinuousDynamic,
                    (PsStaffLine)endStaffLine, rules.ContinuousDynamicTextHeight);
                secondPart.StartMeasure = endStaffLine.Measures[0];
                secondPart.EndMeasure = graphicalContinuousDynamic.EndMeasure;
                ((PsStaffLine)endStaffLine).AbstractExpressions.Add(secondPart);
                // The second part begins after the begin instructions of the end line's first
                // measure.
                layoutWedge(secondPart, endStaffLine, endStaffLine.Measures[0].beginInstructionsWidth, end.X, placement);
            }
        }

        private void layoutWedge(GraphicalContinuousDynamicExpression wedge, StaffLine staffLine, float startX, float endX, PlacementEnum placement)
        {
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(rules);
            // Example: with WedgeMinLength 3, a wedge from 10 to 11 is drawn from 10 to 13.
            endX = Math.Max(endX, startX + rules.WedgeMinLength);
            float halfOpening = rules.WedgeOpeningLength / 2;
            // y is the wedge's centre line, half an opening plus a margin outside the outline.
            // Example: bottom 6, margin 1 and opening 2 give y 8.
            float y = placement == PlacementEnum.Below
                ? skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, startX, endX) + rules.WedgeVerticalMargin + halfOpening
                : skyBottomLineCalculator.getSkyLineMinInRange(staffLine, startX, endX) - rules.WedgeVerticalMargin - halfOpening;
            // Every type other than crescendo is drawn as a diminuendo.
            if (wedge.ContinuousDynamic.DynamicType == ContDynamicEnum.crescendo)
                wedge.createCrescendoLines(startX, endX, y, rules.WedgeOpeningLength, rules.WedgeLineWidth);
            else
                wedge.createDiminuendoLines(startX, endX, y, rules.WedgeOpeningLength, rules.WedgeLineWidth);
            wedge.calcPsi(staffLine.PositionAndShape);
            // Only one of the two lines updates the outline: Lines[1] below the staff, Lines[0]
            // above it.
            if (placement == PlacementEnum.Below)
                skyBottomLineCalculator.updateBottomLineWithWedge(staffLine, wedge.Lines[1].Start, wedge.Lines[1].End);
            else
                skyBottomLineCalculator.updateSkyLineWithWedge(staffLine, wedge.Lines[0].Start, wedge.Lines[0].End);
        }
    }
}
