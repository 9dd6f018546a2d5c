/*
 * Places the graphical elements that hang around notes and measures after the basic layout is
 * done: rests under beams, slurs, fingering labels, repetition endings, chord symbols and
 * repetition instructions such as segno, coda and D.C. texts. Slurs are built in two passes. The
 * first walks every page, system and staff line in reading order and keeps one list of open slurs
 * per staff index, so a slur not closed at the end of a system is split and carried into the same
 * staff of the next system. The second pass computes the curves, once every slur knows all its
 * staff entries. Fingering, endings and repetition instructions read or raise the sky and bottom
 * lines of the staff line, so elements placed later stack outside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.GraphicalRepetitionInstructions;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Graphical.StaffLineElements;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation{
    public partial class PsSheetCalculator : MusicSheetCalculator{
        /// <summary>
        /// Moves a rest inside a beamed group vertically. It tests the rest against the first beam
        /// line and against the first note of the next staff entry. Only the Y of the relative
        /// position is changed. X is reset to 0.
        /// </summary>
        protected override void calculateRestNotePlacementWithinGraphicalBeam
            (GraphicalStaffEntry graphicalStaffEntry, GraphicalNote restNote, GraphicalNote previousNote, GraphicalStaffEntry nextStaffEntry,
                GraphicalNote nextNote){
            // The beam comes from nextNote, but the vertical anchor used below is the first note
            // of nextStaffEntry's first voice entry.
            var gBeam = ((PsGraphicalNote) nextNote).Beam;
            // A beam with no lines gives nothing to compare against, so the rest keeps its
            // position.
            if (gBeam.Lines.Count == 0)
                return;
            var beamPosNextNote = nextStaffEntry.GraphicalVoiceEntries[0].Notes[0];
            // The first beam line's Y midpoint, for example 4 for a line from Y 3 to Y 5.
            float firstBeamLineAverageY = (gBeam.Lines[0].Start.Y + gBeam.Lines[0].End.Y)/2;
            // The operator precedence is A || (B && C). The rest is recentred if the beam midpoint
            // lies beyond the rest's top margin, or if it lies beyond the rest's bottom margin
            // while the midpoint is positive.
            if (firstBeamLineAverageY >
                restNote.PositionAndShape.RelativePosition.Y + restNote.PositionAndShape.BorderMarginTop
                || firstBeamLineAverageY <
                restNote.PositionAndShape.RelativePosition.Y + restNote.PositionAndShape.BorderMarginBottom &&
                firstBeamLineAverageY > 0){
                float yPos1 = previousNote.PositionAndShape.RelativePosition.Y;
                float yPos2 = beamPosNextNote.PositionAndShape.RelativePosition.Y;
                // The centre is the plain average of the previous note's Y and the next note's Y.
                // For example, previous at 1 and next at 5 gives 3.
                float center = (yPos1 + yPos2)/2;
                restNote.PositionAndShape.RelativePosition = new PointF_2D(0, center);
            }
            // This runs after the first check and overrides its result. It applies only when the
            // measure has several voices and the two neighbouring notes differ by more than 2
            // units in Y.
            if (graphicalStaffEntry.ParentMeasure.hasMultipleVoices() &&
                Math.Abs(previousNote.PositionAndShape.RelativePosition.Y -
                         beamPosNextNote.PositionAndShape.RelativePosition.Y) > 2){
                float yPos1 = previousNote.PositionAndShape.RelativePosition.Y;
                float yPos2 = beamPosNextNote.PositionAndShape.RelativePosition.Y;
                // Half the rest's height is subtracted so the rest's middle, not its origin, sits
                // at the midpoint. For example, notes at 1 and 5 with a rest height of 1 give 2.5.
                float center = (yPos1 + yPos2)/2 - restNote.PositionAndShape.Size.Height/2;
                restNote.PositionAndShape.RelativePosition = new PointF_2D(0, center);
            }
        }

        /// <summary>
        /// Assigns to every slur the ordered staff entries it spans on each staff line, then
        /// computes the curves. A slur crossing a system break becomes one GraphicalSlur per staff
        /// line, each with its own entries.
        /// </summary>
        protected override void calculateSlurs(){
            // Open slurs are kept per staff index k. The list is sized by the number of measures
            // in the first measure column, so k must never exceed that count in any system.
            List<List<GraphicalSlur>> allCurrentGraphicalSlurs = new List<List<GraphicalSlur>>();
            for (int i = 0; i < graphicalMusicSheet.MeasureList[0].Count; i++)
                allCurrentGraphicalSlurs.Add(new List<GraphicalSlur>());
            for (int i = 0; i < graphicalMusicSheet.MusicPages.Count; i++){
                var page = graphicalMusicSheet.MusicPages[i];
                for (int j = 0; j < page.MusicSystems.Count; j++){
                    var system = page.MusicSystems[j];
                    for (int k = 0; k < system.StaffLines.Count; k++){
                        var staffLine = (PsStaffLine) system.StaffLines[k];
                        var notProccessedGraphicalSlurs = allCurrentGraphicalSlurs[k];
                        // At the start of each staff line, every slur still open on this staff
                        // index is replaced by a split continuation. The continuation is added to
                        // this line, so the open list now refers to the part on the current
                        // system.
                        for (int l = notProccessedGraphicalSlurs.Count - 1; l >= 0; l--){
                            var graphicalSlur = GraphicalSlur.CreateSplittedGraphicalSlur(notProccessedGraphicalSlurs[l]);
                            notProccessedGraphicalSlurs[l] = graphicalSlur;
                            staffLine.GraphicalSlurs.Add(graphicalSlur);
                        }
                        for (int m = 0; m < staffLine.Measures.Count; m++){
                            var measure = staffLine.Measures[m];
                            for (int n = 0, count = measure.staffEntries.Count; n < count; n++){
                                var staffEntry = measure.staffEntries[n];
                                // Grace notes before the main entry come first. Only the first
                                // note of the first voice entry of each grace entry is checked for
                                // slurs.
                                foreach (var graceStaffEntry in staffEntry.GraceStaffEntriesBefore){
                                    if (graceStaffEntry.GraphicalVoiceEntries[0].Notes[0].SourceNote.NoteSlurs.Count > 0){
                                        var sourceNote = graceStaffEntry.GraphicalVoiceEntries[0].Notes[0].SourceNote;
                                        // The grace entry is given a copy of its parent's
                                        // in-measure timestamp. It then orders with the main entry
                                        // it decorates.
                                        graceStaffEntry.RelInMeasureTimestamp =
                                            Fraction.createFromFraction(staffEntry.RelInMeasureTimestamp);
                                        for (int o = 0, count1 = sourceNote.NoteSlurs.Count; o < count1; o++){
                                            var slur = sourceNote.NoteSlurs[o];
                                            if (slur.StartNote == sourceNote){
                                                var graphicalSlur = new GraphicalSlur(slur);
                                                staffLine.GraphicalSlurs.Add(graphicalSlur);
                                                allCurrentGraphicalSlurs[k].Add(graphicalSlur);
                                                // A slur starting on a grace note takes this grace
                                                // entry and every later grace-before entry. With
                                                // three grace entries and the slur on the second,
                                                // entries 1 and 2 (zero-based) are added.
                                                for (int p = staffEntry.GraceStaffEntriesBefore.IndexOf(graceStaffEntry);
                                                     p < staffEntry.GraceStaffEntriesBefore.Count;
                                                     p++){
                                                    graphicalSlur.StaffEntries.Add(
                                                        (PsStaffEntry) staffEntry.GraceStaffEntriesBefore[p]);
                                                }
                                            }
                                            // A slur ending on a grace note gets the grace-before
                                            // entries from the first up to and including this one.
                                            // It is then removed from the open list, so the loop
                                            // at the end of the entry will not add the main entry
                                            // to it.
                                            if (sourceNote == slur.EndNote){
                                                // A lookup that returns null is ignored. This
                                                // happens when the matching start was never
                                                // registered on this staff index.
                                                var currentGraphicalSlur = findGraphicalSlurFromSlur(allCurrentGraphicalSlurs[k], slur);
                                                if (currentGraphicalSlur != null){
                                                    allCurrentGraphicalSlurs[k].Remove(currentGraphicalSlur);
                                                    for (int p = 0;
                                                        p <= staffEntry.GraceStaffEntriesBefore.IndexOf(graceStaffEntry);
                                                        p++){
                                                        currentGraphicalSlur.StaffEntries.Add(
                                                            (PsStaffEntry) staffEntry.GraceStaffEntriesBefore[p]);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Main notes follow. A slur is considered only when both its start
                                // and end notes are set.
                                for (int p = 0, count1 = staffEntry.GraphicalVoiceEntries.Count; p < count1; p++){
                                    var graphicalVoiceEntry = staffEntry.GraphicalVoiceEntries[p];
                                    List<GraphicalNote> graphicalNotes = graphicalVoiceEntry.Notes;
                                    for (int o = 0, count2 = graphicalNotes.Count; o < count2; o++){
                                        var graphicalNote = graphicalNotes[o];
                                        for (int q = 0, count3 = graphicalNote.SourceNote.NoteSlurs.Count; q < count3; q++){
                                            Slur slur = graphicalNote.SourceNote.NoteSlurs[q];
                                            if (slur.EndNote != null && slur.StartNote != null){
                                                if (slur.StartNote == graphicalNote.SourceNote) {
                                                    // A new slur is registered as open but gets no entry
                                                    // here. The loop at the end of this staff entry adds
                                                    // the current entry, because the slur is still in
                                                    // the open list.
                                                    var graphicalSlur = new GraphicalSlur(slur);
                                                    staffLine.GraphicalSlurs.Add(graphicalSlur);
                                                    allCurrentGraphicalSlurs[k].Add(graphicalSlur);
                                                }
                                                // When a slur starts and ends on the same note, it
                                                // is created and closed at once. In that case the
                                                // entry is added here, and the Contains check
                                                // prevents a duplicate.
                                                if (slur.EndNote == graphicalNote.SourceNote){
                                                    var currentGraphicalSlur = findGraphicalSlurFromSlur(allCurrentGraphicalSlurs[k], slur);
                                                    if (currentGraphicalSlur != null){
                                                        allCurrentGraphicalSlurs[k].Remove(currentGraphicalSlur);
                                                        if (!currentGraphicalSlur.StaffEntries.Contains(staffEntry))
                                                            currentGraphicalSlur.StaffEntries.Add((PsStaffEntry) staffEntry);

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Grace notes after the main entry are handled like the grace
                                // notes before it, but in the mirrored direction.
                                for (int p = 0, count1 = staffEntry.GraceStaffEntriesAfter.Count; p < count1; p++){
                                    var staffEntryAfter = staffEntry.GraceStaffEntriesAfter[p];
                                    if (staffEntryAfter.GraphicalVoiceEntries[0].Notes[0].SourceNote.NoteSlurs.Count > 0){
                                        var sourceNote = staffEntryAfter.GraphicalVoiceEntries[0].Notes[0].SourceNote;
                                        staffEntryAfter.RelInMeasureTimestamp =
                                            Fraction.createFromFraction(staffEntry.RelInMeasureTimestamp);
                                        for (int o = 0, count2 = sourceNote.NoteSlurs.Count; o < count2; o++){
                                            var slur = sourceNote.NoteSlurs[o];
                                            if (slur.StartNote == sourceNote){
                                                var graphicalSlur = new GraphicalSlur(slur);
                                                staffLine.GraphicalSlurs.Add(graphicalSlur);
                                                allCurrentGraphicalSlurs[k].Add(graphicalSlur);
                                                // A slur starting on a trailing grace note takes
                                                // this grace-after entry and all later ones.
                                                for (int q = staffEntry.GraceStaffEntriesAfter.IndexOf(staffEntryAfter);
                                                     q < staffEntry.GraceStaffEntriesAfter.Count;
                                                     q++){
                                                    graphicalSlur.StaffEntries.Add(
                                                        (PsStaffEntry) staffEntry.GraceStaffEntriesAfter[q]);
                                                }
                                            }
                                            if (sourceNote == slur.EndNote){
                                                var currentGraphicalSlur = findGraphicalSlurFromSlur(allCurrentGraphicalSlurs[k], slur);
                                                if (currentGraphicalSlur != null){
                                                    allCurrentGraphicalSlurs[k].Remove(currentGraphicalSlur);
                                                    // A slur ending on a trailing grace note first gets
                                                    // the parent entry, without a Contains check, and
                                                    // then the grace-after entries up to and including
                                                    // this one.
                                                    currentGraphicalSlur.StaffEntries.Add((PsStaffEntry) staffEntry);
                                                    for (int q = 0;
                                                        q <=
                                                        staffEntry.GraceStaffEntriesAfter.IndexOf(staffEntryAfter);
                                                        q++){
                                                        currentGraphicalSlur.StaffEntries.Add(
                                                            (PsStaffEntry) staffEntry.GraceStaffEntriesAfter[q]);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Every slur still open after this staff entry's notes and grace
                                // notes includes the entry, if it is missing. This is how entries
                                // between a slur's start and end are filled in.
                                for (int p = 0, count1 = allCurrentGraphicalSlurs[k].Count; p < count1; p++){
                                    var graphicalSlur = allCurrentGraphicalSlurs[k][p];
                                    if (!graphicalSlur.StaffEntries.Contains(staffEntry))
                                        graphicalSlur.StaffEntries.Add((PsStaffEntry) staffEntry);
                                }
                            }
                        }
                    }
                }
            }
            // The curves are computed only after the first pass has finished for all systems. Each
            // split part needs its complete entry list. Slurs whose Slur reports isCrossed() get
            // no curve here.
            for (int i = 0; i < graphicalMusicSheet.MusicPages.Count; i++){
                var page = graphicalMusicSheet.MusicPages[i];
                for (int j = 0; j < page.MusicSystems.Count; j++){
                    var system = page.MusicSystems[j];
                    for (int k = 0; k < system.StaffLines.Count; k++){
                        var staffLine = (PsStaffLine) system.StaffLines[k];
                        var orderedGraphicalSlurs = staffLine.getOrderedGraphicalSlurs();
                        for (int l = 0, count = orderedGraphicalSlurs.Count; l < count; l++){
                            var graphicalSlur = orderedGraphicalSlurs[l].Value;
                            if (!graphicalSlur.Slur.isCrossed())
                                graphicalSlur.calculateCurve(rules);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stacks all fingering labels of one staff entry below the staff. The stack starts at the
        /// bottom line's maximum over the labels' combined horizontal extent.
        /// </summary>
        protected override void layoutFingering(StaffLine staffLine, SkyBottomLineCalculator skyBottomLineCalculator,
            GraphicalStaffEntry staffEntry, PointF_2D measureRelativePosition){
            // The entry's X within the measure plus the measure's X gives a staff-line X. The
            // label border margins are added to this value.
            float currentXPosition = staffEntry.PositionAndShape.RelativePosition.X + measureRelativePosition.X;
            float minLabelPosition = float.MaxValue;
            float maxLabelPosition = float.MinValue;
            var graphicalTechnicalInstructions = ((PsStaffEntry) staffEntry).GraphicalTechInstructions;
            // The extent is the union of all labels. For example, labels spanning 10 to 12 and 9
            // to 11 give a range from 9 to 12.
            for (int j = 0, count = graphicalTechnicalInstructions.Count; j < count; j++){
                var technicalInstruction = graphicalTechnicalInstructions[j];
                GraphicalSheetLabel label = technicalInstruction.GraphicalLabel;
                minLabelPosition = Math.Min(minLabelPosition,
                    currentXPosition + label.PositionAndShape.BorderMarginLeft);
                maxLabelPosition = Math.Max(maxLabelPosition,
                    currentXPosition + label.PositionAndShape.BorderMarginRight);
            }
            // Despite the variable name, the start Y is the bottom line's maximum in that range,
            // so the first label sits at the lowest point already occupied.
            float skyLineMinInRange =
                skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, minLabelPosition, maxLabelPosition);
            // Labels are placed in list order. Each one is one fingering font height further down
            // than the previous one. The bottom line itself is not updated here.
            for (int j = 0, count = graphicalTechnicalInstructions.Count; j < count; j++){
                var technicalInstruction = graphicalTechnicalInstructions[j];
                technicalInstruction.GraphicalLabel.PositionAndShape.RelativePosition = new PointF_2D(0f,
                    skyLineMinInRange);
                skyLineMinInRange += EngravingRules.Rules.FingeringLabelFontHeight;
            }
        }

        /// <summary>
        /// Builds a volta bracket over the measures from start to end on the start measure's staff
        /// line. The bracket has a number label, an optional left hook, a top line and an optional
        /// right hook.
        /// </summary>
        protected override void layoutSingleRepetitionEnding(GraphicalMeasure start, GraphicalMeasure end,
            string numberText, float offset, bool leftOpen, bool rightOpen){
            var staffLineStart = (PsStaffLine) start.ParentStaffLine;
            float xPosStart = start.PositionAndShape.RelativePosition.X;
            // The end X is the right edge of the end measure minus 1 unit.
            float xPosEnd = end.PositionAndShape.RelativePosition.X + end.PositionAndShape.Size.Width -1;
            // The label is created on the staff line's PositionAndShape, so its coordinates are
            // relative to the staff line.
            var label = new GraphicalSheetLabel(new Label(numberText, TextAlignment.LeftBottom, Fonts.Times),
                rules.RepetitionEndingLabelHeight, TextAlignment.LeftBottom, staffLineStart.PositionAndShape);
            label.setLabelPositionAndShapeBorders();
            // The label sits RepetitionEndingLabelXOffset right of the bracket start, and
            // RepetitionEndingLabelYOffset above the lower end of the hooks.
            label.PositionAndShape.RelativePosition =
                new PointF_2D(xPosStart + rules.RepetitionEndingLabelXOffset,
                    offset - rules.RepetitionEndingLineYLowerOffset - rules.RepetitionEndingLabelYOffset);
            // The lower hook ends lie at offset minus the lower offset. The top line lies higher
            // by the label Y offset, the label height and the upper offset. With an offset of -5,
            // a lower offset of 1, a label offset of 0.5, a height of 2 and an upper offset of
            // 0.3, the lower Y is -6 and the upper Y is -8.8.
            PointF_2D lowerStart = new PointF_2D(xPosStart, offset - rules.RepetitionEndingLineYLowerOffset);
            PointF_2D upperStart = new PointF_2D(xPosStart, lowerStart.Y - rules.RepetitionEndingLabelYOffset -
                                                             label.PositionAndShape.Size.Height -
                                                             rules.RepetitionEndingLineYUpperOffset);
            PointF_2D lowerEnd = new PointF_2D(xPosEnd, lowerStart.Y);
            PointF_2D upperEnd = new PointF_2D(lowerEnd.X, upperStart.Y);
            // The horizontal line is always drawn. A left or right hook is passed as null when
            // that side is open, for example when the ending continues from or onto another
            // system.
            staffLineStart.GraphicalEndings.Add(new GraphicalRepetitionEnding(
                leftOpen ? null : new GraphicalLine(upperStart, lowerStart, rules.SystemRepetitionEndingLineWidth, 0),
                new GraphicalLine(upperStart, upperEnd, rules.SystemRepetitionEndingLineWidth, 0),
                rightOpen ? null: new GraphicalLine(upperEnd, lowerEnd, rules.SystemRepetitionEndingLineWidth, 0), label));
            // Raising the sky line to the bracket top over its full width makes elements placed
            // later go above the bracket.
            var skyBottomLineCalculator = new SkyBottomLineCalculator(rules);
            skyBottomLineCalculator.setSkyLineInRange(staffLineStart, xPosStart, xPosEnd, upperStart.Y);
        }

        /// <summary>
        /// For each staff line, collects the staff entries that carry a chord container, in measure
        /// and entry order. Their positions are then calculated per line.
        /// </summary>
        protected override void calculateChordSymbols(){
            for (int i = 0; i < graphicalMusicSheet.MusicPages.Count; i++){
                var musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0; j < musicPage.MusicSystems.Count; j++){
                    var musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0; k < musicSystem.StaffLines.Count; k++){
                        var staffLine = musicSystem.StaffLines[k];
                        var entriesWithChordSymbols = new List<GraphicalStaffEntry>();
                        for (int l = 0; l < staffLine.Measures.Count; l++){
                            var graphicalMeasure = staffLine.Measures[l];
                            for (int m = 0; m < graphicalMeasure.staffEntries.Count; m++){
                                var graphicalStaffEntry = graphicalMeasure.staffEntries[m];
                                if (graphicalStaffEntry.GraphicalChordContainer != null){
                                    entriesWithChordSymbols.Add(graphicalStaffEntry);
                                    // The same entries are also added to the calculator-wide
                                    // staffEntriesWithChordSymbols list, at most once each.
                                    if (!staffEntriesWithChordSymbols.Contains(graphicalStaffEntry)) // a note can be in more than one measure
                                        staffEntriesWithChordSymbols.Add(graphicalStaffEntry);
                                }
                            }

                        }
                        // This is called for every staff line, including lines whose collected
                        // list is empty.
                        calculateChordSymbolsPositionsForStaffLine(staffLine, entriesWithChordSymbols);
                    }
                }
            }
        }

        /// <summary>
        /// Places a repetition instruction for the measure column measureIndex. It uses only the
        /// first measure in the column that has a staff line and belongs to a visible instrument.
        /// If there is no such measure, nothing is drawn.
        /// </summary>
        protected override void calculateWordRepetitionInstruction(RepetitionInstruction repetitionInstruction, int measureIndex){
            PsStaffLine staffLine = null;
            var column = graphicalMusicSheet.MeasureList[measureIndex];
            GraphicalMeasure measure = null;
            for (int i = 0, count = column.Count; i < count; i++){
                var measureInColumn = column[i];
                if (measureInColumn.ParentStaffLine != null && measureInColumn.parentStaff.ParentInstrument.Visible){
                    staffLine = (PsStaffLine) measureInColumn.ParentStaffLine;
                    measure = measureInColumn;
                    break;
                }
            }
            if (staffLine != null){
                var positionAndShape = measure.PositionAndShape;
                SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(rules);
                float minRangeX, maxRangeX;
                float xPos;
                float yPos;
                string instructionText = "";
                // Segno and coda are drawn as symbols at the start of the measure and return
                // early. The text types only pick a string. Any other type returns without adding
                // anything.
                switch (repetitionInstruction.Type){
                    case RepetitionInstructionEnum.Segno:
                        GraphicalSegno graphicalSegno = new GraphicalSegno(staffLine);
                        var segnoPSAS = graphicalSegno.PositionAndShape;
                        // The symbol starts after the measure's begin instructions, such as clef
                        // or key, and covers its own margin width.
                        minRangeX = positionAndShape.RelativePosition.X + measure.beginInstructionsWidth;
                        maxRangeX = minRangeX + segnoPSAS.MarginSize.Width;
                        xPos = minRangeX;
                        // The symbol's bottom border is lifted to the sky line minimum in its
                        // range, so it sits above everything already placed there.
                        yPos = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, minRangeX, maxRangeX) - segnoPSAS.BorderMarginBottom;
                        // The X is shifted by half the symbol width from the range start.
                        segnoPSAS.RelativePosition = new PointF_2D(xPos + segnoPSAS.Size.Width / 2, yPos);
                        staffLine.RepetitionInstructions.Add(graphicalSegno);
                        // The sky line is raised to the symbol's top border. A later element in
                        // this range then goes above it.
                        skyBottomLineCalculator.setSkyLineInRange(staffLine, minRangeX, maxRangeX, yPos + segnoPSAS.BorderMarginTop);
                        return;
                    case RepetitionInstructionEnum.Coda:
                        GraphicalCoda graphicalCoda = new GraphicalCoda(staffLine);
                        var codaPSAS = graphicalCoda.PositionAndShape;
                        minRangeX = positionAndShape.RelativePosition.X + measure.beginInstructionsWidth;
                        maxRangeX = minRangeX + codaPSAS.MarginSize.Width;
                        xPos = minRangeX;
                        yPos = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, minRangeX, maxRangeX) - codaPSAS.BorderMarginBottom;
                        codaPSAS.RelativePosition = new PointF_2D(xPos + codaPSAS.Size.Width / 2, yPos);
                        staffLine.RepetitionInstructions.Add(graphicalCoda);
                        skyBottomLineCalculator.setSkyLineInRange(staffLine, minRangeX, maxRangeX, yPos + codaPSAS.BorderMarginTop);
                        return;
                    case RepetitionInstructionEnum.DaCapo:
                        instructionText = "D.C.";
                        break;
                    case RepetitionInstructionEnum.DalSegno:
                        instructionText = "D.S.";
                        break;
                    case RepetitionInstructionEnum.Fine:
                        instructionText = "Fine";
                        break;
                    case RepetitionInstructionEnum.ToCoda:
                        instructionText = "To Coda";
                        break;
                    case RepetitionInstructionEnum.DaCapoAlFine:
                        instructionText = "D.C. al Fine";
                        break;
                    case RepetitionInstructionEnum.DaCapoAlCoda:
                        instructionText = "D.C. al Coda";
                        break;
                    case RepetitionInstructionEnum.DalSegnoAlFine:
                        instructionText = "D.S. al Fine";
                        break;
                    case RepetitionInstructionEnum.DalSegnoAlCoda:
                        instructionText = "D.S. al Coda";
                        break;
                    default:
                        return;
                }
                // Every text instruction uses a bold italic Times label. The label is right-bottom
                // aligned relative to the staff line.
                GraphicalSheetLabel repetitionInstructionLabel = new GraphicalSheetLabel(new Label(instructionText, TextAlignment.LeftBottom, Fonts.Times),
                EngravingRules.Rules.UnknownTextHeight, TextAlignment.RightBottom, staffLine.PositionAndShape);
                repetitionInstructionLabel.Label.FontStyle = FontStyles.BoldItalic;
                repetitionInstructionLabel.Label.Font = Fonts.TimesBold;
                repetitionInstructionLabel.setLabelPositionAndShapeBorders();
                // Text instructions are right-aligned to the measure's right edge, over a range as
                // wide as the label's margin.
                maxRangeX = positionAndShape.RelativePosition.X + positionAndShape.Size.Width;
                minRangeX = maxRangeX - repetitionInstructionLabel.PositionAndShape.MarginSize.Width;
                yPos = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, minRangeX, maxRangeX);
                // Subtracting the label's right border margin makes the label's right edge meet
                // the measure's right edge.
                xPos = maxRangeX - repetitionInstructionLabel.PositionAndShape.BorderMarginRight;
                // D.C. and D.S. forms, with or without al Fine or al Coda, are moved right by the
                // width of a thin double barline. Fine and To Coda keep the measure-edge position.
                if (repetitionInstruction.Type == RepetitionInstructionEnum.DaCapo ||
                    repetitionInstruction.Type == RepetitionInstructionEnum.DalSegno ||
                    repetitionInstruction.Type == RepetitionInstructionEnum.DaCapoAlCoda ||
                    repetitionInstruction.Type == RepetitionInstructionEnum.DaCapoAlFine ||
                    repetitionInstruction.Type == RepetitionInstructionEnum.DalSegnoAlCoda ||
                    repetitionInstruction.Type == RepetitionInstructionEnum.DalSegnoAlFine) {
                    xPos += SolnoLor.MusicalScore.Graphical.Primitives.SystemLine.getObjectWidthForLineType(rules, SystemLinesEnum.DoubleThin);
                }
                repetitionInstructionLabel.PositionAndShape.RelativePosition = new PointF_2D(xPos,yPos);
                GraphicalRepetitionInstruction graphicalRepetitionInstruction = new GraphicalRepetitionInstruction(staffLine, repetitionInstructionLabel);
                staffLine.RepetitionInstructions.Add(graphicalRepetitionInstruction);
                // The sky line is raised from the range start to the final label X. Its new height
                // is the label's Y minus its margin height.
                skyBottomLineCalculator.setSkyLineInRange(staffLine, minRangeX, xPos, yPos - repetitionInstructionLabel.PositionAndShape.MarginSize.Height);
            }
        }
    }
}
