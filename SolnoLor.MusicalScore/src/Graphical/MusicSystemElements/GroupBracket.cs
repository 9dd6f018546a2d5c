/*
 * Builds a group bracket outline as points in design units, scales them to the staff size, and can
 * then move and lengthen them to span given upper and lower points. brA forms the upper hook, brB
 * its mirrored lower hook, and the four left* points mark the outer and inner corners of the
 * vertical bar. stretchBracket shifts all points and then calls calcPositionAndShape, which sets
 * the bounding box from the extreme points; the constructor leaves the box borders unset.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.Graphical.MusicSystemElements
{
    public class GroupBracket : RenderingCommon.Graphical.GraphicalObject
    {
        private PointF_2D[] brA;
        private PointF_2D[] brB;
        private PointF_2D leftUpperOuter;
        private PointF_2D leftLowerOuter;
        private PointF_2D leftUpperInner;
        private PointF_2D leftLowerInner;
        private int brHeight;
        private int brThickness;
        private float staffHeight;


        public GroupBracket(float staffHeight)
        {
            this.staffHeight = staffHeight;
            this.boundingBox = new RenderingCommon.BoundingBox(this, null, false);
            this.brA = new PointF_2D[7];
            this.brB = new PointF_2D[7];
            this.brThickness = 30;

            // Upper hook in design units; brA[3] at (160, 0) is the topmost and rightmost point,
            // later used for the box top and right.
            this.brA[0] = new PointF_2D(50, 50);
            this.brA[1] = new PointF_2D(80, 50);
            this.brA[2] = new PointF_2D(130, 30);
            this.brA[3] = new PointF_2D(160, 0);
            this.brA[4] = new PointF_2D(140, 50);
            this.brA[5] = new PointF_2D(90, 80);
            this.brA[6] = new PointF_2D(60, 80);

            this.brHeight = 600;

            for (int i = 0; i < 7; i++)
            {
                // Mirrors brA in reverse order about y = brA[0].Y and moves it down by brHeight,
                // e.g. brB[3] = (160, 2*50 - 0 + 600) = (160, 700), the lowest point.
                this.brB[i] = new PointF_2D(this.brA[6 - i].X, 2 * this.brA[0].Y - this.brA[6 - i].Y + this.brHeight);
            }
            this.leftUpperOuter = new PointF_2D(0, 50);
            this.leftLowerOuter = new PointF_2D(this.leftUpperOuter.X, this.leftUpperOuter.Y + this.brHeight);
            // Inner corners sit brThickness (30) inside the outer ones, giving (30, 80) above and
            // (30, 620) below.
            this.leftUpperInner = new PointF_2D(this.leftUpperOuter.X + this.brThickness, this.leftUpperOuter.Y + this.brThickness);
            this.leftLowerInner = new PointF_2D(this.leftUpperInner.X, this.leftLowerOuter.Y - this.brThickness);
            // Maps 60 design units to a fifth of staffHeight; for staffHeight 4 the scaler is
            // 0.8/60, so the 30-unit thickness becomes 0.4.
            float scaler = (staffHeight / 5) / 60;
            for (int i = 0; i < 7; i++)
            {
                this.brA[i].X *= scaler;
                this.brA[i].Y *= scaler;
                this.brB[i].X *= scaler;
                this.brB[i].Y *= scaler;
            }
            this.leftUpperOuter.X *= scaler;
            this.leftUpperOuter.Y *= scaler;
            this.leftLowerOuter.X *= scaler;
            this.leftLowerOuter.Y *= scaler;
            this.leftUpperInner.X *= scaler;
            this.leftUpperInner.Y *= scaler;
            this.leftLowerInner.X *= scaler;
            this.leftLowerInner.Y *= scaler;
        }


        public int RecursionDepth { get; set; }

        public PointF_2D getPtA(int i)
        {
            return this.brA[i];
        }

        public PointF_2D getPtB(int i)
        {
            return this.brB[i];
        }

        public PointF_2D getLuo()
        {
            return this.leftUpperOuter;
        }

        public PointF_2D getLlo()
        {
            return this.leftLowerOuter;
        }

        public PointF_2D getLui()
        {
            return this.leftUpperInner;
        }

        public PointF_2D getLli()
        {
            return this.leftLowerInner;
        }

        public void stretchBracket(PointF_2D upper, PointF_2D lower)
        {
            // Extra length for the lower points so the inner bar spans lower.Y - upper.Y plus a
            // fifth of staffHeight; e.g. staffHeight 4, inner span 7.2, upper.Y 10 and lower.Y 20
            // give 10 + 0.8 - 7.2 = 3.6.
            float heightScaler = ((lower.Y - upper.Y) + ((staffHeight / 5))
                                  - (this.leftLowerInner.Y - this.leftUpperInner.Y));
            float xShifter = upper.X - (staffHeight / 5);
            // yShifter is measured from the current leftUpperOuter, which ends at upper.Y minus a
            // fifth of staffHeight, whereas xShifter is added to whatever X values the points
            // hold.
            float yShifter = upper.Y - this.leftUpperOuter.Y - (staffHeight / 5);
            for (int i = 0; i < 7; i++)
            {
                this.brA[i].X += xShifter;
                this.brA[i].Y += yShifter;
                this.brB[i].X += xShifter;
                this.brB[i].Y += yShifter + heightScaler;
            }
            this.leftUpperOuter.X += xShifter;
            this.leftUpperOuter.Y += yShifter;
            this.leftUpperInner.X += xShifter;
            this.leftUpperInner.Y += yShifter;
            this.leftLowerOuter.X += xShifter;
            this.leftLowerOuter.Y += yShifter + heightScaler;
            this.leftLowerInner.X += xShifter;
            this.leftLowerInner.Y += yShifter + heightScaler;
            this.calcPositionAndShape();
        }

        public void calcPositionAndShape()
        {
            this.boundingBox.BorderTop = this.brA[3].Y;
            this.boundingBox.BorderBottom = this.brB[3].Y;
            this.boundingBox.BorderLeft = this.leftUpperOuter.X;
            this.boundingBox.BorderRight = this.brA[3].X;

            this.boundingBox.BorderMarginTop = 0;
            this.boundingBox.BorderMarginBottom = 0;
            this.boundingBox.BorderMarginLeft = 0;
            this.boundingBox.BorderMarginRight = 0;
        }
    }
}
