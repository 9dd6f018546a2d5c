/*
 * Holds the drawing of one crescendo or diminuendo on a staff line. A verbal expression gets an
 * italic label set up at construction. A wedge gets its two lines later from createCrescendoLines
 * or createDiminuendoLines, or from the recalculate variants, which take the opening and the line
 * width from EngravingRules. calcPsi fits the bounding box to those lines, so it has effect only
 * once both exist; cleanUp empties them again.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions
{
    /// <summary>
    /// A crescendo or diminuendo: a wedge of two lines (Lines[0] the upper, Lines[1] the lower,
    /// in staff line coordinates) or, for a written "cresc."/"dim.", its label.
    /// </summary>
    public class GraphicalContinuousDynamicExpression : AbstractGraphicalExpression
    {
        /// <summary>
        /// The box starts as a child of the staff line's box; its geometry for a wedge is set later
        /// by calcPsi.
        /// </summary>
        public GraphicalContinuousDynamicExpression(ContinuousDynamicExpression continuousDynamic, PsStaffLine staffLine, float textHeight)
        {
            ContinuousDynamic = continuousDynamic;
            ParentStaffLine = staffLine;
            // Anything the model does not report as a wedge is drawn as text.
            IsVerbal = !continuousDynamic.isWedge();
            boundingBox = new BoundingBox(this, staffLine.PositionAndShape);
            if (IsVerbal)
            {
                GetGraphicalLabel = new GraphicalSheetLabel(new Label(continuousDynamic.Label, TextAlignment.LeftBottom, Fonts.TimesNewRoman),
                    textHeight, TextAlignment.LeftBottom, staffLine.PositionAndShape);
                // Italic is applied before setLabelPositionAndShapeBorders runs, so the borders
                // are computed after the style change.
                GetGraphicalLabel.Label.FontStyle = FontStyles.Italic;
                GetGraphicalLabel.setLabelPositionAndShapeBorders();
            }
        }

        /// <summary>
        /// Uses a label built by the caller. The expression counts as verbal whatever the model
        /// says, leaves ParentStaffLine null and takes the label's PositionAndShape as its box.
        /// </summary>
        public GraphicalContinuousDynamicExpression(ContinuousDynamicExpression continuousDynamic, GraphicalSheetLabel label)
        {
            ContinuousDynamic = continuousDynamic;
            GetGraphicalLabel = label;
            IsVerbal = true;
            boundingBox = label.PositionAndShape;
        }

        public ContinuousDynamicExpression ContinuousDynamic { get; }
        public StaffLine ParentStaffLine { get; }
        public bool IsVerbal { get; }
        public bool NotToBeRemoved { get; set; }
        public GraphicalSheetLabel GetGraphicalLabel { get; }
        public GraphicalMeasure StartMeasure { get; set; }
        public GraphicalMeasure EndMeasure { get; set; }
        public List<GraphicalLine> Lines { get; } = new List<GraphicalLine>();

        public void cleanUp()
        {
            Lines.Clear();
        }

        /// <summary>
        /// Two lines from a point at (startX, y) opening to wedgeOpeningLength at endX.
        /// </summary>
        public void createCrescendoLines(float startX, float endX, float y, float wedgeOpeningLength, float wedgeLineWidth)
        {
            // Clearing first makes a repeated call replace the wedge instead of adding more lines.
            Lines.Clear();
            // Example: startX 10, endX 20, y 5 and opening 2 give the lines (10,5)-(20,4) and
            // (10,5)-(20,6).
            Lines.Add(new GraphicalLine(new PointF_2D(startX, y), new PointF_2D(endX, y - wedgeOpeningLength / 2), wedgeLineWidth));
            Lines.Add(new GraphicalLine(new PointF_2D(startX, y), new PointF_2D(endX, y + wedgeOpeningLength / 2), wedgeLineWidth));
        }

        /// <summary>
        /// Two lines open by wedgeOpeningLength at startX closing to a point at (endX, y).
        /// </summary>
        public void createDiminuendoLines(float startX, float endX, float y, float wedgeOpeningLength, float wedgeLineWidth)
        {
            Lines.Clear();
            // Example: opening 2 at y 5 gives the lines (startX,4)-(endX,5) and
            // (startX,6)-(endX,5).
            Lines.Add(new GraphicalLine(new PointF_2D(startX, y - wedgeOpeningLength / 2), new PointF_2D(endX, y), wedgeLineWidth));
            Lines.Add(new GraphicalLine(new PointF_2D(startX, y + wedgeOpeningLength / 2), new PointF_2D(endX, y), wedgeLineWidth));
        }

        public void recalculateCrescendoLines(float startX, float endX, float y, EngravingRules rules)
        {
            createCrescendoLines(startX, endX, y, rules.WedgeOpeningLength, rules.WedgeLineWidth);
        }

        public void recalculateDiminuendoLines(float startX, float endX, float y, EngravingRules rules)
        {
            createDiminuendoLines(startX, endX, y, rules.WedgeOpeningLength, rules.WedgeLineWidth);
        }

        /// <summary>
        /// Sets the box to the wedge: its position is the wedge's left end on the centre line,
        /// its borders enclose both lines.
        /// </summary>
        public void calcPsi(BoundingBox staffLineBox)
        {
            // Text expressions, and wedges that lack either line, leave the box as it is.
            if (IsVerbal || Lines.Count < 2)
                return;
            // Example with the crescendo lines (10,5)-(20,4) and (10,5)-(20,6): left 10, right 20,
            // top 4, bottom 6, centre 5. The box then sits at (10,5), spans 0 to 10 across and -1
            // to 1 down.
            float left = Math.Min(Lines[0].Start.X, Lines[1].Start.X);
            float right = Math.Max(Lines[0].End.X, Lines[1].End.X);
            float top = Math.Min(Math.Min(Lines[0].Start.Y, Lines[0].End.Y), Math.Min(Lines[1].Start.Y, Lines[1].End.Y));
            float bottom = Math.Max(Math.Max(Lines[0].Start.Y, Lines[0].End.Y), Math.Max(Lines[1].Start.Y, Lines[1].End.Y));
            float centre = (top + bottom) / 2;
            // The box is reparented only when its parent differs, so the relative position below
            // is always measured against staffLineBox.
            if (boundingBox.Parent != staffLineBox)
                boundingBox.Parent = staffLineBox;
            boundingBox.RelativePosition = new PointF_2D(left, centre);
            // Borders and margins get the same values, so no space is added around the wedge
            // lines.
            boundingBox.BorderLeft = boundingBox.BorderMarginLeft = 0;
            boundingBox.BorderRight = boundingBox.BorderMarginRight = right - left;
            boundingBox.BorderTop = boundingBox.BorderMarginTop = top - centre;
            boundingBox.BorderBottom = boundingBox.BorderMarginBottom = bottom - centre;
        }
    }
}
