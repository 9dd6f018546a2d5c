/*
 * Groups the left, top and right lines and the label that together draw one repetition ending
 * bracket. The class only holds these parts, and each can be replaced after construction.
 */
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical.StaffLineElements
{
    public class GraphicalRepetitionEnding
    {
        public GraphicalRepetitionEnding(GraphicalLine left, GraphicalLine top, GraphicalLine right, GraphicalSheetLabel label)
        {
            Left = left;
            Top = top;
            Right = right;
            Label = label;
        }

        public GraphicalLine Left { get; set; }
        public GraphicalLine Top { get; set; }
        public GraphicalLine Right { get; set; }
        public GraphicalSheetLabel Label { get; set; }
    }
}
