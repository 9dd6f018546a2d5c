/*
 * Sizes a text label's bounding box from its measured text. The text is split into lines, and each
 * line's width-to-height ratio from the shared TextMeasurer is scaled by the font height. The
 * widest line gives the width, and the line count times the font height gives the height. The
 * alignment then places that box around the label's origin at 0, and the margins reach a tenth of
 * the height past every border.
 */
using System;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.RenderingCommon.Graphical.Primitives {
	public class GraphicalLabel: Clickable {
		/// <summary>
		/// Static, so one measurer serves every label, and only subclasses can read it; it is
		/// called for each line, so it must be assigned before any label is measured.
		/// </summary>
		public static ITextMeasurer TextMeasurer { protected get; set; }

		/// <summary>
		/// Writes textHeight and alignment into the given Label, replacing what it held, so later
		/// measuring uses these values.
		/// </summary>
		public GraphicalLabel(Label label, float textHeight, TextAlignment alignment, BoundingBox parent = null) {
			Label = label;
			boundingBox = new BoundingBox(this, parent, false);
			Label.FontHeight = textHeight;
			Label.TextAlignment = alignment;
		}

		public Label Label { get; }
		/// <summary>
		/// Filled only by setLabelPositionAndShapeBorders; it stays null until that runs with
		/// non-blank text.
		/// </summary>
		public string[] TextLines;

		public virtual void setLabelPositionAndShapeBorders() {
			// Empty or whitespace-only text returns before measuring, leaving the borders and
			// TextLines as they were.
			if (Label.Text.Trim().Equals(string.Empty)) {
				return;
			}
            const float verySmallOverhangFactor = (float) 0.1;
            
            // A "\r\n" pair counts as a single break, as does a lone '\r' or '\n', so
            // "a\r\nb" counts as two lines of height.
            TextLines = Label.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            int lines = TextLines.Length;
            float maxLineWidth = 0;

            foreach (string line in TextLines) {
	            // Example: a ratio of 3 at font height 2 gives a line width of 6, in the unit of
	            // FontHeight.
	            float lineWidthRel= TextMeasurer.computeTextWidthToHeightRatio(
			            line, Label.Font, Label.FontStyle);

	            float lineWidthInStaffSpace = Label.FontHeight*lineWidthRel;
	            maxLineWidth =Math.Max(maxLineWidth, lineWidthInStaffSpace);
            }
            // No spacing is added between lines: three lines at font height 2 give a height of 6.
            var height = Label.FontHeight * lines;

            // BoundingBox is a reference type (the constructor's parent defaults to null), so the
            // writes below change the object PositionAndShape returns.
            var posAndShape = PositionAndShape;
            // Borders are measured from the label's position at 0.
            switch(Label.TextAlignment) {
	            case TextAlignment.CENTER:
		            posAndShape.BorderTop = 0 - height;
		            posAndShape.BorderLeft = 0 - (maxLineWidth / 2f);
		            posAndShape.BorderBottom = 0;
		            posAndShape.BorderRight = (maxLineWidth / 2f);
		            break;
	            // Centered on the origin both ways: width 6 and height 4 give -3..3 by -2..2.
	            case TextAlignment.LEFT_VERTICAL_CENTERED:
		            posAndShape.BorderTop = 0 - (height / 2f);
		            posAndShape.BorderLeft = 0 - (maxLineWidth / 2f);
		            posAndShape.BorderBottom = (height / 2f);
		            posAndShape.BorderRight = (maxLineWidth / 2f);
		            break;
	            case TextAlignment.LEFT_BOTTOM:
		            posAndShape.BorderTop = 0;
		            posAndShape.BorderLeft = 0 - (maxLineWidth / 2f);
		            posAndShape.BorderBottom = height;
		            posAndShape.BorderRight = (maxLineWidth / 2f);
		            break;
	            // The origin sits at the box's left edge, which spans 0..width and -height..0.
	            case TextAlignment.CENTER_BOTTOM:
		            posAndShape.BorderTop = 0 - height;
		            posAndShape.BorderLeft = 0;
		            posAndShape.BorderBottom = 0;
		            posAndShape.BorderRight = maxLineWidth;
		            break;
	            case TextAlignment.RIGHT_VERTICAL_CENTERED:
		            posAndShape.BorderTop = 0 - (height / 2f);
		            posAndShape.BorderLeft = 0;
		            posAndShape.BorderBottom = (height / 2f);
		            posAndShape.BorderRight = maxLineWidth;
		            break;
	            case TextAlignment.RIGHT_TOP:
		            posAndShape.BorderTop = 0;
		            posAndShape.BorderLeft = 0;
		            posAndShape.BorderBottom = height;
		            posAndShape.BorderRight = maxLineWidth;
		            break;
	            // The origin sits where the right and bottom borders are 0.
	            case TextAlignment.CENTER_ABOVE:
		            posAndShape.BorderTop = 0 - height;
		            posAndShape.BorderLeft = 0 - (maxLineWidth);
		            posAndShape.BorderBottom = 0;
		            posAndShape.BorderRight = 0;
		            break;
	            case TextAlignment.LEFT_ABOVE_VERITCALCENTERED:
		            posAndShape.BorderTop = 0 - (height / 2f);
		            posAndShape.BorderLeft = 0 - (maxLineWidth);
		            posAndShape.BorderBottom = (height / 2f);
		            posAndShape.BorderRight = 0 - 0;
		            break;
	            case TextAlignment.LEFT_ABOVE:
		            posAndShape.BorderTop = 0;
		            posAndShape.BorderLeft = 0 - (maxLineWidth);
		            posAndShape.BorderBottom = height;
		            posAndShape.BorderRight = 0;
		            break;
	            default:
		            // The other alignments name the side of the text that lies at the label's
		            // position: LeftTop puts the text's upper left corner there.
		            TextAlignment alignment = Label.TextAlignment;
		            // Right is tested before HorizontalCenter, so it wins if both are set; with
		            // width 6, Right gives -6..0, HorizontalCenter -3..3, and neither gives 0..6.
		            posAndShape.BorderLeft = alignment.HasFlag(TextAlignment.Right) ? -maxLineWidth
			            : alignment.HasFlag(TextAlignment.HorizontalCenter) ? -maxLineWidth / 2f : 0;
		            posAndShape.BorderRight = posAndShape.BorderLeft + maxLineWidth;
		            // Bottom or Above give -height..0, VerticalCenter gives -height/2..height/2,
		            // and otherwise 0..height.
		            posAndShape.BorderTop = alignment.HasFlag(TextAlignment.Bottom) || alignment.HasFlag(TextAlignment.Above) ? -height
			            : alignment.HasFlag(TextAlignment.VerticalCenter) ? -height / 2f : 0;
		            posAndShape.BorderBottom = posAndShape.BorderTop + height;
		            break;
            }
            // Every margin uses the height, even the side ones: two lines at font height 2 give a
            // height of 4, so each margin lies 0.4 beyond its border.
            posAndShape.BorderMarginTop =
	            posAndShape.BorderTop - (height * verySmallOverhangFactor);
            posAndShape.BorderMarginLeft =
	            posAndShape.BorderLeft - (height * verySmallOverhangFactor);
            posAndShape.BorderMarginBottom =
	            posAndShape.BorderBottom + (height * verySmallOverhangFactor);
            posAndShape.BorderMarginRight =
	            posAndShape.BorderRight + (height * verySmallOverhangFactor);
        }
	}
}
