using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// A marked area as drawn on one system: the rectangle over the staves, the tab behind its
    /// icon and text, the pen icon and the text; any part may be null.
    /// </summary>
    public class GraphicalMarkedArea
    {
        public GraphicalMarkedArea(GraphicalRectangle systemRectangle, GraphicalRectangle labelRectangle, GraphicalSheetLabel settings, GraphicalSheetLabel label)
        {
            SystemRectangle = systemRectangle;
            LabelRectangle = labelRectangle;
            Settings = settings;
            Label = label;
        }

        public GraphicalRectangle SystemRectangle { get; }
        public GraphicalRectangle LabelRectangle { get; }
        public GraphicalSheetLabel Settings { get; }
        public GraphicalSheetLabel Label { get; }
    }
}
