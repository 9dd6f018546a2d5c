/*
 * Computes where a vertical bar sits at the right edge of a region and how long it is, both in
 * pixels and in proportion to how much of the music sheet's height is shown, and builds its
 * rounded outline. calculateSize stores the pixel thickness and body length that draw reads, so it
 * must run before draw.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;


namespace SolnoLor.MusicalScore.Graphical.Indicator
{
    public class ScrollIndicator
    {
        private const float thickness = 0.8f;
        private float rectanglePartLengthInPixel;
        private float thicknessInPixel;
        public PointF_2D PositionInPixel;
        public SizeF_2D SizeInPixel;
    
        public PointF_2D calculatePositionInPixel(float regionYOffsetInPixel,
                float regionWidthInPixel, float regionHeightInPixel, float regionHeightInUnits,
                float musicSheetHeightInUnits, float displayUpperYPositionInUnits)
        {
            // Pixels per layout unit: 500 px over 50 units gives 10, so x lands 1.5 thicknesses
            // (1.2 units, 12 px) left of the right edge.
            float f = regionHeightInPixel / regionHeightInUnits;
            float xpos = (regionWidthInPixel / f - thickness*1.5f) * f;
            // The bar's top sits at the same fraction of the region height as the display's upper
            // edge is of the sheet height.
            float ypos = displayUpperYPositionInUnits / musicSheetHeightInUnits * regionHeightInPixel;
            return new PointF_2D(xpos, regionYOffsetInPixel + ypos);
        }
    
        public bool calculateSize(float regionHeightInPixel, float regionHeightInUnits, float musicSheetHeightInUnits)
        {
            float w = SizeInPixel.Width;
            float h = SizeInPixel.Height;
            float f = regionHeightInPixel / regionHeightInUnits;
            thicknessInPixel = thickness * f;
            // The body is the shown fraction of the sheet less one thickness; the two rounded caps
            // add that thickness back. The previous size is compared so the caller learns whether
            // anything changed.
            rectanglePartLengthInPixel = (regionHeightInUnits - thickness) / musicSheetHeightInUnits * regionHeightInPixel;
            float height = rectanglePartLengthInPixel + thicknessInPixel;
            SizeInPixel = new SizeF_2D(thicknessInPixel, height);
            return w != thicknessInPixel || h != height;
        }

        /// <summary>
        /// Traces a closed capsule: a line to the left middle of the top cap, a Bezier over the
        /// top, a line down the right side, a Bezier under the bottom, then a line back to the
        /// start.
        /// </summary>
        public MultiPointGeometry2D draw()
        {
            var yHalf = 0.5f * thicknessInPixel;
            var gp = new PointF_2D[8];
            gp[0].X = 0f;
            gp[0].Y = yHalf;
            gp[1].X = 0f;
            gp[1].Y = 0f;
            gp[2].X = thicknessInPixel;
            gp[2].Y = 0f;
            gp[3].X = thicknessInPixel;
            gp[3].Y = yHalf;
            gp[4].X = thicknessInPixel;
            gp[4].Y = yHalf + rectanglePartLengthInPixel;
            gp[5].X = thicknessInPixel;
            gp[5].Y = rectanglePartLengthInPixel + thicknessInPixel;
            gp[6].X = 0f;
            gp[6].Y = rectanglePartLengthInPixel + thicknessInPixel;
            gp[7].X = 0f;
            gp[7].Y = yHalf + rectanglePartLengthInPixel;
            var ms = new MultiPointGeometry2D.IGeometryElement[5];
            ms[0] = new MultiPointGeometry2D.LineElement(gp[0]);
            ms[1] = new MultiPointGeometry2D.BezierElement(gp[1], gp[2], gp[3]);
            ms[2] = new MultiPointGeometry2D.LineElement(gp[4]);
            ms[3] = new MultiPointGeometry2D.BezierElement(gp[5], gp[6], gp[7]);
            ms[4] = new MultiPointGeometry2D.LineElement(gp[0]);
            return new MultiPointGeometry2D(gp[0], ms, true, true, 8);
        }
    }
}
