/*
 * Lays out one measure's instructions and staff entries. Clef, key and rhythm added at the measure
 * start share one lazily created begin entry, each placed after the one before it. A clef added at
 * the end goes into a separate end entry. After each addition the entry's bounding box is
 * recalculated and its width is stored in beginInstructionsWidth or endInstructionsWidth.
 * layoutSymbols then uses that stored width to shift every staff entry right and to place the end
 * clef. resetLayout detaches both entries and zeroes both widths, so the next layout pass starts
 * from nothing.
 */
using System.Collections.Generic;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    using Enums;
    using GraphicalInstructions;
    using MusicalScore;
    using VoiceData.Instructions;
    using Primitives;
    using Common.DataObjects;
    using SheetData;
    using VoiceData;

    public class PsGraphicalMeasure : GraphicalMeasure
    {
        public List<GraphicalTuplet> Tuplets { get; } = new List<GraphicalTuplet>();

        /// <summary>
        /// The base constructor takes the staff before the source measure, the reverse of this
        /// constructor's parameters.
        /// </summary>
        public PsGraphicalMeasure(SourceMeasure sourceMeasure, Staff staff) : base(staff, sourceMeasure)
        {
        }

        /// <summary>
        /// With no source measure, the begin entry is created with a null source entry.
        /// </summary>
        public PsGraphicalMeasure(StaffLine staffLine = null) : base(null, null, staffLine)
        {
        }

        /// <summary>
        /// Clearing Parent takes the old instruction entries out of the position tree, and nulling
        /// them makes the getOrCreate helpers build new ones. Zeroing the widths stops
        /// layoutSymbols from shifting by a stale offset.
        /// </summary>
        public override void resetLayout()
        {
            if (firstInstructionStaffEntry != null)
            {
                firstInstructionStaffEntry.PositionAndShape.Parent = null;
                firstInstructionStaffEntry = null;
            }
            if (lastInstructionStaffEntry != null)
            {
                lastInstructionStaffEntry.PositionAndShape.Parent = null;
                lastInstructionStaffEntry = null;
            }
            beginInstructionsWidth = 0;
            endInstructionsWidth = 0;
        }

        /// <summary>
        /// The width depends only on the line type and the global engraving rules, not on this
        /// measure.
        /// </summary>
        public override float getLineWidth(SystemLinesEnum line)
        {
            return SystemLine.getObjectWidthForLineType(EngravingRules.Rules, line);
        }

        /// <summary>
        /// Subtracting BorderMarginLeft puts the clef's left margin edge on
        /// beginInstructionsPosition. For example, with position 1 and BorderMarginLeft -0.5,
        /// relativeX is 1.5 and the margin edge lands at 1.
        /// </summary>
        public override void addClefAtBegin(ClefInstruction clef)
        {
            PsStaffEntry staffEntry = getOrCreateBeginInstructionsEntry();
            // The third argument is false here, while addClefAtEnd passes true.
            GraphicalClefInstruction graphicalClef = new GraphicalClefInstruction(clef, staffEntry, false, rules.InStaffClefScalingFactor);
            staffEntry.GraphicalInstructions.Add(graphicalClef);
            float relativeX = beginInstructionsPosition - graphicalClef.PositionAndShape.BorderMarginLeft;
            graphicalClef.setRelativePosition(relativeX);
            staffEntry.PositionAndShape.calculateBoundingBox();
            beginInstructionsWidth = staffEntry.PositionAndShape.Size.Width;
        }

        public override void addKeyAtBegin(KeyInstruction currentKey, KeyInstruction previousKey,
          ClefInstruction currentClef)
        {
            PsStaffEntry staffEntry = getOrCreateBeginInstructionsEntry();
            // A missing previous key counts as starting from a neutral key.
            bool fromNeutralKey = (previousKey == null);
            float relativeX = beginInstructionsPosition;
            // Only index 0 is checked for a clef, so a clef that should push the key right must be
            // added before the key. For example, a clef at X 1 with BorderRight 2 and
            // ClefRightMargin 0.5 starts the key at 3.5.
            if (staffEntry.GraphicalInstructions.Count > 0 &&
                staffEntry.GraphicalInstructions[0] is GraphicalClefInstruction)
            {
                GraphicalClefInstruction graphicalClef = (GraphicalClefInstruction)staffEntry.GraphicalInstructions[0];
                relativeX = graphicalClef.PositionAndShape.RelativePosition.X +
                graphicalClef.PositionAndShape.BorderRight + rules.ClefRightMargin;
            }

            GraphicalKeyInstruction graphicalKey = new GraphicalKeyInstruction(currentKey, staffEntry);
            staffEntry.GraphicalInstructions.Add(graphicalKey);

            // Accidentals are created before positioning, so setRelativePosition can place them
            // using the current clef.
            graphicalKey.createAccidentalsForKeyInstruction(rules.BetweenKeySymbolsDistance,
                previousKey,
                rules.DistanceBetweenNaturalAndSymbolWhenCancelling,
                fromNeutralKey);

            graphicalKey.setRelativePosition(relativeX, currentClef);

            staffEntry.PositionAndShape.calculateBoundingBox();
            beginInstructionsWidth = staffEntry.PositionAndShape.Size.Width;
        }

        public override void addRhythmAtBegin(RhythmInstruction rhythm)
        {
            var beginSlot = getOrCreateBeginInstructionsEntry();
            float relativeX = beginInstructionsPosition;
            int count = beginSlot.GraphicalInstructions.Count;
            // The rhythm goes after the last instruction already in the entry. ClefRightMargin is
            // added if that instruction is a clef, and KeyRightMargin is added for any other type.
            // For example, a key at X 3.5 with BorderRight 1.2 and KeyRightMargin 0.4 gives 5.1.
            if (count > 0)
            {
                var instr = beginSlot.GraphicalInstructions[count - 1];
                bool isClef = instr is GraphicalClefInstruction;
                relativeX = instr.PositionAndShape.RelativePosition.X + instr.PositionAndShape.BorderRight;
                if (isClef) relativeX += rules.ClefRightMargin;
                else relativeX += rules.KeyRightMargin;
            }
            GraphicalRhythmInstruction graphicalRhythmInstruction = new GraphicalRhythmInstruction(rhythm, beginSlot);
            beginSlot.GraphicalInstructions.Add(graphicalRhythmInstruction);
            graphicalRhythmInstruction.setRelativePosition(relativeX);
            beginSlot.PositionAndShape.calculateBoundingBox();
            beginInstructionsWidth = beginSlot.PositionAndShape.Size.Width;
        }

        public override void addClefAtEnd(ClefInstruction clef)
        {
            PsStaffEntry staffEntry = getOrCreateEndInstructionsEntry();
            GraphicalClefInstruction graphicalClef = new GraphicalClefInstruction(clef, staffEntry, true, EngravingRules.Rules.InStaffClefScalingFactor);
            staffEntry.GraphicalInstructions.Add(graphicalClef);
            staffEntry.PositionAndShape.calculateBoundingBox();
            // MarginSize is used here, while the begin methods use Size. The clef is not
            // positioned here; layoutSymbols places it.
            endInstructionsWidth = staffEntry.PositionAndShape.MarginSize.Width;
        }

        /// <summary>
        /// Each call rescales the entry positions it finds at that moment, so repeated calls
        /// without a reset compound the scaling.
        /// </summary>
        public override void layoutSymbols()
        {
            // position symbols
            for (int i = 0, count = staffEntries.Count; i < count; ++i)
            {
                var entry = staffEntries[i];
                var currentEntryRelative = entry.PositionAndShape.RelativePosition;
                // Scales the entry offset, then shifts it past the begin instructions. For
                // example, X 2 with factor 1.5 and begin width 3 gives 6.
                currentEntryRelative.X = beginInstructionsWidth + (currentEntryRelative.X * staffEntriesScaleFactor);
                entry.PositionAndShape.RelativePosition = currentEntryRelative;
            }

            if (lastInstructionStaffEntry != null)
            {
                // The end instructions start right after the scaled minimum width of the staff
                // entries.
                float endInstrPosition = beginInstructionsWidth + minimumStaffEntriesWidth * staffEntriesScaleFactor;
                for (int i = 0; i < lastInstructionStaffEntry.GraphicalInstructions.Count; i++)
                {
                    var instr = lastInstructionStaffEntry.GraphicalInstructions[i];
                    // The exact type comparison skips subclasses of GraphicalClefInstruction, and
                    // other instruction types in the end entry are left where they are.
                    if (instr != null && instr.GetType() == typeof(GraphicalClefInstruction))
                    {
                        var clef = (GraphicalClefInstruction)instr;
                        float relativeX = endInstrPosition + rules.ClefLeftMargin;
                        clef.setRelativePosition(relativeX);
                    }
                }
            }
        }

        /// <summary>
        /// Created once and then reused until resetLayout. The source entry is looked up by the
        /// staff's id within the sheet.
        /// </summary>
        private PsStaffEntry getOrCreateBeginInstructionsEntry()
        {
            if (firstInstructionStaffEntry == null)
            {
                SourceStaffEntry rsStaffEntry = null;
                if (parentSourceMeasure != null)
                    rsStaffEntry = parentSourceMeasure.FirstInstructionsStaffEntries[parentStaff.IdInMusicSheet];
                firstInstructionStaffEntry = new PsStaffEntry(rsStaffEntry, this);
            }
            return (PsStaffEntry)firstInstructionStaffEntry;
        }
        /// <summary>
        /// Unlike the begin helper, this one reads parentSourceMeasure without a null check, so it
        /// needs a source measure.
        /// </summary>
        private PsStaffEntry getOrCreateEndInstructionsEntry()
        {
            if (lastInstructionStaffEntry == null)
            {
                SourceStaffEntry sourceStaffEntry = parentSourceMeasure.LastInstructionsStaffEntries[parentStaff.IdInMusicSheet];
                lastInstructionStaffEntry = new PsStaffEntry(sourceStaffEntry, this);
            }
            return (PsStaffEntry)lastInstructionStaffEntry;
        }

        /// <summary>
        /// Captured once, when the class is initialized, and shared by all instances.
        /// </summary>
        private static readonly EngravingRules rules = EngravingRules.Rules;

    }
}
