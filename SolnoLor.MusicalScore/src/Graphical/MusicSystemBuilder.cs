/*
 * Breaks the columns of visible measures (one column per source measure) into systems on one page
 * and lays each system out. buildMusicSystems walks the columns in order. For each column it adds
 * the clefs, keys and time signatures to show and measures the column's natural width. When the
 * column overflows, it undoes that work and retries the column as the start of a new system.
 * finishSystem then computes a common stretch factor, positions every measure and barline, and
 * clears the collected columns. Call initialize before buildMusicSystems. The active clef, key and
 * time arrays carry the instructions in force from one system to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// Fills systems with measures from left to right and starts a new system when the next measure
    /// would not fit the page width. Each system starts with the clef and key in force (and the
    /// time signature on the first one or where it changes); its measures are then stretched so
    /// that they fill the whole width, except on the last system, which is stretched at most by
    /// LastSystemMaxScalingFactor.
    /// </summary>
    public class MusicSystemBuilder
    {
        /// <summary>
        /// The fields below are set by initialize and then shared by every later step.
        /// </summary>
        private GraphicalMusicSheet graphicalMusicSheet;
        private List<List<GraphicalMeasure>> measureList;
        private int numberOfStaffLines;
        private IGraphicalSymbolFactory symbolFactory;
        private EngravingRules rules;
        private GraphicalMusicPage currentPage;
        private MusicSystem currentSystem;
        /// <summary>
        /// Columns collected for the system being built, one list of staff measures per source
        /// measure. finishSystem clears it.
        /// </summary>
        private readonly List<List<GraphicalMeasure>> systemMeasures = new List<List<GraphicalMeasure>>();
        /// <summary>
        /// Width left for measures after the instrument name labels are taken off.
        /// </summary>
        private float systemWidth;
        /// <summary>
        /// Sum of the natural widths of the columns already in the current system.
        /// </summary>
        private float usedWidth;
        /// <summary>
        /// This array and the two below are indexed by a staff's IdInMusicSheet, not by its place
        /// among the visible staves.
        /// </summary>
        private ClefInstruction[] activeClefs;
        private KeyInstruction[] activeKeys;
        private RhythmInstruction[] activeRhythms;

        /// <param name="measureList">per source measure, its visible graphical measures, one per visible staff</param>
        /// <param name="numberOfStaffLines">visible staves, so staff lines per system</param>
        public void initialize(GraphicalMusicSheet graphicalMusicSheet, List<List<GraphicalMeasure>> measureList,
            int numberOfStaffLines, IGraphicalSymbolFactory symbolFactory)
        {
            // initialize must run before buildMusicSystems, because that method reads every field
            // set here.
            this.graphicalMusicSheet = graphicalMusicSheet;
            this.measureList = measureList;
            this.numberOfStaffLines = numberOfStaffLines;
            this.symbolFactory = symbolFactory;
            rules = graphicalMusicSheet.ParentMusicSheet.Rules;
            // The arrays get one slot per staff of the sheet, so any IdInMusicSheet is a valid
            // index.
            int staves = graphicalMusicSheet.ParentMusicSheet.getCompleteNumberOfStaves();
            activeClefs = new ClefInstruction[staves];
            activeKeys = new KeyInstruction[staves];
            activeRhythms = new RhythmInstruction[staves];
        }

        /// <summary>
        /// Adds exactly one page and then fills it with systems.
        /// </summary>
        public void buildMusicSystems()
        {
            MusicSheet sheet = graphicalMusicSheet.ParentMusicSheet;
            // A page width of zero or less falls back to the default.
            float pageWidth = sheet.PageWidth > 0 ? sheet.PageWidth : MusicSheet.DefaultPageWidth;
            // Example: a page of 210 with page margins 10 and 10 and system margins 5 and 5 leaves
            // 180 for each system.
            float availableWidth = pageWidth - rules.PageLeftMargin - rules.PageRightMargin - rules.SystemLeftMargin - rules.SystemRightMargin;
            currentPage = new GraphicalMusicPage(graphicalMusicSheet);
            graphicalMusicSheet.MusicPages.Add(currentPage);

            for (int i = 0; i < measureList.Count; i++)
            {
                List<GraphicalMeasure> measures = measureList[i];
                // A source measure with no visible staff adds nothing.
                if (measures.Count == 0)
                    continue;
                // Systems start lazily, so there is never an empty system after the last break.
                if (currentSystem == null)
                    startSystem(availableWidth);
                // The first column of a system is never moved on, so a column wider than the
                // system gets a system of its own instead of repeating the move forever.
                bool systemStart = systemMeasures.Count == 0;
                float width = addBeginInstructions(measures, systemStart);
                // Example: with systemWidth 180, usedWidth 150 and width 40, 190 is more than 180,
                // so the column moves to a new system.
                if (!systemStart && usedWidth + width > systemWidth)
                {
                    // The first call already added instructions and their widths to these
                    // measures. They are cleared so that the column can be laid out again as a
                    // system start, with clef and key.
                    foreach (GraphicalMeasure measure in measures)
                    {
                        measure.resetLayout();
                        measure.beginInstructionsWidth = 0;
                    }
                    finishSystem(false);
                    startSystem(availableWidth);
                    // The active arrays were already updated by the first call. Reading the same
                    // instructions again leaves them unchanged.
                    width = addBeginInstructions(measures, true);
                }
                systemMeasures.Add(measures);
                usedWidth += width;
                SourceMeasure source = measures[0].parentSourceMeasure;
                // A forced break after the last column is ignored, so that column's system is
                // still finished below as the last system and gets the capped stretch.
                if (source.BreakSystemAfter && i < measureList.Count - 1)
                    finishSystem(false);
            }
            // Null when no column was added since the last finished system.
            if (currentSystem != null)
                finishSystem(true);
        }

        private void startSystem(float availableWidth)
        {
            // The index is read before the add, so it is zero-based.
            currentSystem = symbolFactory.createMusicSystem(currentPage, currentPage.MusicSystems.Count);
            currentPage.MusicSystems.Add(currentSystem);
            float labelWidth = 0;
            // True only for the first system on the first page; later systems show no instrument
            // names.
            bool firstSystem = graphicalMusicSheet.MusicPages.Count == 1 && currentPage.MusicSystems.Count == 1;
            // The first non-empty column fixes the visible staves and their order for every
            // system. buildMusicSystems calls this only after finding one, so First does not throw
            // there.
            List<GraphicalMeasure> column = measureList.First(m => m.Count > 0);
            foreach (Instrument instrument in column.Select(m => m.parentStaff.ParentInstrument).Distinct())
            {
                // Instruments without a name text are skipped.
                if (!firstSystem || instrument.NameLabel == null || string.IsNullOrEmpty(instrument.NameLabel.Text))
                    continue;
                GraphicalSheetLabel label = new GraphicalSheetLabel(instrument.NameLabel, rules.InstrumentLabelTextHeight, TextAlignment.MiddleRight, null);
                label.setLabelPositionAndShapeBorders();
                currentSystem.addInstrumentLabel(label, instrument);
                // labelWidth is the widest label plus its right margin, so every staff line starts
                // right of the widest name.
                labelWidth = Math.Max(labelWidth, label.PositionAndShape.MarginSize.Width + rules.SystemLabelsRightMargin);
            }
            // On systems without labels labelWidth stays 0, so the whole available width is used.
            systemWidth = availableWidth - labelWidth;
            float y = 0;
            for (int j = 0; j < numberOfStaffLines; j++)
            {
                Staff staff = column[j].parentStaff;
                StaffLine staffLine = symbolFactory.createStaffLine(currentSystem, staff);
                // Example: with StaffHeight 4, BetweenStaffDistance 3 and StaffDistance 6, the two
                // staves of a piano and then a violin lie at y 0, 7 and 17.
                if (j > 0)
                    y += rules.StaffHeight + (column[j - 1].parentStaff.ParentInstrument == staff.ParentInstrument ? rules.BetweenStaffDistance : rules.StaffDistance);
                staffLine.PositionAndShape.RelativePosition = new PointF_2D(labelWidth, y);
                staffLine.setWidth(systemWidth, rules);
                currentSystem.StaffLines.Add(staffLine);
            }
            // Resetting here means a new system always starts with the full systemWidth free.
            usedWidth = 0;
        }

        /// <summary>
        /// Adds the clef, key and time signature that this measure shows and returns the width the
        /// measure takes at its natural spacing. At a system start the clef and key in force are
        /// always shown.
        /// </summary>
        private float addBeginInstructions(List<GraphicalMeasure> measures, bool systemStart)
        {
            float width = 0;
            foreach (GraphicalMeasure measure in measures)
            {
                // Instructions and active state are looked up per staff id, so each staff of a
                // column keeps its own clef and key.
                int staffIndex = measure.parentStaff.IdInMusicSheet;
                // A measure without a first-instructions entry for this staff is treated as having
                // no instructions.
                SourceStaffEntry first = measure.parentSourceMeasure.FirstInstructionsStaffEntries[staffIndex];
                List<AbstractNotationInstruction> instructions = first != null ? first.Instructions : new List<AbstractNotationInstruction>();
                ClefInstruction clef = instructions.OfType<ClefInstruction>().FirstOrDefault();
                KeyInstruction key = instructions.OfType<KeyInstruction>().FirstOrDefault();
                RhythmInstruction rhythm = instructions.OfType<RhythmInstruction>().FirstOrDefault();
                // Read before the update so it holds the key in force before this measure.
                KeyInstruction previousKey = activeKeys[staffIndex];
                if (!(clef is null))
                    activeClefs[staffIndex] = clef;
                if (!(key is null))
                    activeKeys[staffIndex] = transposedKey(key, measure.parentStaff);
                if (!(rhythm is null))
                    activeRhythms[staffIndex] = rhythm;
                // A staff that has not yet seen a clef is laid out with a G clef.
                ClefInstruction activeClef = activeClefs[staffIndex] ?? new ClefInstruction(ClefEnum.G);
                if (systemStart || !(clef is null))
                    measure.addClefAtBegin(activeClef);
                // At a system start no previous key is passed; mid-system the key being replaced
                // is passed.
                if (!(activeKeys[staffIndex] is null) && (systemStart || !(key is null)))
                    measure.addKeyAtBegin(activeKeys[staffIndex], systemStart ? null : previousKey, activeClef);
                // A time signature is shown only where the measure itself has one, never repeated
                // at a system start.
                if (!(rhythm is null))
                    measure.addRhythmAtBegin(rhythm);
                // A measure that starts a repeat reserves room for the bold-thin-dots barline.
                // Otherwise a margin is added only when some instruction was added.
                if (measure.beginsWithLineRepetition())
                    measure.beginInstructionsWidth += measure.getLineWidth(SystemLinesEnum.BoldThinDots) + rules.DistanceBetweenLastInstructionAndRepetitionBarline;
                else if (measure.beginInstructionsWidth > 0)
                    measure.beginInstructionsWidth += rules.RhythmRightMargin;
                SourceStaffEntry last = measure.parentSourceMeasure.LastInstructionsStaffEntries[staffIndex];
                // An end clef is added only when the measure has no last-instruction entry yet.
                if (last != null && last.Instructions.OfType<ClefInstruction>().Any() && measure.lastInstructionStaffEntry == null)
                    measure.addClefAtEnd(last.Instructions.OfType<ClefInstruction>().First());
                // The widest instruction space of all staves in the column counts for the whole
                // column.
                width = Math.Max(width, measure.beginInstructionsWidth + measure.endInstructionsWidth);
            }
            // Uses the first staff's staff-entry width and barline for the column. Example:
            // instructions 5, entries 20 and a barline of 0.5 give 25.5.
            return width + measures[0].minimumStaffEntriesWidth + measures[0].getLineWidth(endLineType(measures[0]));
        }

        /// <summary>
        /// Returns the key as it should be shown after transposition.
        /// </summary>
        private KeyInstruction transposedKey(KeyInstruction key, Staff staff)
        {
            // Example: sheet Transpose 2 and instrument UserTranspose 0 give 2 halftones.
            int halftones = graphicalMusicSheet.ParentMusicSheet.Transpose - staff.ParentInstrument.UserTranspose;
            // No transposition with 0 halftones, without a transpose calculator, or for a
            // percussion instrument.
            if (halftones == 0 || MusicSheetCalculator.TransposeCalculator == null || (int)staff.ParentInstrument.MidiInstrumentId == (int)MidiInstrument.Percussion)
                return key;
            // transposeKey works on a new KeyInstruction built from key, not on the instruction
            // held by the source entry.
            KeyInstruction transposed = new KeyInstruction(key);
            MusicSheetCalculator.TransposeCalculator.transposeKey(ref transposed, halftones);
            return transposed;
        }

        /// <summary>
        /// A repeat end wins over the end of the piece. The end of the piece or the sheet's last
        /// measure gets thin-bold, and everything else a single thin line.
        /// </summary>
        private SystemLinesEnum endLineType(GraphicalMeasure measure)
        {
            if (measure.endsWithLineRepetition())
                return SystemLinesEnum.DotsThinBold;
            if (measure.parentSourceMeasure.EndsPiece || measure.parentSourceMeasure == graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Last())
                return SystemLinesEnum.ThinBold;
            return SystemLinesEnum.SingleThin;
        }

        /// <summary>
        /// Stretches the collected measures over the system width, places them on their staff lines
        /// and adds the barlines.
        /// </summary>
        private void finishSystem(bool lastSystem)
        {
            // The instruction spaces and barlines keep their width; only the staff entries are
            // stretched.
            float fixedWidth = 0;
            float stretchableWidth = 0;
            foreach (List<GraphicalMeasure> measures in systemMeasures)
            {
                fixedWidth += measures.Max(m => m.beginInstructionsWidth + m.endInstructionsWidth) + measures[0].getLineWidth(endLineType(measures[0]));
                stretchableWidth += measures[0].minimumStaffEntriesWidth;
            }
            // Example: systemWidth 180, fixed 30 and stretchable 100 give a scale of 1.5. With no
            // stretchable width the scale is 1.
            float scale = stretchableWidth > 0 ? (systemWidth - fixedWidth) / stretchableWidth : 1;
            // The last system is stretched at most to the rules' factor, so a short last line
            // keeps its measures close together.
            if (lastSystem)
                scale = Math.Min(scale, rules.LastSystemMaxScalingFactor);
            // A factor of zero or less, when the fixed widths alone overflow, falls back to
            // natural spacing. A factor between 0 and 1 still compresses the measures.
            if (scale <= 0)
                scale = 1;

            float x = 0;
            float staffLineX = currentSystem.StaffLines[0].PositionAndShape.RelativePosition.X;
            foreach (List<GraphicalMeasure> measures in systemMeasures)
            {
                // All staves of a column get the same instruction width, so their staff entries
                // line up vertically.
                float begin = measures.Max(m => m.beginInstructionsWidth);
                float end = measures.Max(m => m.endInstructionsWidth);
                SystemLinesEnum lineType = endLineType(measures[0]);
                float lineWidth = measures[0].getLineWidth(lineType);
                // Every measure of a column gets this same total width.
                float width = begin + measures[0].minimumStaffEntriesWidth * scale + end + lineWidth;
                for (int j = 0; j < measures.Count; j++)
                {
                    GraphicalMeasure measure = measures[j];
                    // Staff line j matches measure j because startSystem and the column lists use
                    // the same visible staff order.
                    StaffLine staffLine = currentSystem.StaffLines[j];
                    // Written back before layoutSymbols so the common width is used for the
                    // layout.
                    measure.beginInstructionsWidth = begin;
                    measure.staffEntriesScaleFactor = scale;
                    measure.ParentStaffLine = staffLine;
                    measure.parentMusicSystem = currentSystem;
                    measure.setPositionInStaffline(x);
                    measure.setWidth(width);
                    measure.layoutSymbols();
                    staffLine.Measures.Add(measure);
                }
                // Barlines are drawn per instrument, from its first to its last staff, so they do
                // not connect different instruments.
                foreach (var instrumentMeasures in measures.GroupBy(m => m.parentStaff.ParentInstrument))
                {
                    // The repeat-start line is placed back from the end of the instruction space
                    // by its own width and gap, matching what addBeginInstructions reserved.
                    if (measures[0].beginsWithLineRepetition())
                        currentSystem.createVerticalLineForMeasure(staffLineX + x + begin - measures[0].getLineWidth(SystemLinesEnum.BoldThinDots) - rules.DistanceBetweenLastInstructionAndRepetitionBarline,
                            SystemLinesEnum.BoldThinDots, SystemLinePosition.MeasureBegin, instrumentMeasures.First(), instrumentMeasures.Last());
                    // The end barline takes the last lineWidth of the measure.
                    currentSystem.createVerticalLineForMeasure(staffLineX + x + width - lineWidth, lineType, SystemLinePosition.MeasureEnd,
                        instrumentMeasures.First(), instrumentMeasures.Last());
                }
                x += width;
            }
            // the staff lines end with the last measure, also on a last system that is not stretched
            foreach (StaffLine staffLine in currentSystem.StaffLines)
                staffLine.setWidth(x, rules);
            // Clearing the columns and nulling the system makes the next column open a new system.
            systemMeasures.Clear();
            currentSystem = null;
        }
    }
}
