using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.MusicSystemElements;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    /// <summary>
    /// One line of music on a page: a staff line per visible staff, the barlines through them,
    /// brackets, instrument labels and measure numbers. Staff lines are placed relative to the
    /// system, the system relative to its page.
    /// </summary>
    public abstract class MusicSystem : GraphicalObject
    {
        private static int uniqueIdCounter;

        protected readonly List<StaffLine> staffLines = new List<StaffLine>();
        protected EngravingRules rules = EngravingRules.Rules;

        protected MusicSystem(GraphicalMusicPage parent, int id)
        {
            Parent = parent;
            Id = id;
            UniqueId = Interlocked.Increment(ref uniqueIdCounter);
            boundingBox = new BoundingBox(this, parent.PositionAndShape);
        }

        public int Id { get; }

        /// <summary>
        /// Differs for every system ever created, so a cached image never belongs to another layout.
        /// </summary>
        public int UniqueId { get; }

        public GraphicalMusicPage Parent { get; set; }
        public List<StaffLine> StaffLines => staffLines;
        public List<SystemLine> SystemLines { get; } = new List<SystemLine>();
        public List<GroupBracket> GroupBrackets { get; } = new List<GroupBracket>();
        public List<InstrumentBracket> InstrumentBrackets { get; } = new List<InstrumentBracket>();
        public List<GraphicalSheetLabel> Labels { get; } = new List<GraphicalSheetLabel>();
        private readonly Dictionary<GraphicalSheetLabel, Instrument> labelInstruments = new Dictionary<GraphicalSheetLabel, Instrument>();
        public List<GraphicalSheetLabel> MeasureNumberLabels { get; } = new List<GraphicalSheetLabel>();
        public List<GraphicalComment> GraphicalComments { get; } = new List<GraphicalComment>();
        public List<GraphicalMarkedArea> GraphicalMarkedAreas { get; } = new List<GraphicalMarkedArea>();
        public List<object> ObjectsToRedraw { get; } = new List<object>();
        public bool NeedsToBeRedrawn { get; set; } = true;

        public abstract void calculateBorders(EngravingRules rules);

        protected abstract SystemLine createSystemLine(float xPosition, float lineWidth, SystemLinesEnum lineType,
            SystemLinePosition linePosition, MusicSystem musicSystem, GraphicalMeasure topMeasure, GraphicalMeasure bottomMeasure = null);

        public abstract void setYPositionsToVerticalLineObjectsAndCreateLines(EngravingRules rules);

        public abstract void alignBeginInstructions();

        protected abstract void createInstrumentBrace(StaffLine firstStaffLine, StaffLine lastStaffLine);

        protected abstract void createGroupBracket(StaffLine firstStaffLine, StaffLine lastStaffLine, int recursionDepth);

        protected abstract void createLinesForSystemLine(SystemLine systemLine);

        /// <summary>
        /// Adds a barline of the given type at x (system coordinates) through the measures of one
        /// instrument, from its top measure down to its bottom one.
        /// </summary>
        public void createVerticalLineForMeasure(float xPosition, SystemLinesEnum lineType, SystemLinePosition linePosition,
            GraphicalMeasure topMeasure, GraphicalMeasure bottomMeasure)
        {
            float lineWidth = SystemLine.getObjectWidthForLineType(rules, lineType);
            SystemLine line = createSystemLine(xPosition, lineWidth, lineType, linePosition, this, topMeasure, bottomMeasure);
            line.PositionAndShape.RelativePosition = new PointF_2D(xPosition, 0);
            line.PositionAndShape.BorderRight = lineWidth;
            SystemLines.Add(line);
        }

        /// <summary>
        /// The thin line at the very left of the system, one per instrument, at the staff lines' X.
        /// </summary>
        public void createSystemLeftLine(float lineWidth, float systemLabelsRightMargin)
        {
            foreach (StaffLine staffLine in staffLines.GroupBy(s => s.ParentStaff.ParentInstrument).Select(g => g.First()))
            {
                StaffLine bottom = getBottomStaffLine(staffLine);
                SystemLine line = createSystemLine(staffLine.PositionAndShape.RelativePosition.X, lineWidth, SystemLinesEnum.SingleThin,
                    SystemLinePosition.MeasureBegin, this, staffLine.Measures[0], bottom.Measures[0]);
                line.PositionAndShape.RelativePosition = new PointF_2D(staffLine.PositionAndShape.RelativePosition.X, 0);
                line.PositionAndShape.BorderRight = lineWidth;
                SystemLines.Add(line);
            }
        }

        /// <summary>
        /// The last staff line of the same instrument as the given one.
        /// </summary>
        public StaffLine getBottomStaffLine(StaffLine topStaffLine)
        {
            return staffLines.Last(s => s.ParentStaff.ParentInstrument == topStaffLine.ParentStaff.ParentInstrument);
        }

        public Fraction getSystemsFirstTimeStamp()
        {
            return staffLines[0].Measures[0].parentSourceMeasure.AbsoluteTimestamp;
        }

        public Fraction getSystemsLastTimeStamp()
        {
            SourceMeasure last = staffLines[0].Measures.Last().parentSourceMeasure;
            return Fraction.plus(last.AbsoluteTimestamp, last.Duration);
        }

        /// <summary>
        /// Room the braces and group brackets take left of the system.
        /// </summary>
        public float calcBracketsWidth()
        {
            float width = 0;
            foreach (InstrumentBracket bracket in InstrumentBrackets)
                width = Math.Max(width, bracket.PositionAndShape.Size.Width);
            foreach (GroupBracket bracket in GroupBrackets)
                width = Math.Max(width, bracket.PositionAndShape.Size.Width);
            return width;
        }

        /// <summary>
        /// A brace for every instrument that has more than one staff line in this system.
        /// </summary>
        public void createInstrumentBrackets(List<Instrument> instruments, float staffHeight)
        {
            foreach (Instrument instrument in instruments)
            {
                List<StaffLine> lines = staffLines.Where(s => s.ParentStaff.ParentInstrument == instrument).ToList();
                if (lines.Count > 1)
                    createInstrumentBrace(lines[0], lines[lines.Count - 1]);
            }
        }

        /// <summary>
        /// A bracket for every group of instruments with staff lines here, nested groups one level
        /// further left.
        /// </summary>
        public void createGroupBrackets(List<InstrumentalGroup> instrumentalGroups, float staffHeight, int recursionDepth = 0)
        {
            foreach (InstrumentalGroup group in instrumentalGroups)
            {
                if (group is Instrument || group.InstrumentalGroups.Count < 2)
                    continue;
                List<StaffLine> lines = staffLines.Where(s => belongsToGroup(s.ParentStaff.ParentInstrument, group)).ToList();
                if (lines.Count > 0)
                    createGroupBracket(lines[0], lines[lines.Count - 1], recursionDepth);
                createGroupBrackets(group.InstrumentalGroups, staffHeight, recursionDepth + 1);
            }
        }

        private static bool belongsToGroup(InstrumentalGroup member, InstrumentalGroup group)
        {
            for (InstrumentalGroup g = member; g != null; g = g.Parent)
                if (g == group)
                    return true;
            return false;
        }

        /// <summary>
        /// Adds the name label of an instrument, drawn left of its staff lines.
        /// </summary>
        public void addInstrumentLabel(GraphicalSheetLabel label, Instrument instrument)
        {
            label.PositionAndShape.Parent = boundingBox;
            Labels.Add(label);
            labelInstruments[label] = instrument;
        }

        /// <summary>
        /// Centres each instrument label vertically on its instrument's staff lines, right-aligned
        /// left of them.
        /// </summary>
        public void setMusicSystemLabelsYPosition()
        {
            foreach (GraphicalSheetLabel label in Labels)
            {
                Instrument instrument = labelInstruments[label];
                List<StaffLine> lines = staffLines.Where(s => s.ParentStaff.ParentInstrument == instrument).ToList();
                if (lines.Count == 0)
                    continue;
                float top = lines[0].PositionAndShape.RelativePosition.Y;
                float bottom = lines[lines.Count - 1].PositionAndShape.RelativePosition.Y + rules.StaffHeight;
                label.PositionAndShape.RelativePosition = new PointF_2D(
                    lines[0].PositionAndShape.RelativePosition.X - rules.SystemLabelsRightMargin, (top + bottom) / 2);
            }
        }
    }
}
