/*
 * Builds the drawable form of an instantaneous dynamic. The constructor creates the expression's
 * box first and takes the name of the dynamic's enum value. It makes one DynamicExpressionSymbol
 * per character, attached to that box. It then lays the glyphs out in a horizontal row and finally
 * computes the enclosing box. Each step needs the one before it: the glyphs need the parent box,
 * the layout needs the glyphs' widths, and the final box needs their positions.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore.Graphical.Expressions
{
    public class GraphicalInstantaniousDynamicExpression : AbstractGraphicalExpression
    {
        public List<DynamicExpressionSymbol> ExpressionSymbols { get; set; } = new List<DynamicExpressionSymbol>();

        public GraphicalInstantaniousDynamicExpression(InstantaniousDynamicExpression instantaniousDynamic,
            StaffLine staffLine, GraphicalMeasure measure)
        {
            GetInstantaniousDynamic = instantaniousDynamic;
            Measure = measure;
            boundingBox = new BoundingBox(this, staffLine.PositionAndShape);
            // The enum value's name is split into characters, so a three-letter name yields three
            // glyphs in the same order.
            createExpressionSymbolsFromExpressionString(instantaniousDynamic.DynEnum.ToString());

            NotToBeRemoved = false;
            calculateDynamicExpressionSymbolsPositions();

            boundingBox.calculateBoundingBox();
        }

        public InstantaniousDynamicExpression GetInstantaniousDynamic { get; }
        public GraphicalMeasure Measure { get; set; }
        public bool NotToBeRemoved { get; set; }

        /// <summary>
        /// Places each glyph's centre so that the unscaled row is centred on the expression's
        /// origin, then scales every x by 0.65. For example, widths 2 and 4 give a total of 6 and a
        /// left edge of -3. The first centre is -3 + 1 = -2, which scales to -1.3. The second is -2
        /// + 1 + 2 = 1, which scales to 0.65. With no glyphs, both loops do nothing.
        /// </summary>
        public void calculateDynamicExpressionSymbolsPositions()
        {
            float expressionWidth = 0;
            List<float> symbolOffsetXValues = new List<float>();
            for (int i = 0, count = ExpressionSymbols.Count; i < count; i++)
            {
                DynamicExpressionSymbol expressionSymbol = ExpressionSymbols[i];
                expressionWidth += expressionSymbol.PositionAndShape.MarginSize.Width;
                symbolOffsetXValues.Add(expressionSymbol.PositionAndShape.MarginSize.Width);
            }

            // The left edge of the whole row, so that half the summed width lies on each side of
            // zero.
            var posXLeft = -expressionWidth * 0.5f;
            var previousUnscaledX = 0f;

            for (var i = 0; i < ExpressionSymbols.Count; i++)
            {
                var expressionSymbolPos = new PointF_2D(0, 0);

                if (i == 0)
                {
                    expressionSymbolPos.X = posXLeft + ExpressionSymbols[i].PositionAndShape.MarginSize.Width * 0.5f;
                }
                else
                {
                    // Uses the previous glyph's x before scaling, so the scale factor is applied
                    // once per glyph.
                    expressionSymbolPos.X = previousUnscaledX +
                                            ExpressionSymbols[i - 1].PositionAndShape.MarginSize.Width * 0.5f +
                                            ExpressionSymbols[i].PositionAndShape.MarginSize.Width * 0.5f;
                }

                previousUnscaledX = expressionSymbolPos.X;
                //--writing absolute Music Size compensation value
                expressionSymbolPos.X = expressionSymbolPos.X * .65f;
                ExpressionSymbols[i].PositionAndShape.RelativePosition = expressionSymbolPos;
            }
        }

        /// <summary>
        /// Each character is mapped through getDynamicExpressionSymbol, and the resulting glyph is
        /// appended in string order. An empty string leaves ExpressionSymbols empty.
        /// </summary>
        private void createExpressionSymbolsFromExpressionString(string dynamicExpression)
        {
            for (int i = 0, count = dynamicExpression.Length; i < count; i++)
            {
                var c = dynamicExpression[i];
                var symbolEnum = GetInstantaniousDynamic.getDynamicExpressionSymbol(c);
                var exprSymbol = new DynamicExpressionSymbol(this, symbolEnum);
                ExpressionSymbols.Add(exprSymbol);
            }
        }
    }
}
