/*
 * Draws 2D primitives (text, lines, rectangles, polygons, paths and back-buffer bitmaps) onto an
 * Android Canvas that the owner supplies through SetCanvas. While no canvas is set, every draw and
 * clip call returns without drawing. The paint list and the text paints are handed in by the
 * owning renderer and shared with its other basic renderers. Text paints are changed in place on
 * each drawText, while shape paints are copied per primitive. Clipping relies on pairing:
 * applyClippingRect saves the canvas state and removeClippingRect restores it.
 */
using System.Collections.Generic;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;

namespace AndroidCommons.Rendering {
    public class AndroidBasicRenderer : AbstractBasic2DPrimitivesRenderer {
        private static readonly Paint fillPaint;
        /// <summary>
        /// Indexed by each primitive's StyleId; entries are copied, never changed, when a shape is
        /// drawn.
        /// </summary>
        private readonly IList<Paint> _paints;

        /// <summary>
        /// Smooths back-buffer bitmaps, which matters mostly when they are drawn scaled into a
        /// destination rectangle.
        /// </summary>
        private readonly Paint _bitmapPaint = new Paint {
                AntiAlias = true,
                FilterBitmap = true,
                Dither = true
        };

        private Canvas _canvas;
        /// <summary>
        /// Only the SolnoLor and TimesNewRoman entries are read. The same TextPaint objects are
        /// resized and realigned on every drawText call.
        /// </summary>
        private readonly IDictionary<Fonts, TextPaint> _textPaints;

        static AndroidBasicRenderer() {
            fillPaint = new Paint();
            fillPaint.SetStyle(Paint.Style.Fill);
            fillPaint.AntiAlias = true;
            fillPaint.FilterBitmap = true;
            fillPaint.Dither = true;
        }

        public AndroidBasicRenderer(IList<Paint> paints, IDictionary<Fonts, TextPaint> textPaints, IFontManager textMeasuringHelper, int numberOfGraphicalLayers)
                : base(textMeasuringHelper, numberOfGraphicalLayers) {
            _paints = paints;
            _textPaints = textPaints;
        }

        public override void applyClippingRect() {
            if(_canvas == null)
                return;
            // The Save here is what the Restore in removeClippingRect undoes, so each apply must
            // be matched by exactly one remove, or later clips stack up.
            _canvas.Save();
            // ClipRect takes left, top, right and bottom, so X=10 with Width=50 clips from 10 to
            // 60.
            _canvas.ClipRect(ClipRectangle.X, ClipRectangle.Y, ClipRectangle.X + ClipRectangle.Width, ClipRectangle.Y + ClipRectangle.Height);
        }

        public override void removeClippingRect() {
            if(_canvas != null)
                _canvas.Restore();
        }

        public override void prepareDrawing() {
        }

        public override void finalizeDrawing() {
        }

        public override void drawText(Text2D text) {
            if(_canvas == null)
                return;
            float y = 0;
            // The paint is shared, so its colour is remembered here and put back after drawing.
            // Size and alignment are simply overwritten on the next call.
            Paint paint = GetRelevantPaint(text);
            Color originalColor = paint.Color;
            // Black text keeps the paint's own colour; any other colour is set only for this draw.
            if(text.Color != PSColor.Black)
                paint.Color = PSColorToColor(text.Color);

            // Canvas.DrawText places the baseline at y, so bottom alignment uses Y as is, top
            // alignment moves down a full text size and middle alignment half of one.
            // TextAlignment combines a horizontal and a vertical part (flags); text placed above
            // its anchor is drawn as bottom aligned, and text without a vertical part as middle.
            if((text.TextAlignment & (TextAlignment.Bottom | TextAlignment.Above)) != 0)
                y = text.Y;
            else if((text.TextAlignment & TextAlignment.Top) != 0) {
                // With TextSize 20 and Y 100, top-aligned text gets its baseline at 120, and
                // middle-aligned text at 110.
                y = text.Y + paint.TextSize;
            } else
                y = text.Y + paint.TextSize / 2;
            if(text.Font == Fonts.SolnoLor) {
                // SolnoLor glyphs are shifted down by a tenth of the text size, for example 2
                // pixels at size 20.
                y += paint.TextSize * 0.1f;
            }
            _canvas.DrawText(text.Text, text.X, y, paint);
            paint.Color = originalColor;
        }

