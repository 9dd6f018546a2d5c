/*
 * Describes an instrument brace as four seven-point curves in design coordinates and fits them
 * into a target rectangle. brA and brB trace the upper half from the middle at y 5.97 up to the
 * tip at y 1.33 and back; brD and brC are their reversed mirrors about y 5.97, forming the lower
 * half. stretchAndShiftBracket maps every point into the rectangle and then calls
 * calcPositionAndShape; until then the bounding box borders stay unset.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.Graphical.MusicSystemElements
{
    public class InstrumentBracket : RenderingCommon.Graphical.GraphicalObject
    {
        private PointF_2D[] brA;
        private PointF_2D[] brB;
        private PointF_2D[] brC;
        private PointF_2D[] brD;

        public InstrumentBracket()
        {
            this.boundingBox = new RenderingCommon.BoundingBox(this, null, false);
            brA = new PointF_2D[7];
            brB = new PointF_2D[7];
            brC = new PointF_2D[7];
            brD = new PointF_2D[7];

            brA[0] = new PointF_2D(0.58f, 5.97f);
            brA[1] = new PointF_2D(1.12f, 5.49f);
            brA[2] = new PointF_2D(1.12f, 4.76f);
            brA[3] = new PointF_2D(0.83f, 4.13f);
            brA[4] = new PointF_2D(0.54f, 3.51f);
            brA[5] = new PointF_2D(0.54f, 2.24f);
            brA[6] = new PointF_2D(1.19f, 1.33f);
            brB[0] = new PointF_2D(1.19f, 1.52f);
            brB[1] = new PointF_2D(0.86f, 1.99f);
            brB[2] = new PointF_2D(0.86f, 3.15f);
            brB[3] = new PointF_2D(1.05f, 3.88f);
            brB[4] = new PointF_2D(1.23f, 4.62f);
            brB[5] = new PointF_2D(1.23f, 5.57f);
            brB[6] = new PointF_2D(0.67f, 5.97f);
            for (int i = 0; i < 7; i++)
            {
                // Mirror about 2 * 5.97 = 11.94: brD[0] = (1.19, 11.94 - 1.33) = (1.19, 10.61),
                // the bottom tip.
                this.brD[i] = new PointF_2D(brA[6 - i].X, 2 * brA[0].Y - brA[6 - i].Y);
                this.brC[i] = new PointF_2D(brB[6 - i].X, 2 * brA[0].Y - brB[6 - i].Y);
            }
        }

        public PointF_2D getPtA(int i)
        {
            return this.brA[i];
        }

        public PointF_2D getPtB(int i)
        {
            return this.brB[i];
        }

        public PointF_2D getPtC(int i)
        {
            return this.brC[i];
        }

        public PointF_2D getPtD(int i)
        {
            return this.brD[i];
        }

        public void stretchAndShiftBracket(RectangleF_2D rect)
        {
            // The design span is 0.61 wide (0.58 to 1.19) and 9.28 high (1.33 to 10.61); e.g. a
            // rect 1.22 wide and 18.56 high gives both scalers 2, sending brD[0].Y to rect.Y +
            // 18.56, the rect bottom.
            float xScaler = rect.Width / (this.brA[6].X - this.brA[0].X);
            float yScaler = rect.Height / (2 * (this.brA[0].Y - this.brA[6].Y));
            for (int i = 0; i < 7; i++)
            {
                // The subtracted constants equal brA[0].X and brA[6].Y from the constructor, so
                // the design box lands on rect only while the points still hold their constructor
                // values.
                this.brA[i].X = rect.X + (this.brA[i].X - 0.58f) * xScaler;
                this.brA[i].Y = rect.Y + (this.brA[i].Y - 1.33f) * yScaler;
                this.brB[i].X = rect.X + (this.brB[i].X - 0.58f) * xScaler;
                this.brB[i].Y = rect.Y + (this.brB[i].Y - 1.33f) * yScaler;
                this.brC[i].X = rect.X + (this.brC[i].X - 0.58f) * xScaler;
                this.brC[i].Y = rect.Y + (this.brC[i].Y - 1.33f) * yScaler;
                this.brD[i].X = rect.X + (this.brD[i].X - 0.58f) * xScaler;
                this.brD[i].Y = rect.Y + (this.brD[i].Y - 1.33f) * yScaler;
            }
            this.calcPositionAndShape();
        }

        /// <summary>
        /// Uses brA[6] for top, brB[0] for right and brD[0] for bottom, with zero margins.
        /// </summary>
        public void calcPositionAndShape()
        {
            this.boundingBox.BorderTop = this.brA[6].Y;
            this.boundingBox.BorderBottom = this.brD[0].Y;
            this.boundingBox.BorderLeft = this.brA[0].X;
            this.boundingBox.BorderRight = this.brB[0].X;

            this.boundingBox.BorderMarginTop = 0;
            this.boundingBox.BorderMarginBottom = 0;
            this.boundingBox.BorderMarginLeft = 0;
            this.boundingBox.BorderMarginRight = 0;
        }
    }
}
