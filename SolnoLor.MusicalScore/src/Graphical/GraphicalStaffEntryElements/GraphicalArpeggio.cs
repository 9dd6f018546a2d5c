using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements
{
    /// <summary>
    /// The wavy line left of an arpeggiated chord, from its lowest note (maxY) up to its highest
    /// (minY), made of one wave per staff space.
    /// </summary>
    public class GraphicalArpeggio : GraphicalObject
    {
        private const float waveWidth = 0.3f;
        private const float thickness = 0.15f;

        public GraphicalArpeggio(float xPosition, float maxY, float minY, PsStaffEntry parent)
        {
            boundingBox = new BoundingBox(this, parent.PositionAndShape);
            boundingBox.RelativePosition = new PointF_2D(xPosition, minY);
            boundingBox.BorderLeft = boundingBox.BorderMarginLeft = -waveWidth;
            boundingBox.BorderRight = boundingBox.BorderMarginRight = waveWidth + thickness;
            boundingBox.BorderBottom = boundingBox.BorderMarginBottom = maxY - minY + 0.5f;
            boundingBox.BorderTop = boundingBox.BorderMarginTop = -0.5f;
            for (float y = maxY + 0.5f; y > minY - 0.5f; y -= 1)
                SubArpeggios.Add(new SubArpeggio(xPosition, y, thickness, waveWidth));
        }

        public List<SubArpeggio> SubArpeggios { get; } = new List<SubArpeggio>();
    }

    /// <summary>
    /// One wave of an arpeggio line, one staff space high, as the Bezier points of its left and
    /// right edge, each split into a lower (l) and upper (u) half; relative to the staff entry.
    /// </summary>
    public class SubArpeggio
    {
        public SubArpeggio(float x, float bottomY, float thickness, float waveWidth)
        {
            Ll1 = new PointF_2D(x, bottomY);
            Ll2 = new PointF_2D(x + waveWidth, bottomY - 0.15f);
            Ll3 = new PointF_2D(x + waveWidth, bottomY - 0.35f);
            Ll4 = new PointF_2D(x, bottomY - 0.5f);
            Lu1 = Ll4;
            Lu2 = new PointF_2D(x - waveWidth, bottomY - 0.65f);
            Lu3 = new PointF_2D(x - waveWidth, bottomY - 0.85f);
            Lu4 = new PointF_2D(x, bottomY - 1);
            Rl1 = shift(Ll1, thickness);
            Rl2 = shift(Ll2, thickness);
            Rl3 = shift(Ll3, thickness);
            Rl4 = shift(Ll4, thickness);
            Ru1 = shift(Lu1, thickness);
            Ru2 = shift(Lu2, thickness);
            Ru3 = shift(Lu3, thickness);
            Ru4 = shift(Lu4, thickness);
        }

        private static PointF_2D shift(PointF_2D p, float dx)
        {
            return new PointF_2D(p.X + dx, p.Y);
        }

        public PointF_2D Ll1 { get; }
        public PointF_2D Ll2 { get; }
        public PointF_2D Ll3 { get; }
        public PointF_2D Ll4 { get; }
        public PointF_2D Lu1 { get; }
        public PointF_2D Lu2 { get; }
        public PointF_2D Lu3 { get; }
        public PointF_2D Lu4 { get; }
        public PointF_2D Rl1 { get; }
        public PointF_2D Rl2 { get; }
        public PointF_2D Rl3 { get; }
        public PointF_2D Rl4 { get; }
        public PointF_2D Ru1 { get; }
        public PointF_2D Ru2 { get; }
        public PointF_2D Ru3 { get; }
        public PointF_2D Ru4 { get; }
    }
}