        public override void drawLine(Line2D line) {
            if(_canvas == null)
                return;
            // A line without a stroke width is drawn 1 pixel wide.
            _canvas.DrawLine(line.start.X, line.start.Y, line.end.X, line.end.Y, GetPrimitivePaint(line, Paint.Style.Stroke, line.StrokeWidth ?? 1));
        }

        /// <summary>
        /// A rectangle with a stroke width is outlined with it, otherwise filled; a corner radius rounds it.
        /// </summary>
        public override void drawRectangle(Rectangle2D rect) {
            if(_canvas == null)
                return;
            // A stroke width of 0 or less selects fill, and the width then has no effect.
            Paint paint = GetPrimitivePaint(rect, rect.StrokeWidth > 0 ? Paint.Style.Stroke : Paint.Style.Fill, rect.StrokeWidth);
            // Converts x, y, width and height into the left, top, right and bottom that RectF
            // expects.
            var bounds = new RectF(rect.Rect.X, rect.Rect.Y, rect.Rect.X + rect.Rect.Width, rect.Rect.Y + rect.Rect.Height);
            if(rect.CornerRadius > 0)
                _canvas.DrawRoundRect(bounds, rect.CornerRadius, rect.CornerRadius, paint);
            else
                _canvas.DrawRect(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom, paint);
        }

        public override void drawPolygon(Polygon2D polygon) {
            // An empty point array is skipped, because the path needs a first point to move to.
            if(_canvas == null || polygon.points.Length == 0)
                return;
            var path = new Path();
            path.MoveTo(polygon.points[0].X, polygon.points[0].Y);
            for(int i = 1; i < polygon.points.Length; i++)
                path.LineTo(polygon.points[i].X, polygon.points[i].Y);
            path.Close();
            // Polygons are always closed and filled, whatever stroke width the primitive carries.
            _canvas.DrawPath(path, GetPrimitivePaint(polygon, Paint.Style.Fill, 0));
        }

        /// <summary>
        /// Lines and cubic Bezier curves from the start point; filled geometries are filled, the others
        /// stroked.
        /// </summary>
        public override void drawMultiPointGeometry(MultiPointGeometry2D multiPointGeometry) {
            if(_canvas == null)
                return;
            var path = new Path();
            path.MoveTo(multiPointGeometry.StartPoint.X, multiPointGeometry.StartPoint.Y);
            // Elements that are neither line nor Bezier elements add nothing to the path.
            foreach(MultiPointGeometry2D.IGeometryElement element in multiPointGeometry.elements) {
                if(element is MultiPointGeometry2D.LineElement line)
                    path.LineTo(line.point.X, line.point.Y);
                else if(element is MultiPointGeometry2D.BezierElement bezier)
                    path.CubicTo(bezier.startControlPoint.X, bezier.startControlPoint.Y, bezier.endControlPoint.X, bezier.endControlPoint.Y, bezier.endPoint.X, bezier.endPoint.Y);
            }
            if(multiPointGeometry.Closed)
                path.Close();
            _canvas.DrawPath(path, GetPrimitivePaint(multiPointGeometry, multiPointGeometry.Filled ? Paint.Style.Fill : Paint.Style.Stroke, multiPointGeometry.StrokeWidth ?? 1));
        }

