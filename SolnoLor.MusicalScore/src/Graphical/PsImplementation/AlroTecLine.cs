/*
 * A system line that also keeps its own lists of graphical lines and dots. addDot creates a dot
 * owned by this line, places it at the given position and appends it to Dots.
 */
using System.Collections.Generic;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    using MusicalScore;
    using Graphical;
    using NoteElements;
    using Primitives;
    using SolnoLor.Common.DataObjects;
    using SheetData;
    using Enums;

    public class AlroTecLine : SystemLine
    {
        public List<GraphicalLine> Lines { get; } = new List<GraphicalLine>();
        public List<Dot> Dots { get; } = new List<Dot>();

        public AlroTecLine(SystemLinesEnum lineType, SystemLinePosition linePosition, MusicSystem musicSystem, GraphicalMeasure topMeasure, GraphicalMeasure bottomMeasure = null) : 
            base(lineType, linePosition, musicSystem, topMeasure, bottomMeasure)
        {
        }

        public void addDot(PointF_2D pos)
        {
            var dot = new Dot(this);
            // The position is stored as relative, not absolute, so the dot moves with whatever its
            // PositionAndShape is placed under.
            dot.PositionAndShape.RelativePosition = pos;
            Dots.Add(dot);
        }
    }
}
