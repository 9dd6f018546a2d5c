using System;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;

namespace SolnoLor.MusicalScoreVisualization.Drawing
{
    /// <summary>
    /// Base of the sheet drawers: turns graphical objects given in sheet units into renderer
    /// primitives in pixels, through the active drawing region.
    /// </summary>
    public abstract class Drawer
    {
        protected ICanvasRenderer renderer;
        protected readonly ITextMeasurer textMeasurer;
        protected ScreenViewingRegion activeDrawingRegion;

        protected Drawer(ICanvasRenderer renderer, ITextMeasurer textMeasurer)
        {
            this.renderer = renderer;
            this.textMeasurer = textMeasurer;
        }

        public virtual ScreenViewingRegion ScreenViewingRegion
        {
            set { activeDrawingRegion = value; }
        }

        /// <summary>
        /// The base drawer caches no images; subclasses free theirs.
        /// </summary>
        public virtual void disposeAllBackbuffers()
        {
        }

        protected abstract void renderRectangle(RectangleF_2D rectangle, int layer, int styleId);

        protected abstract I2DPrimitivesToBitmapRenderer createBitmapRenderer(int width, int height);

        protected abstract void renderLabel(GraphicalLabel graphicalLabel, int layer,
            int bitmapWidth, int bitmapHeight, float fontHeightInPixel, PointF_2D screenPosition);

        /// <summary>
        /// A filled rectangle of the given pixel size and style, rounded up to whole pixels.
        /// </summary>
        protected object calculateBitmapForRectangle(float width, float height, int styleId)
        {
            I2DPrimitivesToBitmapRenderer r = createBitmapRenderer((int)Math.Ceiling(width), (int)Math.Ceiling(height));
            r.add(new Rectangle2D(0, 0, width, height, styleId), 0);
            return r.draw();
        }

        /// <summary>
        /// The label's text lines one below the other, each line one font height high.
        /// </summary>
        protected object calculateBitmapForLabel(GraphicalLabel graphicalLabel, int bitmapWidth, int bitmapHeight, float fontHeightInPixel)
        {
            I2DPrimitivesToBitmapRenderer r = createBitmapRenderer(bitmapWidth, bitmapHeight);
            Label label = graphicalLabel.Label;
            string[] lines = graphicalLabel.TextLines ?? new[] { label.Text };
            for (int i = 0; i < lines.Length; i++)
            {
                r.add(new Text2D(lines[i], 0, (i + 1) * fontHeightInPixel, fontHeightInPixel,
                                 TextAlignment.DownLeft, label.Color, label.Font, label.FontStyle), 0);
            }
            return r.draw();
        }

        protected PointF_2D applyScreenTransformation(PointF_2D point)
        {
            return activeDrawingRegion.transformToScreenCoordinates(point);
        }

        protected PointF_2D[] applyScreenTransformation(PointF_2D[] points)
        {
            PointF_2D[] transformed = new PointF_2D[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                transformed[i] = applyScreenTransformation(points[i]);
            }
            return transformed;
        }

        protected RectangleF_2D applyScreenTransformation(RectangleF_2D rectangle)
        {
            return activeDrawingRegion.transformToScreenCoordinates(rectangle);
        }

        protected float transformLengthXToScreenCoordinates(float lengthInUnits)
        {
            return activeDrawingRegion.transformLengthXToScreenCoordinates(lengthInUnits);
        }

        protected float transformLengthYToScreenCoordinates(float lengthInUnits)
        {
            return activeDrawingRegion.transformLengthYToScreenCoordinates(lengthInUnits);
        }

        protected bool isVisible(BoundingBox boundingBox)
        {
            bool spans;
            return activeDrawingRegion.isVisible(boundingBox, out spans);
        }

        /// <summary>
        /// The label's box (without margins) in pixels; nothing is drawn for an empty box.
        /// </summary>
        protected void drawLabel(GraphicalLabel graphicalLabel, int layer)
        {
            BoundingBox box = graphicalLabel.PositionAndShape;
            RectangleF_2D rect = applyScreenTransformation(new RectangleF_2D(
                box.AbsolutePosition.X + box.BorderLeft, box.AbsolutePosition.Y + box.BorderTop,
                box.BorderRight - box.BorderLeft, box.BorderBottom - box.BorderTop));
            int width = (int)Math.Ceiling(rect.Width);
            int height = (int)Math.Ceiling(rect.Height);
            if (width <= 0 || height <= 0) return;
            renderLabel(graphicalLabel, layer, width, height,
                transformLengthYToScreenCoordinates(graphicalLabel.Label.FontHeight), new PointF_2D(rect.X, rect.Y));
        }

        protected void drawRectangle(GraphicalRectangle rectangle, int layer)
        {
            BoundingBox box = rectangle.PositionAndShape;
            renderRectangle(applyScreenTransformation(new RectangleF_2D(
                box.AbsolutePosition.X + box.BorderLeft, box.AbsolutePosition.Y + box.BorderTop,
                box.BorderRight - box.BorderLeft, box.BorderBottom - box.BorderTop)), layer, rectangle.Style);
        }

        /// <summary>
        /// A line from Start to End (moved by offset), drawn as a rectangle Width high centred on it.
        /// </summary>
        protected void drawLineAsHorizontalRectangle(GraphicalLine line, PointF_2D offset, int layer = (int)GraphicalLayers.Notes)
        {
            float x = Math.Min(line.Start.X, line.End.X) + offset.X;
            renderRectangle(applyScreenTransformation(new RectangleF_2D(
                x, line.Start.Y + offset.Y - line.Width / 2, Math.Abs(line.End.X - line.Start.X), line.Width)), layer, line.StyleId);
        }

        protected void drawLineAsHorizontalRectangle(GraphicalLine line, int layer)
        {
            drawLineAsHorizontalRectangle(line, new PointF_2D(), layer);
        }

        /// <summary>
        /// A line from Start to End (moved by offset), drawn as a rectangle Width wide centred on it.
        /// </summary>
        protected void drawLineAsVerticalRectangle(GraphicalLine line, PointF_2D offset, int layer = (int)GraphicalLayers.Notes)
        {
            float y = Math.Min(line.Start.Y, line.End.Y) + offset.Y;
            drawLineAsVerticalRectangle(line.Start.X + offset.X - line.Width / 2, y, Math.Abs(line.End.Y - line.Start.Y), line.Width, layer, line.StyleId);
        }

        protected void drawLineAsVerticalRectangle(GraphicalLine line, int layer)
        {
            drawLineAsVerticalRectangle(line, new PointF_2D(), layer);
        }

        /// <summary>
        /// A vertical bar whose upper left corner is at (linePosX, linePosY), in units.
        /// </summary>
        protected void drawLineAsVerticalRectangle(float linePosX, float linePosY, float lineHeight, float lineWidth, int layer, int styleId)
        {
            renderRectangle(applyScreenTransformation(new RectangleF_2D(linePosX, linePosY, lineWidth, lineHeight)), layer, styleId);
        }
    }
}
