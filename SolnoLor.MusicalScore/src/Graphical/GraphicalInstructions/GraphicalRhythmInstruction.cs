/*
 * Draws a time signature for a staff entry. When the instruction has no symbol, numerator and
 * denominator are drawn as digit glyphs. Each number goes in its own RhythmSymbolContainer, and
 * the two containers are stacked and centred on each other. Otherwise a single common-time or
 * cut-time glyph is drawn. Placement along the staff comes later through setRelativePosition.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.MusicalScore.Enums;

namespace SolnoLor.MusicalScore.Graphical.GraphicalInstructions
{
    public class GraphicalRhythmInstruction : AbstractGraphicalInstruction
    {
        public GraphicalRhythmInstruction(RhythmInstruction rhythmInstruction, GraphicalStaffEntry parent)
            : base(parent)
        {
            GetRhythmInstruction = rhythmInstruction;

            // NONE means the signature is drawn as digits. The containers are created before
            // createRhythmNumbersForRhythmInstruction, which fills them.
            if (rhythmInstruction.SymbolEnum == RhythmSymbolEnum.NONE)
            {
                boundingBox = new BoundingBox(this, parent.PositionAndShape);
                NumeratorObject = new RhythmSymbolContainer(boundingBox);
                DenominatorObject = new RhythmSymbolContainer(boundingBox);
                createRhythmNumbersForRhythmInstruction();
            }
            else
            {
                // Only COMMON and CUT map to a glyph. Any other symbol value throws from
                // getRhythmSymbol.
                boundingBox = new PsBoundingBox(parent.PositionAndShape, getRhythmSymbol(rhythmInstruction.SymbolEnum), this);
            }
        }

        public RhythmInstruction GetRhythmInstruction { get; }
        
        public RhythmSymbolContainer NumeratorObject { get; set; }
        public RhythmSymbolContainer DenominatorObject { get; set; }

        /// <summary>
        /// For the single-glyph case, x is moved right by half the glyph's width and y is set to 2.
        /// The digit case keeps y at 0, because its containers already place the denominator at y
        /// 2.
        /// </summary>
        public void setRelativePosition(float xPosition)
        {
            PointF_2D newPoint = new PointF_2D(xPosition, 0);
            
            if (GetRhythmInstruction.SymbolEnum != RhythmSymbolEnum.NONE)
            {
                newPoint.X += boundingBox.Size.Width / 2;
                newPoint.Y = 2;
            }

            boundingBox.RelativePosition = newPoint;
        }

        /// <summary>
        /// Numbers below 10 get one digit glyph. Otherwise the tens digit is placed at x 0, and the
        /// ones digit starts at the tens glyph's right border. For example, 12 gives "1" at 0 and
        /// then "2". A value of 100 or more gives a tens digit of 10 or more, and a negative value
        /// reaches the digit map unchanged; both throw in getRhythmMeasureSingleSymbol.
        /// </summary>
        private void createRhythmNumbersForRhythmInstruction()
        {
            var numerator = GetRhythmInstruction.Rhythm.Numerator;
            var denominator = GetRhythmInstruction.Rhythm.Denominator;

            if (numerator < 10)
            {
                createSingleSymbol(NumeratorObject, GetRhythmInstruction.Rhythm.Numerator, new PointF_2D(0,0));
            }
            else
            {
                var tens = numerator / 10;
                var tensOffset = createSingleSymbol(NumeratorObject, tens, new PointF_2D(0,0));
                var ones = numerator % 10;
                createSingleSymbol(NumeratorObject, ones, new PointF_2D(tensOffset,0));
            }

            if (denominator < 10)
            {
                createSingleSymbol(DenominatorObject, GetRhythmInstruction.Rhythm.Denominator, new PointF_2D(0,0));
            }
            else
            {
                var tens = denominator / 10;
                var tensOffset = createSingleSymbol(DenominatorObject, tens, new PointF_2D(0,0));
                var ones = denominator % 10;
                createSingleSymbol(DenominatorObject, ones, new PointF_2D(tensOffset,0));
            }

            // The container boxes must be recomputed from their digits before their BorderRight
            // values can be used to centre the two lines.
            NumeratorObject.PositionAndShape.calculateBoundingBox();
            DenominatorObject.PositionAndShape.calculateBoundingBox();

            var lNumerator = NumeratorObject.PositionAndShape.BorderRight;
            var lDenominator = DenominatorObject.PositionAndShape.BorderRight;

            // The narrower line is shifted right by half the width difference. For example, right
            // borders 4 and 2 put the denominator at x 4/2 - 2/2 = 1, with the numerator at 0.
            // When the widths are equal, the denominator shift is 0.
            if (lNumerator >= lDenominator)
            {
                NumeratorObject.PositionAndShape.RelativePosition = new PointF_2D(0, 0);
                DenominatorObject.PositionAndShape.RelativePosition = new PointF_2D(lNumerator / 2 - lDenominator / 2, 2);
            }
            else
            {
                NumeratorObject.PositionAndShape.RelativePosition = new PointF_2D(lDenominator / 2 - lNumerator / 2, 0);
                DenominatorObject.PositionAndShape.RelativePosition = new PointF_2D(0, 2);
            }

            // Recomputed last, so the instruction's box covers both containers at their final
            // positions.
            boundingBox.calculateBoundingBox();
        }

        /// <summary>
        /// Adds one digit glyph to the container at the given relative position. It returns that
        /// glyph's right border, which the caller uses as the x position of the next digit.
        /// </summary>
        private float createSingleSymbol(RhythmSymbolContainer rhythmSymbolContainer,  int number, PointF_2D pointF)
        {
            var sym = new RhythmSymbol(getRhythmMeasureSingleSymbol(number), rhythmSymbolContainer.PositionAndShape);
            sym.PositionAndShape.RelativePosition = pointF;
            rhythmSymbolContainer.Symbols.Add(sym);

            return sym.PositionAndShape.BorderRight;
        }
        
        /// <summary>
        /// Accepts only single digits 0 to 9; anything else throws.
        /// </summary>
        private MusicSymbol getRhythmMeasureSingleSymbol(int rhythmNumber)
        {
            switch (rhythmNumber)
            {
                case 0: return MusicSymbol.ZERO;
                case 1: return MusicSymbol.ONE;
                case 2: return MusicSymbol.TWO;
                case 3: return MusicSymbol.THREE;
                case 4: return MusicSymbol.FOUR;
                case 5: return MusicSymbol.FIVE;
                case 6: return MusicSymbol.SIX;
                case 7: return MusicSymbol.SEVEN;
                case 8: return MusicSymbol.EIGHT;
                case 9: return MusicSymbol.NINE;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rhythmNumber));
            }
        }

        private MusicSymbol getRhythmSymbol(RhythmSymbolEnum rhythmSymbolEnum)
        {
            switch (rhythmSymbolEnum)
            {
                case RhythmSymbolEnum.COMMON: return MusicSymbol.COMMON_TIME;
                case RhythmSymbolEnum.CUT: return MusicSymbol.CUT_TIME;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rhythmSymbolEnum));
            }
        }
    }

    /// <summary>
    /// One glyph of a time signature. Its PsBoundingBox is sized from the MusicSymbol and is a
    /// child of the given box.
    /// </summary>
    public class RhythmSymbol : GraphicalObject
    {
        public RhythmSymbol(MusicSymbol symbol, BoundingBox psi) 
        {
            Symbol = symbol;
            boundingBox = new PsBoundingBox(psi, symbol, this);
        }

        public MusicSymbol Symbol { get; set; }
    }

    /// <summary>
    /// Holds the digit glyphs of one number. Its box is a child of the instruction's box, and each
    /// glyph's box is a child of this one.
    /// </summary>
    public class RhythmSymbolContainer : GraphicalObject
    {
        public List<RhythmSymbol> Symbols { get; set; } = new List<RhythmSymbol>();

        public RhythmSymbolContainer(BoundingBox psi)
        {
            boundingBox = new BoundingBox(this, psi);
        }
    }
}
