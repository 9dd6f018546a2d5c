/*
 * Pairs a mood expression with the sheet label that shows its text. One constructor builds a
 * left-aligned text-font label of height textHeight, attached to the staff line's box. The other
 * constructor takes a label that has already been built.
 */
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.RenderingCommon;
using SolnoLor.Common.Enums;

namespace SolnoLor.MusicalScore.Graphical.Expressions
{
    public class GraphicalMoodExpression : AbstractGraphicalExpression
    {
        public GraphicalMoodExpression(MoodExpression moodExpression, StaffLine staffLine, float textHeight)
        {
            GetMoodExpression = moodExpression;
            //--common rendering defaults
            Label label = new Label(moodExpression.Label, TextAlignment.LEFT, Fonts.TEXT);
            GetGraphicalLabel = new GraphicalSheetLabel(label, textHeight, TextAlignment.LEFT, staffLine.PositionAndShape);
        }

        /// <summary>
        /// Uses the given label as is and does not attach it to any staff line.
        /// </summary>
        public GraphicalMoodExpression(MoodExpression moodExpression, GraphicalSheetLabel graphLabel)
        {
            GetMoodExpression = moodExpression;
            GetGraphicalLabel = graphLabel;
        }

        public GraphicalSheetLabel GetGraphicalLabel { get; }
        public MoodExpression GetMoodExpression { get; }
    }
}
