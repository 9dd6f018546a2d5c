using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.Selection
{
    /// <summary>
    /// The marker where playback starts: a vertical line through the whole system at x (absolute
    /// sheet units) with a small arrow pointing right at its top.
    /// </summary>
    public class SelectionStartSymbol : GraphicalObject
    {
        public SelectionStartSymbol(MusicSystem system, float xPosition)
        {
            ParentSystem = system;
            LineWidth = 0.4f;
            LinePosX = xPosition - LineWidth / 2;
            LinePosY = system.PositionAndShape.AbsolutePosition.Y + system.PositionAndShape.BorderTop;
            LineHeight = system.PositionAndShape.BorderBottom - system.PositionAndShape.BorderTop;
            arrows.Add(createArrow(xPosition, LinePosY, 1));
            // The box holds the line and the arrows of both markers, so the drawer's visibility test sees them.
            boundingBox = new BoundingBox(this) { AbsolutePosition = new PointF_2D(LinePosX, LinePosY), BorderLeft = -3, BorderRight = 1.5f + LineWidth, BorderBottom = LineHeight + 1.5f };
        }

        public MusicSystem ParentSystem { get; }
        public float LinePosX { get; }
        public float LinePosY { get; }
        public float LineHeight { get; }
        public float LineWidth { get; }
        public List<PointF_2D[]> arrows { get; } = new List<PointF_2D[]>();

        /// <summary>
        /// A triangle 1.5 wide and 1.5 high, its tip pointing in the given direction (1 right,
        /// -1 left).
        /// </summary>
        protected static PointF_2D[] createArrow(float x, float y, int direction)
        {
            return new[] { new PointF_2D(x, y), new PointF_2D(x + direction * 1.5f, y + 0.75f), new PointF_2D(x, y + 1.5f) };
        }
    }

    /// <summary>
    /// The marker where playback ends, with its arrow pointing left and a curved arrow line at the
    /// bottom leading back into the selection.
    /// </summary>
    public class SelectionEndSymbol : SelectionStartSymbol
    {
        public SelectionEndSymbol(MusicSystem system, float xPosition) : base(system, xPosition)
        {
            arrows.Clear();
            arrows.Add(createArrow(xPosition, LinePosY, -1));
            float y = LinePosY + LineHeight;
            // Eight points outline a thick curved stroke: 0 to 3 along its top, 4 to 7 along its
            // bottom, 4 below 0 and 7 below 3.
            arrowlines.Add(new[]
            {
                new PointF_2D(xPosition, y), new PointF_2D(xPosition - 1, y + 1), new PointF_2D(xPosition - 2, y + 1),
                new PointF_2D(xPosition - 3, y), new PointF_2D(xPosition, y + 0.3f), new PointF_2D(xPosition - 1, y + 1.3f),
                new PointF_2D(xPosition - 2, y + 1.3f), new PointF_2D(xPosition - 3, y + 0.3f),
            });
        }

        public List<PointF_2D[]> arrowlines { get; } = new List<PointF_2D[]>();
    }
}
