/*
 * Draws one letter glyph of a dynamic marking. The constructor takes the letter's enum value, maps
 * it to a MusicSymbol through setSymbol, and builds a PsBoundingBox. That box is a child of the
 * owning expression's box and is sized from the symbol the expression's
 * InstantaniousDynamicExpression returns for the same enum.
 */
using System;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.Expressions
{
    public class DynamicExpressionSymbol : GraphicalObject
    {
        private readonly DynamicExpressionSymbolEnum symbolEnum;

        public DynamicExpressionSymbol(GraphicalInstantaniousDynamicExpression graphicalInstantaniousDynamic,
            DynamicExpressionSymbolEnum symbolEnum)
        {
            // Must be assigned before setSymbol runs, because setSymbol switches on this field.
            this.symbolEnum = symbolEnum;
            GetSymbol = setSymbol();
            // The owning expression must already have its bounding box, since it becomes this
            // glyph's parent. GraphicalInstantaniousDynamicExpression creates its box before it
            // creates any symbols.
            boundingBox = new PsBoundingBox(graphicalInstantaniousDynamic.PositionAndShape,
                graphicalInstantaniousDynamic.GetInstantaniousDynamic.getInstantaniousDynamicSymbol(symbolEnum), this);
        }

        public MusicSymbol GetSymbol { get; }

        private MusicSymbol setSymbol()
        {
            switch (symbolEnum)
            {
                case DynamicExpressionSymbolEnum.p:
                    return MusicSymbol.P;

                case DynamicExpressionSymbolEnum.f:
                    return MusicSymbol.F;

                case DynamicExpressionSymbolEnum.s:
                    return MusicSymbol.S;

                case DynamicExpressionSymbolEnum.z:
                    return MusicSymbol.Z;

                case DynamicExpressionSymbolEnum.m:
                    return MusicSymbol.M;

                case DynamicExpressionSymbolEnum.r:
                    return MusicSymbol.R;

                default:
                    // Any enum value other than the six handled letters throws here, so the
                    // constructor fails and no symbol is added.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