        public override void drawBackBufferImage(BackBuffer image) {
            if(_canvas == null)
                return;
            // The back-buffer image must be an Android Bitmap, or the cast throws.
            var bitMappedImage = (Bitmap)image.Image;
            float scale = 1;
            if(image.ScaleImage) {
                RectangleF_2D rect = image.rect;
                // Scale comes from width alone: a 200-wide rect over a 100-wide bitmap gives 2,
                // and the bitmap is then stretched into the full destination rect, height
                // included.
                scale = rect.Width / bitMappedImage.Width;
            }
            // Within 0.001 of 1, the bitmap is drawn unscaled at the rect's corner, which avoids
            // resampling.
            if(System.Math.Abs(scale - 1) > 0.001f) {
                RectangleF_2D rect = image.rect;
                _canvas.DrawBitmap(bitMappedImage, null, new Android.Graphics.Rect((int)rect.X, (int)rect.Y, (int)(rect.X + rect.Width), (int)(rect.Y + rect.Height)), _bitmapPaint);
            } else
                _canvas.DrawBitmap(bitMappedImage, image.rect.X, image.rect.Y, _bitmapPaint);
        }

        public override float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style) {
            // Returns 1 for every text; real measuring is done by AndroidRenderer and
            // AndroidTextMeasuringHelper.
            return 1;
        }

        public override void Dispose() {
            if (_canvas == null)
                return;
            // Disposes the canvas last passed to SetCanvas. Because the field is cleared, a second
            // call does nothing.
            _canvas.Dispose();
            _canvas = null;
        }

        public void SetCanvas(Canvas canvas) {
            // Any canvas set before is replaced without being disposed.
            _canvas = canvas;
        }

        /// <summary>
        /// SolnoLor text uses 0.78 of the font height, so height 100 gives size 78. Every other
        /// font uses the TimesNewRoman paint at the full height. A missing dictionary key throws
        /// KeyNotFoundException.
        /// </summary>
        protected TextPaint GetRelevantPaint(Text2D text) {
            TextPaint paint;
            if(text.Font == Fonts.SolnoLor) {
                paint = _textPaints[Fonts.SolnoLor];
                paint.TextSize = text.FontHeight * 0.78f;
            } else {
                paint = _textPaints[Fonts.TimesNewRoman];
                paint.TextSize = text.FontHeight;
            }
            paint.TextAlign = ConvertAlignment(text.TextAlignment);
            return paint;
        }

        /// <summary>
        /// A copy of the style's paint with the primitive's colour, so the shared paints keep theirs.
        /// </summary>
        private Paint GetPrimitivePaint(Abstract2DPrimitive primitive, Paint.Style style, float strokeWidth) {
            // The Paint copy constructor keeps the shared style paint in _paints unchanged.
            var paint = new Paint(_paints[primitive.StyleId]);
            paint.SetStyle(style);
            paint.StrokeWidth = strokeWidth;
            if(primitive.Color.HasValue)
                paint.Color = PSColorToColor(primitive.Color);
            return paint;
        }

        public Color PSColorToColor(PSColor? color) {
            // No colour gives the zero Color value.
            if (!color.HasValue)
                return default(Color);
            PSColor value = color.Value;
            // Android's Color constructor takes red, green, blue and then alpha.
            return new Color(value.red, value.green, value.blue, value.alpha);
        }

        private Paint.Align ConvertAlignment(TextAlignment alignment) {
            Paint.Align align;
            // Only the horizontal flags are compared. No horizontal flag, or more than one, falls
            // to the default of Center.
            switch(alignment & (TextAlignment.Left | TextAlignment.HorizontalCenter | TextAlignment.Right)) {
                case TextAlignment.HorizontalCenter:
                    align = Paint.Align.Center;
                    break;
                case TextAlignment.Left:
                    align = Paint.Align.Left;
                    break;
                case TextAlignment.Right:
                    align = Paint.Align.Right;
                    break;
                default:
                    align = Paint.Align.Center;
                    break;
            }
            return align;
        }
    }
}
