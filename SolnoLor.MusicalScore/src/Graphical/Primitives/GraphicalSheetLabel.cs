/*
 * Computes a text label's box around its anchor point from its text, font height and alignment,
 * then pads that box with a margin. A single override replaces the base label's shape calculation.
 * The font height is settled before any measuring, so the width and height both use the final
 * size. Line splitting sets TextLines as a side effect, next to the borders.
 */
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using static System.Math;

namespace SolnoLor.MusicalScore.Graphical.Primitives
{
    /// <summary>
    /// Sheet-level label whose only added behaviour is the box calculation below.
    /// </summary>
    public class GraphicalSheetLabel : GraphicalLabel
    {
        /// <summary>
        /// All arguments pass unchanged to the base, and parent defaults to null.
        /// </summary>
        public GraphicalSheetLabel(Label label, float textHeight, TextAlignment alignment, RenderingCommon.BoundingBox parent = null) : base(label, textHeight, alignment, parent)
        {
        }

        /// <summary>
        /// Sets the label's borders from its alignment. The anchor point is the origin, and a blank
        /// text leaves the borders as they are.
        /// </summary>
        public override void setLabelPositionAndShapeBorders()
        {
            // Trimming first means text of only spaces or breaks also returns early, before the
            // fingering font change and before TextLines is set.
            if (Label.Text.Trim().Equals(string.Empty)) return;

            // A factor of total height, applied later to all four margins.
            var bottomMarginSkyline = 0.1f;

            var result = 0;
            // A plain integer in an up-centered label is treated as a fingering. It gets the
            // fingering font height and no margin.
            if (Label.TextAlignment == TextAlignment.UpCenter && int.TryParse(Label.Text, out result))
            {
                bottomMarginSkyline = 0f;
                // This must happen before the measuring loop, because both the width and the
                // height below are multiples of FontHeight.
                Label.FontHeight = EngravingRules.Rules.FingeringLabelFontHeight;
            }

            // A "\r\n" pair counts as a single break, as does a lone '\r' or '\n'.
            TextLines = Label.Text.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);
            // Split always returns at least one element, and a trailing break adds an empty line.
            // Example: "A\n" gives 2 lines, so the height doubles.
            var numberOfLines = TextLines.Length;
            float maxWidth = 0;
            foreach (var line in TextLines)
            {
                var lengthMeasureCoefficient = TextMeasurer.computeTextWidthToHeightRatio(line,Label.Font,Label.FontStyle);
                // Width is estimated as font height times the measured width-to-height ratio of
                // the widest line.
                var textWidth = Label.FontHeight * lengthMeasureCoefficient;
                // maxWidth starts at 0, so it ends as the widest line's estimate and is never
                // negative.
                maxWidth = Max(maxWidth, textWidth);
            }
            // Each line adds exactly one font height, with no extra gap between lines.
            var totalHeight = Label.FontHeight * numberOfLines;

            var positionAndShape = PositionAndShape;

            // The vertical word names where the anchor sits, so "Down" puts the text above it with
            // a negative top. Example: DownCenter with width 4 and height 2 gives top -2, left -2,
            // bottom 0 and right 2. An alignment not listed here leaves the borders unchanged, but
            // the margins below still use them.
            switch (Label.TextAlignment)
            {
                case TextAlignment.DownCenter:
                    positionAndShape.BorderTop = -totalHeight;
                    positionAndShape.BorderLeft = -maxWidth / 2;
                    positionAndShape.BorderBottom = 0;
                    positionAndShape.BorderRight = maxWidth / 2;
                    break;
                case TextAlignment.MiddleCenter:
                    positionAndShape.BorderTop = -totalHeight / 2;
                    positionAndShape.BorderLeft = -maxWidth / 2;
                    positionAndShape.BorderBottom = totalHeight / 2;
                    positionAndShape.BorderRight = maxWidth / 2;
                    break;
                case TextAlignment.UpCenter:
                    positionAndShape.BorderTop = 0;
                    positionAndShape.BorderLeft = -maxWidth / 2;
                    positionAndShape.BorderBottom = totalHeight;
                    positionAndShape.BorderRight = maxWidth / 2;
                    break;
                case TextAlignment.DownLeft:
                    positionAndShape.BorderTop = -totalHeight;
                    positionAndShape.BorderLeft = 0;
                    positionAndShape.BorderBottom = 0;
                    positionAndShape.BorderRight = maxWidth;
                    break;
                case TextAlignment.MiddleLeft:
                    positionAndShape.BorderTop = -totalHeight / 2;
                    positionAndShape.BorderLeft = 0;
                    positionAndShape.BorderBottom = totalHeight / 2;
                    positionAndShape.BorderRight = maxWidth;
                    break;
                case TextAlignment.UpLeft:
                    positionAndShape.BorderTop = 0;
                    positionAndShape.BorderLeft = 0;
                    positionAndShape.BorderBottom = totalHeight;
                    positionAndShape.BorderRight = maxWidth;
                    break;
                case TextAlignment.DownRight:
                    positionAndShape.BorderTop = -totalHeight;
                    positionAndShape.BorderLeft = -maxWidth;
                    positionAndShape.BorderBottom = 0;
                    positionAndShape.BorderRight = 0;
                    break;
                case TextAlignment.MiddleRight:
                    positionAndShape.BorderTop = -totalHeight / 2;
                    positionAndShape.BorderLeft = -maxWidth;
                    positionAndShape.BorderBottom = totalHeight / 2;
                    positionAndShape.BorderRight = 0;
                    break;
                case TextAlignment.UpRight:
                    positionAndShape.BorderTop = 0;
                    positionAndShape.BorderLeft = -maxWidth;
                    positionAndShape.BorderBottom = totalHeight;
                    positionAndShape.BorderRight = 0;
                    break;
            }
            // All four margins scale with total height, not width. Example: 2 lines at font height
            // 2 with factor 0.1 add 0.4 on each side.
            positionAndShape.BorderMarginTop = positionAndShape.BorderTop - totalHeight * bottomMarginSkyline;
            positionAndShape.BorderMarginLeft = positionAndShape.BorderLeft - totalHeight * bottomMarginSkyline;
            positionAndShape.BorderMarginBottom = positionAndShape.BorderBottom + totalHeight * bottomMarginSkyline;
            // For a fingering the factor is 0, so every margin equals its border.
            positionAndShape.BorderMarginRight = positionAndShape.BorderRight + totalHeight * bottomMarginSkyline;
        }
    }
}
