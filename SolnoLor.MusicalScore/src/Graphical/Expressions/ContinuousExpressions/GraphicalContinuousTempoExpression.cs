/*
 * Pairs a gradual tempo change with a label built by the caller and takes the label's
 * PositionAndShape as its own bounding box.
 */
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions
{
    /// <summary>
    /// A gradual tempo change (accelerando, ritardando ...) drawn as its text.
    /// </summary>
    public class GraphicalContinuousTempoExpression : AbstractGraphicalExpression
    {
        /// <summary>
        /// No staff line or drawn lines are kept here; the label alone stands for the expression.
        /// </summary>
        public GraphicalContinuousTempoExpression(ContinuousTempoExpression continuousTempo, GraphicalSheetLabel label)
        {
            GetContinuousTempoExpression = continuousTempo;
            GetGraphicalLabel = label;
            boundingBox = label.PositionAndShape;
        }

        public ContinuousTempoExpression GetContinuousTempoExpression { get; }
        public GraphicalSheetLabel GetGraphicalLabel { get; }
    }
}
