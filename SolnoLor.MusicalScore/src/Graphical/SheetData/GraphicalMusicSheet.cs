using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.Selection;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    /// <summary>
    /// The laid-out form of a MusicSheet: pages with systems, staff lines and measures. The
    /// constructor hands the sheet to its calculator, which builds the measures and lays them out.
    /// </summary>
    public class GraphicalMusicSheet
    {
        private readonly MusicSheetCalculator calculator;

        public GraphicalMusicSheet(MusicSheet musicSheet, MusicSheetCalculator calculator)
        {
            ParentMusicSheet = musicSheet;
            this.calculator = calculator;
            calculator.initialize(this);
        }

        public MusicSheet ParentMusicSheet { get; }
        public List<GraphicalMusicPage> MusicPages { get; } = new List<GraphicalMusicPage>();

        /// <summary>
        /// One inner list per source measure, holding that measure's graphical measure of each staff.
        /// </summary>
        public List<List<GraphicalMeasure>> MeasureList { get; } = new List<List<GraphicalMeasure>>();

        /// <summary>
        /// Sorted by absolute timestamp; a container's Index is its place in this list.
        /// </summary>
        public List<VerticalGraphicalStaffEntryContainer> VerticalGraphicalStaffEntryContainers { get; } = new List<VerticalGraphicalStaffEntryContainer>();

        public Dictionary<SourceMeasure, List<GraphicalMeasure>> SourceToGraphicalMeasureLinks { get; } = new Dictionary<SourceMeasure, List<GraphicalMeasure>>();
        public Dictionary<int, object> SystemImages { get; } = new Dictionary<int, object>();
        public List<GraphicalLine> Cursors { get; } = new List<GraphicalLine>();
        public GraphicalSheetLabel Title { get; set; }
        public GraphicalSheetLabel Subtitle { get; set; }
        public GraphicalSheetLabel Composer { get; set; }
        public GraphicalSheetLabel Lyricist { get; set; }
        public bool LeadSheet { get; set; }

        /// <summary>
        /// Width the widest single measure needs, set by the calculator's X layout.
        /// </summary>
        public float MinAllowedSystemWidth { get; set; }

        public SelectionStartSymbol SelectionStartSymbol { get; set; }
        public SelectionEndSymbol SelectionEndSymbol { get; set; }

        /// <summary>
        /// Drops the measures and containers of a previous layout before they are built again.
        /// </summary>
        public void initialize()
        {
            MusicPages.Clear();
            MeasureList.Clear();
            VerticalGraphicalStaffEntryContainers.Clear();
            SourceToGraphicalMeasureLinks.Clear();
        }

        /// <summary>
        /// Builds the measures again from the source (so a transpose shows) and lays them out at the
        /// current page width.
        /// </summary>
        public virtual void reCalculate()
        {
            calculator.initialize(this);
        }

        public void enforceRedrawOfMusicSystems()
        {
            foreach (GraphicalMusicPage page in MusicPages)
                foreach (MusicSystem system in page.MusicSystems)
                    system.NeedsToBeRedrawn = true;
        }

        /// <summary>
        /// The clef of each staff at the start of the piece, G clef where the first measure has none.
        /// </summary>
        public List<ClefInstruction> initializeActiveClefs()
        {
            List<ClefInstruction> clefs = new List<ClefInstruction>();
            SourceMeasure first = ParentMusicSheet.getFirstSourceMeasure();
            for (int i = 0, n = ParentMusicSheet.getCompleteNumberOfStaves(); i < n; i++)
            {
                ClefInstruction clef = null;
                SourceStaffEntry entry = first?.FirstInstructionsStaffEntries[i];
                if (entry != null)
                    clef = entry.Instructions.OfType<ClefInstruction>().FirstOrDefault();
                clefs.Add(clef ?? new ClefInstruction(ClefEnum.G));
            }
            return clefs;
        }

        public VerticalGraphicalStaffEntryContainer getOrCreateVerticalContainer(Fraction absoluteTimestamp)
        {
            List<VerticalGraphicalStaffEntryContainer> containers = VerticalGraphicalStaffEntryContainers;
            int i = containers.Count;
            while (i > 0 && containers[i - 1].AbsoluteTimestamp > absoluteTimestamp)
                i--;
            if (i > 0 && containers[i - 1].AbsoluteTimestamp == absoluteTimestamp)
                return containers[i - 1];
            var container = new VerticalGraphicalStaffEntryContainer(ParentMusicSheet.getCompleteNumberOfStaves(), absoluteTimestamp);
            containers.Insert(i, container);
            return container;
        }

        /// <summary>
        /// Index of the timestamp among the containers, interpolated between two neighbours (3/8
        /// between containers at 1/4 and 1/2 gives index + 0.5); -1 before the first, the last index
        /// after the last one.
        /// </summary>
        public float getInterpolatedIndexInVerticalContainers(Fraction timestamp)
        {
            List<VerticalGraphicalStaffEntryContainer> containers = VerticalGraphicalStaffEntryContainers;
            if (containers.Count == 0 || timestamp < containers[0].AbsoluteTimestamp)
                return -1;
            for (int i = 0; i < containers.Count - 1; i++)
            {
                Fraction start = containers[i].AbsoluteTimestamp;
                Fraction end = containers[i + 1].AbsoluteTimestamp;
                if (timestamp >= start && timestamp < end)
                    return i + (timestamp.RealValue - start.RealValue) / (end.RealValue - start.RealValue);
            }
            return containers.Count - 1;
        }

        public GraphicalStaffEntry findGraphicalStaffEntryFromMeasureList(int staffIndex, int measureIndex, SourceStaffEntry sourceStaffEntry)
        {
            return MeasureList[measureIndex][staffIndex].staffEntries.FirstOrDefault(gse => gse.SourceStaffEntry == sourceStaffEntry);
        }

        public GraphicalStaffEntry getGraphicalFromSourceStaffEntry(SourceStaffEntry sourceStaffEntry)
        {
            GraphicalMeasure measure = getGraphicalMeasureFromSourceMeasureAndIndex(sourceStaffEntry.VerticalContainerParent.ParentMeasure,
                sourceStaffEntry.ParentStaff.IdInMusicSheet);
            return measure?.staffEntries.FirstOrDefault(gse => gse.SourceStaffEntry == sourceStaffEntry);
        }

        public List<GraphicalMeasure> getGraphicalFromSourceMeasure(SourceMeasure sourceMeasure)
        {
            SourceToGraphicalMeasureLinks.TryGetValue(sourceMeasure, out List<GraphicalMeasure> measures);
            return measures;
        }

        public GraphicalMeasure getGraphicalMeasureFromSourceMeasureAndIndex(SourceMeasure sourceMeasure, int staffIndex)
        {
            List<GraphicalMeasure> measures = getGraphicalFromSourceMeasure(sourceMeasure);
            return measures != null && staffIndex < measures.Count ? measures[staffIndex] : null;
        }

        /// <summary>
        /// The object of type T whose position lies nearest to the point, among those whose box
        /// touches a width x height area around it; null when there is none.
        /// </summary>
        public T getNearestGraphicalObject<T>(PointF_2D position, float width, float height) where T : class
        {
            BoundingBox region = new BoundingBox();
            region.AbsolutePosition = position;
            region.BorderLeft = -width / 2;
            region.BorderRight = width / 2;
            region.BorderTop = -height / 2;
            region.BorderBottom = height / 2;
            T nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (GraphicalMusicPage page in MusicPages)
            {
                foreach (T candidate in page.PositionAndShape.getObjectsInRegion<T>(region, false))
                {
                    PointF_2D p = ((RenderingCommon.Graphical.GraphicalObject)(object)candidate).PositionAndShape.AbsolutePosition;
                    float distance = (p.X - position.X) * (p.X - position.X) + (p.Y - position.Y) * (p.Y - position.Y);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = candidate;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Absolute X of a timestamp and the system it lies on, interpolated between the staff entries
        /// around it; (0, null) when no staff entry is found.
        /// </summary>
        public (float xPosition, MusicSystem musicSystem) calculateXPositionFromTimestamp(Fraction timestamp)
        {
            if (timestamp == null)
                return (0, null);
            float index = getInterpolatedIndexInVerticalContainers(timestamp);
            if (index < 0)
                return (0, null);
            GraphicalStaffEntry left = VerticalGraphicalStaffEntryContainers[(int)Math.Floor(index)].getFirstNonNullStaffEntry();
            GraphicalStaffEntry right = VerticalGraphicalStaffEntryContainers[(int)Math.Ceiling(index)].getFirstNonNullStaffEntry();
            if (left?.ParentMeasure.ParentStaffLine == null)
                return (0, null);
            MusicSystem system = left.ParentMeasure.ParentStaffLine.ParentMusicSystem;
            float x = left.PositionAndShape.AbsolutePosition.X;
            if (right?.ParentMeasure.ParentStaffLine != null && right.ParentMeasure.ParentStaffLine.ParentMusicSystem == system)
                x += (right.PositionAndShape.AbsolutePosition.X - x) * (index - (float)Math.Floor(index));
            return (x, system);
        }

        /// <summary>
        /// Places the pages after each other as the rules say and derives every absolute position
        /// from the relative ones.
        /// </summary>
        public static void transformRelativeToAbsolutePosition(GraphicalMusicSheet graphicalMusicSheet)
        {
            for (int i = 0; i < graphicalMusicSheet.MusicPages.Count; i++)
            {
                GraphicalMusicPage page = graphicalMusicSheet.MusicPages[i];
                PointF_2D pageOrigin = page.setMusicPageAbsolutePosition(i, graphicalMusicSheet.ParentMusicSheet.Rules);
                page.PositionAndShape.calculateAbsolutePositionsRecursive(pageOrigin.X, pageOrigin.Y);
            }
        }
    }
}
