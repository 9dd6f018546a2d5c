/*
 * Pairs an instantaneous tempo expression with the sheet label that displays its text. One
 * constructor builds a left-aligned label in the text font from the expression's Label, sized by
 * textHeight and attached to the staff line's box. The other constructor takes a label that has
 * already been built.
 */
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.RenderingCommon;
using SolnoLor.Common.Enums;

namespace SolnoLor.MusicalScore.Graphical.Expressions
{
    public class GraphicalInstantaniousTempoExpression : AbstractGraphicalExpression
    {
        public GraphicalInstantaniousTempoExpression(InstantaniousTempoExpression instantaniousTempoExpression,
            StaffLine staffLine, float textHeight)
        {
            GetInstantaniousTempoExpression = instantaniousTempoExpression;
            //--common rendering defaults
            Label label = new Label(instantaniousTempoExpression.Label, TextAlignment.LEFT, Fonts.TEXT);
            // The label's box is a child of the staff line's box, so its position is relative to
            // that staff line.
            GetGraphicalLabel = new GraphicalSheetLabel(label, textHeight, TextAlignment.LEFT, staffLine.PositionAndShape);
        }

        public GraphicalInstantaniousTempoExpression(InstantaniousTempoExpression instantaniousTempoExpression,
            GraphicalSheetLabel graphLabel)
        {
            GetInstantaniousTempoExpression = instantaniousTempoExpression;
            GetGraphicalLabel = graphLabel;
        }

        public GraphicalSheetLabel GetGraphicalLabel { get; }
        public InstantaniousTempoExpression GetInstantaniousTempoExpression { get; }
    }
}
