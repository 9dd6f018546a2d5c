/*
 * Places user annotations and score expressions onto the laid-out pages, overriding steps of the
 * base sheet calculator. Marked areas and comments are rebuilt for each system: the system's lists
 * are cleared, its first and last timestamps decide which items land on it, and each item's
 * timestamp becomes an x position on that system. Dynamics, mood text and tempo markings are
 * turned from model expressions into graphical objects placed on a staff line; mood and tempo
 * objects are also appended to that line's AbstractExpressions. Sky and bottom lines are computed,
 * or set to fixed values, one staff line at a time. Ornaments and articulations get their boxes
 * and lead-sheet y resets for each staff entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MusicalScore;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.Common.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using SolnoLor.Common.Interfaces;
using Articulation = MusicalScore.VoiceData.Articulation;
using ArticulationEnum = MusicalScore.VoiceData.ArticulationEnum;
using MetronomeMark = MusicalScore.VoiceData.Expressions.MetronomeMark;
using GraphicalMetronomeMark = MusicalScore.Graphical.Expressions.GraphicalMetronomeMark;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public partial class PsSheetCalculator : MusicSheetCalculator
    {

        protected override void calculateMarkedAreas()
        {
            // Without a library sheet there are neither marked areas nor comments, so the
            // graphical lists are left as they are.
            if (graphicalMusicSheet.ParentMusicSheet.LibrarySheet == null)
            {
                return;
            }
            List<IMarkedArea> markedAreas = graphicalMusicSheet.ParentMusicSheet.LibrarySheet.MarkedAreaList;
            if (markedAreas.Count == 0)
            {
                return;
            }
            // Every system on every page is visited. Each system's GraphicalMarkedAreas is cleared
            // first, so repeated calls rebuild the list rather than add to it.
            for (int j = 0, len = graphicalMusicSheet.MusicPages.Count; j < len; j++)
            {
                GraphicalMusicPage graphicalMusicPage = graphicalMusicSheet.MusicPages[j];
                for (int i = 0; i < graphicalMusicPage.MusicSystems.Count; i++)
                {
                    PsMusicSystem system = (PsMusicSystem)graphicalMusicPage.MusicSystems[i];
                    system.GraphicalMarkedAreas.Clear();
                    // Together these give the half-open range [start, end) of the system. An area
                    // at 3/4 on a system covering [1, 2) fails the m.Start >= start test and is
                    // ignored here.
                    Fraction start = system.getSystemsFirstTimeStamp();
                    Fraction end = system.getSystemsLastTimeStamp();
                    for (int idx = 0, len2 = markedAreas.Count; idx < len2; ++idx)
                    {
                        IMarkedArea m = markedAreas[idx];
                        float xs = 0f;
                        float xe = 0f;
                        Label label = null;
                        GraphicalMarkedArea gma = null;
                        GraphicalRectangle gmarea = null;

                        // With no end, the area is only a point marker: it gets an x position and
                        // an optional label when it starts on this system, but no background
                        // rectangle, so gmarea stays null.
                        if (m.End == null)
                        {
                            if (m.Start < end && m.Start >= start)
                            {
                                xs = getRelativeXPositionFromTimestamp(m.Start);

                                if (!String.IsNullOrEmpty(m.Label))
                                {
                                    label = new Label(m.Label, TextAlignment.Left | TextAlignment.Top, Fonts.StyleText);
                                }
                            }
                        }
                        else
                        {
                            // A ranged area is drawn on every system it overlaps, not only the one
                            // where it starts. For a system [1, 2), an area [3/4, 5/4) overlaps
                            // and is drawn, while an area [2, 3) is not.
                            if (m.Start < end && m.End > start)
                            {
                                // Only the system holding the start gets the real start position,
                                // pulled left by MarkedAreaXDisplacement. Systems the area runs
                                // into start the rectangle at the left edge, x = 0.
                                if (m.Start >= start)
                                {
                                    xs = getRelativeXPositionFromTimestamp(m.Start) - EngravingRules.Rules.MarkedAreaXDisplacement;
                                    if (!String.IsNullOrEmpty(m.Label))
                                    {
                                        label = new Label(m.Label, TextAlignment.Left | TextAlignment.Top, Fonts.StyleText);
                                    }
                                }
                                else if (m.Start < start)
                                {
                                    xs = 0f;
                                }

                                // The right edge mirrors the left: it is the end position plus the
                                // displacement when the area ends on this system, else the right
                                // border of the first staff line, so the rectangle runs on into
                                // the next system.
                                if (m.End <= end)
                                {
                                    xe = getRelativeXPositionFromTimestamp(m.End) + EngravingRules.Rules.MarkedAreaXDisplacement;
                                }
                                else
                                {
                                    xe = system.StaffLines[0].PositionAndShape.BorderRight;
                                }

                                float ys = EngravingRules.Rules.MarkedAreaYStartPosition;
                                // The bottom is the y of the last staff line, plus (lines per
                                // staff - 1) line gaps to reach that staff's lowest line, plus an
                                // extra rule offset. The rectangle therefore covers every staff of
                                // the system vertically.
                                float ye = system.StaffLines[system.StaffLines.Count - 1].PositionAndShape.RelativePosition.Y + (StaffLine.distanceBetweenLines * (StaffLine.NumberOfLinesPerStaff - 1)) + EngravingRules.Rules.MarkedAreaYAdditionalEndPosition;

                                gmarea = new GraphicalRectangle(new PointF_2D(xs, ys), new PointF_2D(xe, ye), system.PositionAndShape, m.RenderStyle);
                                // The rectangle is given the system as its parent, but it is
                                // registered as a child of the first staff line's
                                // PositionAndShape.
                                system.StaffLines[0].PositionAndShape.ChildElements.Add(gmarea.PositionAndShape);

                            }
                        }

                        // The pen icon, with its optional text and tab rectangle, is built only on
                        // the system where the area starts. Systems the area merely runs through
                        // get a rectangle-only entry.
                        if (m.Start < end && m.Start >= start)
                        {
                            Label highlightIcon = new Label(FontInfo.Info.getSymbolInfo(MusicSymbol.EditPen).Symbol, TextAlignment.Left | TextAlignment.Top, Fonts.StyleLyricSymbols);
                            highlightIcon.Color = PSColor.DarkBlue;
                            // The icon is placed above the first staff line at xs. The area is
                            // stored as the label's DataObject, so whatever holds the icon can
                            // find the marked area it belongs to.
                            GraphicalSheetLabel gHighlight = calculateLabel(system.StaffLines[0], new PointF_2D(xs, 0f), highlightIcon, FontStyles.Bold, PlacementEnum.Above, EngravingRules.Rules.UnknownTextHeight);
                            gHighlight.DataObject = m;

                            GraphicalRectangle gtarea = null;

                            if (label != null)
                            {
                                label.FontHeight = EngravingRules.Rules.MarkedAreaLabelFontHeight;
                                // The text starts 1 unit to the right of the icon's right border,
                                // so the icon and the text read as one left-aligned group.
                                GraphicalSheetLabel gLabel = calculateLabel(system.StaffLines[0], new PointF_2D(gHighlight.PositionAndShape.RelativePosition.X + gHighlight.PositionAndShape.BorderRight + 1f, 0), label, FontStyles.Bold, PlacementEnum.Above, EngravingRules.Rules.UnknownTextHeight);
                                List<GraphicalSheetLabel> commentList = new List<GraphicalSheetLabel>();
                                commentList.Add(gLabel);
                                commentList.Add(gHighlight);
                                // Both labels are aligned vertically before the tab rectangle
                                // below is built. The rectangle reads their final positions, so
                                // doing these steps in the other order would misplace it.
                                this.alignLabelsVertically(system.StaffLines[0], commentList, PlacementEnum.Above);

                                // Only ranged areas get a tab rectangle behind the icon and text.
                                // It runs from the icon's left and top edges (raised by 0.65) to
                                // the text's right border at y = 0.
                                if (m.Start != null && m.End != null)
                                {
                                    gtarea = new GraphicalRectangle(new PointF_2D(
                                        gHighlight.PositionAndShape.RelativePosition.X + gHighlight.PositionAndShape.BorderLeft,
                                        gHighlight.PositionAndShape.RelativePosition.Y + gHighlight.PositionAndShape.BorderTop - 0.65f),
                                        new PointF_2D(
                                        gLabel.PositionAndShape.RelativePosition.X + gLabel.PositionAndShape.BorderRight,
                                        0f), system.PositionAndShape, m.RenderStyle);

                                    system.StaffLines[0].PositionAndShape.ChildElements.Add(gtarea.PositionAndShape);
                                }

                                gma = new GraphicalMarkedArea(gmarea, gtarea, gHighlight, gLabel);
                            }
                            else if (m.Start != null && m.End != null)
                            {
                                gtarea = new GraphicalRectangle(new PointF_2D(
                                    gHighlight.PositionAndShape.RelativePosition.X + gHighlight.PositionAndShape.BorderLeft,
                                    gHighlight.PositionAndShape.RelativePosition.Y + gHighlight.PositionAndShape.BorderTop - 0.65f),
                                    new PointF_2D(
                                    gHighlight.PositionAndShape.RelativePosition.X + gHighlight.PositionAndShape.BorderRight,
                                    0f), system.PositionAndShape, m.RenderStyle);

                                system.StaffLines[0].PositionAndShape.ChildElements.Add(gtarea.PositionAndShape);
                                gma = new GraphicalMarkedArea(gmarea, gtarea, gHighlight, null);
                            }

                        }
                        else
                        {
                            // Systems where the area does not start still add an entry, holding
                            // only the rectangle. That rectangle is null for point markers or
                            // areas that miss this system.
                            gma = new GraphicalMarkedArea(gmarea, null, null, null);
                        }

                        // One entry is added for every marked area on every system, even when all
                        // its parts are null. GraphicalMarkedAreas therefore keeps the same count
                        // and order as MarkedAreaList.
                        system.GraphicalMarkedAreas.Add(gma);
                    }
                }
            }
        }


        protected override void calculateComments()
        {
            // Same early exits as for marked areas: no library sheet or an empty comment list
            // leaves GraphicalComments as they are.
            if (graphicalMusicSheet.ParentMusicSheet.LibrarySheet == null)
            {
                return;
            }
            List<IComment> comments = graphicalMusicSheet.ParentMusicSheet.LibrarySheet.CommentList;
            if (comments.Count == 0)
            {
                return;
            }
            for (int j = 0, len = graphicalMusicSheet.MusicPages.Count; j < len; j++)
            {
                GraphicalMusicPage graphicalMusicPage = graphicalMusicSheet.MusicPages[j];
                for (int k = 0; k < graphicalMusicPage.MusicSystems.Count; k++)
                {
                    PsMusicSystem system = (PsMusicSystem)graphicalMusicPage.MusicSystems[k];
                    // Each system's comments are rebuilt from scratch. A comment appears only on
                    // the system whose [first, last) timestamp range contains its position.
                    system.GraphicalComments.Clear();
                    Fraction start = system.getSystemsFirstTimeStamp();
                    Fraction end = system.getSystemsLastTimeStamp();
                    for (int idx = 0, len2 = comments.Count; idx < len2; ++idx)
                    {
                        IComment c = comments[idx];
                        if (c.Position < end && c.Position >= start)
                        {
                            StaffLine staffLine = null;
                            float xPos = getRelativeXPositionFromTimestamp(c.Position);
                            // The comment stores a staff index, which is resolved to a model
                            // staff. The matching staff line of this system is then found by
                            // comparing each line's ParentStaff to it.
                            MusicalScore.VoiceData.Staff staff = graphicalMusicSheet.ParentMusicSheet.getStaffFromIndex(c.StaffLineIndex);
                            // The loop has no break, so if several lines shared that staff, the
                            // last one would win. If none match, the comment is skipped on this
                            // system.
                            for (int l = 0, len3 = system.StaffLines.Count; l < len3; ++l) {
                                StaffLine sl = system.StaffLines[l];
                                if (sl.ParentStaff == staff)
                                {
                                    staffLine = sl;
                                }
                            }
                            if (staffLine != null)
                            {
                                Label highlightIcon = new Label(FontInfo.Info.getSymbolInfo(MusicSymbol.EditPen).Symbol, TextAlignment.Left | TextAlignment.Top, Fonts.StyleLyricSymbols);
                                highlightIcon.Color = PSColor.DarkBlue;
                                // The pen icon sits above the matching staff line at the comment's
                                // x position. The comment is stored as DataObject so the icon can
                                // be traced back to it.
                                GraphicalSheetLabel gHighlight = calculateLabel(staffLine, new PointF_2D(xPos, 0f), highlightIcon, FontStyles.Bold, PlacementEnum.Above, EngravingRules.Rules.UnknownTextHeight);
                                gHighlight.DataObject = c;
                                Label label = new Label(c.Label, TextAlignment.Left | TextAlignment.Top, Fonts.StyleText);
                                // The text colour comes from the comment's own text style. The
                                // icon always stays DarkBlue.
                                label.Color = c.TextStyle.Color;
                                label.FontHeight = EngravingRules.Rules.CommentLabelFontHeight;
                                // As with marked areas, the text starts 1 unit right of the icon's
                                // right border. Both are then aligned vertically together above
                                // the staff line.
                                GraphicalSheetLabel gLabel = calculateLabel(staffLine, new PointF_2D(gHighlight.PositionAndShape.RelativePosition.X + gHighlight.PositionAndShape.BorderRight + 1f, 0), label, FontStyles.Bold, PlacementEnum.Above, EngravingRules.Rules.UnknownTextHeight);
                                List<GraphicalSheetLabel> commentList = new List<GraphicalSheetLabel>();
                                commentList.Add(gLabel);
                                commentList.Add(gHighlight);
                                this.alignLabelsVertically(staffLine, commentList, PlacementEnum.Above);
                                GraphicalComment gc = new GraphicalComment(gLabel, gHighlight);
                                system.GraphicalComments.Add(gc);
                            }
                        }
                    }
                }
            }
        }
        
        protected override void calculateDynamicExpressionsForMultiExpression(MultiExpression multiExpression, int measureIndex, int staffIndex)
        {
            Fraction expressionAbsoluteTimestamp = multiExpression.AbsoluteTimestamp;
            // MeasureList is indexed by measure and then by staff, so the element at staffIndex is
            // this staff's measure in the vertical column.
            List<GraphicalMeasure> currentVerticalMeasureList = graphicalMusicSheet.MeasureList[measureIndex];
            PointF_2D relativePosition = new PointF_2D();
            PsStaffLine staffLine = (PsStaffLine)currentVerticalMeasureList[staffIndex].ParentStaffLine;
            if (multiExpression.InstantaniousDynamic != null)
            {
                InstantaniousDynamicExpression instantaniousDynamic = multiExpression.InstantaniousDynamic;
                GraphicalInstantaniousDynamicExpression graphicalInstantaniousDynamic = new GraphicalInstantaniousDynamicExpression(instantaniousDynamic, staffLine, currentVerticalMeasureList[staffIndex]);
                // The x position comes from the expression's absolute timestamp on this staff
                // line, taking into account whether the line belongs to a multi-staff instrument.
                relativePosition = getRelativePositionInStaffLineFromTimestamp(expressionAbsoluteTimestamp, staffIndex, staffLine, staffLine.isPartOfMultiStaffInstrument());
                // An x within 0.0001 of zero means no usable position was found at the measure
                // start. The dynamic is then moved just past the measure's begin instructions,
                // such as clef or key, plus the rhythm margin.
                if (Math.Abs(relativePosition.X) < 0.0001f)
                {
                    relativePosition.X = currentVerticalMeasureList[staffIndex].beginInstructionsWidth + rules.RhythmRightMargin;
                }

                calculateGraphicalInstantaniousDynamic(graphicalInstantaniousDynamic, staffLine, relativePosition);
            }
            // Continuous dynamics come in two kinds. Non-verbal ones need an end expression to be
            // drawn between two points, while verbal ones are drawn from their start alone.
            if (multiExpression.StartingContinuousDynamic != null)
            {
                ContinuousDynamicExpression continuousDynamic = multiExpression.StartingContinuousDynamic;
                GraphicalContinuousDynamicExpression currentGraphicalContinuousDynamic = new GraphicalContinuousDynamicExpression(continuousDynamic, staffLine, rules.ContinuousDynamicTextHeight);
                currentGraphicalContinuousDynamic.StartMeasure = currentVerticalMeasureList[staffIndex];
                if (!currentGraphicalContinuousDynamic.IsVerbal && continuousDynamic.EndMultiExpression != null)
                {
                    relativePosition = getRelativePositionInStaffLineFromTimestamp(expressionAbsoluteTimestamp, staffIndex, staffLine, staffLine.isPartOfMultiStaffInstrument());
                    // Here the test is <= 0 rather than near zero, so negative x values are also
                    // moved past the begin instructions.
                    if (relativePosition.X <= 0)
                    {
                        relativePosition.X = currentVerticalMeasureList[staffIndex].beginInstructionsWidth + rules.RhythmRightMargin;
                    }

                    // The end measure is looked up from the end expression's source measure on the
                    // same staff. When it is not found, only StartMeasure is set and nothing is
                    // positioned.
                    GraphicalMeasure endMeasure = graphicalMusicSheet.getGraphicalMeasureFromSourceMeasureAndIndex(continuousDynamic.EndMultiExpression.ParentSourceMeasure, staffIndex);
                    if (endMeasure != null)
                    {
                        currentGraphicalContinuousDynamic.EndMeasure = endMeasure;
                        PsStaffLine endStaffLine = (PsStaffLine)endMeasure.ParentStaffLine;
                        Fraction endMultiExpressionTimeStamp = Fraction.createFromFraction(continuousDynamic.EndMultiExpression.AbsoluteTimestamp);
                        // The end position is computed on the end measure's own staff line. That
                        // line can differ from the start line when the dynamic crosses a system
                        // break, which is why both lines are passed on.
                        PointF_2D endPosition = getRelativePositionInStaffLineFromTimestamp(endMultiExpressionTimeStamp, staffIndex, endStaffLine, endStaffLine.isPartOfMultiStaffInstrument(), 0, true, endMeasure);

                        calculateGraphicalContinuousDynamic(currentGraphicalContinuousDynamic, staffLine,  endStaffLine, relativePosition, endPosition);
                    }
                }
                else if (currentGraphicalContinuousDynamic.IsVerbal)
                {
                    relativePosition = getRelativePositionInStaffLineFromTimestamp(expressionAbsoluteTimestamp, staffIndex, staffLine, staffLine.isPartOfMultiStaffInstrument());
                    if (relativePosition.X <= 0)
                    {
                        relativePosition.X = currentVerticalMeasureList[staffIndex].beginInstructionsWidth + rules.RhythmRightMargin;
                    }

                    // A verbal dynamic has no end line, so null and the origin stand in for the
                    // end arguments.
                    calculateGraphicalContinuousDynamic(currentGraphicalContinuousDynamic, staffLine, null, relativePosition, new PointF_2D(0, 0));     
                }
            }
        }

        protected override void calculateMoodAndUnknownExpression(MultiExpression multiExpression, int measureIndex, int staffIndex)
        {
            Fraction expressionAbsoluteTimestamp = multiExpression.AbsoluteTimestamp;
            List<GraphicalMeasure> currentVerticalMeasureList = graphicalMusicSheet.MeasureList[measureIndex];
            PointF_2D relativePosition = new PointF_2D();
            // Text is built only when there is mood or unknown content, but the loop then joins
            // every entry in EntriesList, not just those two kinds.
            if (multiExpression.MoodList.Count > 0 || multiExpression.UnknownList.Count > 0)
            {
                string labelString = "";
                // Each entry adds its prefix, if non-empty, and then its label, separated by
                // single spaces. Entries ("poco", "espressivo") and ("", "dolce") give "poco
                // espressivo dolce".
                for (int i = 0, len = multiExpression.EntriesList.Count; i < len; i++)
                {
                    MultiExpressionEntry entry = multiExpression.EntriesList[i];
                    
                    if (!entry.Prefix.Equals(""))
                    {
                        if (labelString.Equals(""))
                        {
                            labelString += entry.Prefix;
                        }
                        else
                        {
                            labelString = labelString + " " + entry.Prefix;
                        }
                    }

                    if (labelString.Equals(""))
                    {
                        labelString += entry.Label;
                    }
                    else
                    {
                        labelString = labelString + " " + entry.Label;
                    }
                }

                PsStaffLine staffLine = (PsStaffLine)currentVerticalMeasureList[staffIndex].ParentStaffLine;
                relativePosition = getRelativePositionInStaffLineFromTimestamp(expressionAbsoluteTimestamp, staffIndex, staffLine, staffLine.isPartOfMultiStaffInstrument());

                // The same near-zero fallback as for instantaneous dynamics moves text at the
                // measure start past the begin instructions.
                if (Math.Abs(relativePosition.X - 0) < 0.0001f)
                {
                    relativePosition.X = currentVerticalMeasureList[staffIndex].beginInstructionsWidth + rules.RhythmRightMargin;
                }
                float labelHeight = EngravingRules.Rules.UnknownTextHeight;
                // Text made only of digits and spaces, such as "1 3 5", gets the fingering font
                // height. Anything else, such as "1a", keeps the default height.
                if (System.Text.RegularExpressions.Regex.IsMatch(labelString, "^[0-9 ]+$"))
                {
                    labelHeight = EngravingRules.Rules.FingeringLabelFontHeight;
                }
                // Font style and placement come from the first entry only, even though the text
                // joins all entries.
                GraphicalSheetLabel gLabal = calculateLabel(staffLine, relativePosition, labelString, multiExpression.getFontstyleOfFirstEntry(), multiExpression.getPlacementOfFirstEntry(), labelHeight);
                // The object returned by getFirstEntry for the new label is what gets registered
                // on the staff line, not the label itself.
                staffLine.AbstractExpressions.Add(multiExpression.getFirstEntry(staffLine, gLabal));
            }
        }

        protected override void calculateTempoExpressionsForMultiTempoExpression(SourceMeasure sourceMeasure, MultiTempoExpression multiTempoExpression, int measureIndex)
        {
            if (multiTempoExpression.EntriesList.Count == 0)
            {
                return;
            }

            // The expression's timestamp is relative to its measure, so the measure's start is
            // added. A measure starting at 3 with an offset of 1/2 gives 7/2.
            Fraction absoluteTimestamp = Fraction.plus(sourceMeasure.AbsoluteTimestamp, multiTempoExpression.Timestamp);
            List<GraphicalMeasure> currentVerticalMeasureList = graphicalMusicSheet.MeasureList[measureIndex];
            // Staff 0 is the fallback for both the staff line and the measure x, used when no
            // measure in the column passes the search below.
            PsStaffLine staffLine = (PsStaffLine)currentVerticalMeasureList[0].ParentStaffLine;
            float posX = currentVerticalMeasureList[0].PositionAndShape.RelativePosition.X;
            int m = 0;

            // The search picks the first measure in the column that has a parent staff line with
            // at least one measure. Its index becomes the staff index used for positioning.
            for (int i = 0; i < currentVerticalMeasureList.Count; i++)
            {
                if (currentVerticalMeasureList[i].ParentStaffLine == null
                    || currentVerticalMeasureList[i].ParentStaffLine.Measures.Count == 0)
                    continue;

                if (currentVerticalMeasureList[i].ParentStaffLine.Measures.Count > 0)
                {
                    staffLine = (PsStaffLine)currentVerticalMeasureList[i].ParentStaffLine;
                    posX = currentVerticalMeasureList[i].PositionAndShape.RelativePosition.X;
                    m = i;
                    break;
                }
            }

            PointF_2D relativePosition = getRelativePositionInStaffLineFromTimestamp(absoluteTimestamp, m, staffLine, staffLine.isPartOfMultiStaffInstrument(), posX);

            if (multiTempoExpression.EntriesList[0].Expression is InstantaniousTempoExpression)
            {
                InstantaniousTempoExpression firstTempoExpression = (InstantaniousTempoExpression)multiTempoExpression.EntriesList[0].Expression;
                // The first instantaneous tempo entry is forced above the staff, which changes the
                // model expression itself and not just its graphical copy.
                firstTempoExpression.Placement = PlacementEnum.Above;
            }

            // On the first system of its page, a tempo text that would sit exactly on the line's
            // first note is moved to the x of the last begin instruction in the first instruction
            // staff entry.
            if (multiTempoExpression.EntriesList[0].Expression is InstantaniousTempoExpression
                && staffLine.Measures[0].staffEntries.Count > 0
                && Math.Abs(relativePosition.X - staffLine.Measures[0].staffEntries[0].PositionAndShape.RelativePosition.X) < 0.0001f
                && staffLine.ParentMusicSystem == staffLine.ParentMusicSystem.Parent.MusicSystems[0])
            {
                GraphicalStaffEntry firstInstructionStaffEntry = staffLine.Measures[0].firstInstructionStaffEntry;
                if (firstInstructionStaffEntry != null)
                {
                    relativePosition.X = firstInstructionStaffEntry.GraphicalInstructions.Last().PositionAndShape.RelativePosition.X;
                }
            }

            float lastLabelRightBorder = 0f;
            // Only one metronome mark per multi-tempo expression is drawn. The flag is set only
            // after a mark has been built and placed successfully.
            bool metronomeMarkAdded = false;

            foreach (TempoExpressionEntry entry in multiTempoExpression.EntriesList)
            {
                if (entry.Expression is MetronomeMark && !metronomeMarkAdded)
                {
                    // If building or placing the mark throws, the error is logged and the loop
                    // goes on. The flag stays false, so a later metronome mark entry can still be
                    // tried.
                    try
                    {
                        GraphicalMetronomeMark graphicalMetronomeMark = new GraphicalMetronomeMark(
                            (MetronomeMark)entry.Expression, stemCalculator);

                        graphicalMetronomeMark.PositionAndShape.Parent = staffLine.PositionAndShape;
                        // The mark goes at the tempo position, or 2 units past the right border of
                        // the last text label placed before it, whichever is further right. With a
                        // position of 5 and a border of 8, x is 10.
                        float metronomeMarkX = Math.Max(relativePosition.X, lastLabelRightBorder + 2f);
                        // dropObjectOntoStaffline gives the mark its vertical position on the
                        // staff line at the chosen x, using the placement of the mark's parent.
                        dropObjectOntoStaffline(staffLine, metronomeMarkX, graphicalMetronomeMark.Parent.Placement, graphicalMetronomeMark.PositionAndShape);

                        staffLine.AbstractExpressions.Add(graphicalMetronomeMark);
                        metronomeMarkAdded = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.DefaultLogger.logError(LogLevel.Error, MethodBase.GetCurrentMethod().DeclaringType.Name + ": " + MethodBase.GetCurrentMethod().Name, ex);
                    }
                }
                else if (entry.Expression is InstantaniousTempoExpression)
                {
                    GraphicalSheetLabel graphicalSheetLabel = calculateLabel(staffLine, relativePosition, entry.Label, multiTempoExpression.getFontstyleOfFirstEntry(entry.Expression), entry.Expression.Placement, EngravingRules.Rules.UnknownTextHeight);

                    GraphicalInstantaniousTempoExpression graphicalInstantaniousTempoExpression = new GraphicalInstantaniousTempoExpression((InstantaniousTempoExpression)entry.Expression, graphicalSheetLabel);
                    // The right margin is recorded so that a metronome mark later in the entry
                    // list starts after this text. Marks that come before any text keep
                    // lastLabelRightBorder at 0.
                    lastLabelRightBorder = graphicalSheetLabel.PositionAndShape.RelativePosition.X + graphicalSheetLabel.PositionAndShape.BorderMarginRight;
                    staffLine.AbstractExpressions.Add(graphicalInstantaniousTempoExpression);
                }
                else if (entry.Expression is ContinuousTempoExpression)
                {
                    // Continuous tempo text is placed at the same start position as instantaneous
                    // text. It is drawn only as a label here, with no end point.
                    GraphicalSheetLabel graphicalSheetLabel = calculateLabel(staffLine, relativePosition, entry.Label, multiTempoExpression.getFontstyleOfFirstEntry(entry.Expression), entry.Expression.Placement, EngravingRules.Rules.UnknownTextHeight);

                    lastLabelRightBorder = graphicalSheetLabel.PositionAndShape.RelativePosition.X + graphicalSheetLabel.PositionAndShape.BorderMarginRight;
                    GraphicalContinuousTempoExpression graphicalContinuousTempoExpression = new GraphicalContinuousTempoExpression((ContinuousTempoExpression)entry.Expression, graphicalSheetLabel);
                    staffLine.AbstractExpressions.Add(graphicalContinuousTempoExpression);
                }
            }
        }

        protected override void calculateSkyBottomLine(StaffLine staffLine)
        {
            // A new calculator is created for every call. calculateLines computes the sky and
            // bottom lines of the given staff line.
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(this.rules, staffLine);
            skyBottomLineCalculator.calculateLines();
        }

        protected override void setSkyBottomLineToStafflineBorders(StaffLine staffLine)
        {
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(this.rules, staffLine);
            // Instead of computing them from content, the sky line is set to 0 and the bottom line
            // to 4 across the whole staff line.
            skyBottomLineCalculator.updateSkyLineWithValue(staffLine, 0f);
            skyBottomLineCalculator.updateBottomLineWithValue(staffLine, 4f);
        }

        protected override void handleVoiceEntryOrnaments(OrnamentContainer ornamentContainer, VoiceEntry voiceEntry, GraphicalStaffEntry graphicalStaffEntry)
        {
            // The container is attached to the staff entry's PositionAndShape and scaled by the
            // ornament accidental factor. Its y is reset for lead sheets before it is stored on
            // the staff entry.
            GraphicalOrnamentContainer graphicalOrnamentContainer = new GraphicalOrnamentContainer(ornamentContainer, graphicalStaffEntry.PositionAndShape, rules.OrnamentAccidentalScalingFactor);
            resetYPositionForLeadSheet(graphicalOrnamentContainer.PositionAndShape);
            ((PsStaffEntry)graphicalStaffEntry).GraphicalOrnamentContainers.Add(graphicalOrnamentContainer);
        }

        /// <summary>
        /// The articulations walked over are the graphical voice entries' own lists. The
        /// articulations parameter is read only for the fermata check.
        /// </summary>
        protected override void handleVoiceEntryArticulations(List<Articulation> articulations, VoiceEntry voiceEntry, GraphicalStaffEntry graphicalStaffEntry)
        {
            foreach (GraphicalVoiceEntry graphicalVoiceEntry in graphicalStaffEntry.GraphicalVoiceEntries)
            {
                for (int i = 0; i < graphicalVoiceEntry.Articulations.Count; i++)
                {
                    Articulation articulation = graphicalVoiceEntry.Articulations[i];
                    // For a tied voice entry, a graphical voice entry with exactly one
                    // articulation is skipped when the first item of the passed list is a fermata.
                    // That articulation gets neither a bounding box nor a y reset.
                    if (voiceEntry.hasTie() && graphicalVoiceEntry.Articulations.Count == 1 && articulations[0].BaseId == ArticulationEnum.fermata)
                    {
                        continue;
                    }
                    // The bounding box is set from the graphical voice entry before the lead-sheet
                    // reset, so the reset acts on the new box.
                    articulation.setBoundingBox(graphicalVoiceEntry);
                    resetYPositionForLeadSheet(articulation.PositionAndShape);
                }
            }
        }
    }
}
