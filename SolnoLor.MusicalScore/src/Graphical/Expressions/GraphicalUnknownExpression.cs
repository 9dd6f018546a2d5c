/*
 * Pairs an expression of unknown type with the sheet label that shows its text. One constructor
 * builds the label itself; the other constructor takes a label that has already been built.
 */
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.RenderingCommon;
using SolnoLor.Common.Enums;

namespace SolnoLor.MusicalScore.Graphical.Expressions
{
    public class GraphicalUnknownExpression : AbstractGraphicalExpression
    {
        public GraphicalUnknownExpression(UnknownExpression unknownExpression, StaffLine staffLine, float textHeight)
        {
            GetUnknownExpression = unknownExpression;
            //--common rendering defaults
            Label label = new Label(unknownExpression.Label, unknownExpression.TextAlignment, Fonts.TEXT);

            GetGraphicalLabel = new GraphicalSheetLabel(label, textHeight, unknownExpression.TextAlignment,
                staffLine.PositionAndShape);
        }

        public GraphicalUnknownExpression(UnknownExpression unknownExpression, GraphicalSheetLabel graphLabel)
        {
            GetUnknownExpression = unknownExpression;
            GetGraphicalLabel = graphLabel;
        }

        public GraphicalSheetLabel GetGraphicalLabel { get; }
        public UnknownExpression GetUnknownExpression { get; }
    }
}
