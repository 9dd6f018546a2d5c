using System.Collections.Generic;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;

namespace AndroidCommons.Rendering {
    /// <summary>
    /// Draws primitives onto whatever canvas SetCanvas last supplied; every draw call returns
    /// without effect while no canvas is set.
    /// </summary>
    public class AndroidBasicRenderer : AbstractBasic2DPrimitivesRenderer {
        private static readonly Paint fillPaint;
        private readonly IList<Paint> _paints;

        private readonly Paint _bitmapPaint = new Paint {
                AntiAlias = true,
                FilterBitmap = true,
                Dither = true
        };

        private Canvas _canvas;
        private readonly IDictionary<Fonts, TextPaint> _textPaints;

        /// <summary>
        /// One shared fill paint for all instances, configured once when the type is first used.
        /// </summary>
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
            // Save pairs with the Restore in removeClippingRect, so each apply must be followed by
            // exactly one remove or the canvas state stack drifts.
            _canvas.Save();
            // ClipRect takes left, top, right, bottom, so width and height are added to the
            // origin; e.g. X=10, Width=50 gives right edge 60.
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
            Paint paint = GetRelevantPaint(text);
            // The text paint is shared across renderers, so its colour is saved here and put back
            // after drawing to keep other text black.
            Color originalColor = paint.Color;
            if(text.Color != PSColor.Black)
                paint.Color = PSColorToColor(text.Color);

            // Canvas.DrawText places the baseline at y, so bottom alignment uses Y as is, top
            // alignment moves down a full text size and middle alignment half of one.
            if(text.TextAlignment == TextAlignment.BottomLeft || text.TextAlignment == TextAlignment.BottomCenter || text.TextAlignment == TextAlignment.BottomRight)
                y = text.Y;
            else if(text.TextAlignment == TextAlignment.TopLeft || text.TextAlignment == TextAlignment.TopCenter || text.TextAlignment == TextAlignment.TopRight) {
                y = text.Y + paint.TextSize;
            } else if(text.TextAlignment == TextAlignment.Left || text.TextAlignment == TextAlignment.Center || text.TextAlignment == TextAlignment.Right)
                y = text.Y + paint.TextSize / 2;
            // Symbol glyphs get an extra tenth of the text size downward; with size 20 that is 2
            // units.
            if(text.Font == Fonts.SolnoLor) {
                y += paint.TextSize * 0.1f;
            }
            _canvas.DrawText(text.Text, text.X, y, paint);
            paint.Color = originalColor;
        }

        public override void drawBackBufferImage(BackBuffer image) {
            if(_canvas == null)
                return;
            var bitMappedImage = (Bitmap)image.Image;
            float scale = 1;
            if(image.ScaleImage) {
                RectangleF_2D rect = image.rect;
                // Scale compares the target rect width with the bitmap width; a 200-wide rect over
                // a 400-wide bitmap gives 0.5.
                scale = rect.Width / bitMappedImage.Width;
            }
            // Scales within 0.001 of 1 are drawn unscaled at the rect origin, avoiding a
            // resampling pass.
            if(System.Math.Abs(scale - 1) > 0.001f) {
                RectangleF_2D rect = image.rect;
                _canvas.DrawBitmap(bitMappedImage, null, new Android.Graphics.Rect((int)rect.X, (int)rect.Y, (int)(rect.X + rect.Width), (int)(rect.Y + rect.Height)), _bitmapPaint);
            } else
                _canvas.DrawBitmap(bitMappedImage, image.rect.X, image.rect.Y, _bitmapPaint);
        }

        public override float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style) {
            return 1;
        }

        /// <summary>
        /// Disposing releases the canvas that SetCanvas received, so a canvas shared between
        /// renderers is disposed for all of them.
        /// </summary>
        public override void Dispose() {
            if (_canvas == null)
                return;
            _canvas.Dispose();
            _canvas = null;
        }

        public void SetCanvas(Canvas canvas) {
            _canvas = canvas;
        }

        /// <summary>
        /// Mutates the shared TextPaint for this text, so size and alignment stay set until the
        /// next call changes them.
        /// </summary>
        protected TextPaint GetRelevantPaint(Text2D text) {
            TextPaint paint;
            if(text.Font == Fonts.SolnoLor) {
                paint = _textPaints[Fonts.SolnoLor];
                // The symbol font is drawn at 78% of FontHeight; a height of 10 gives text size
                // 7.8.
                paint.TextSize = text.FontHeight * 0.78f;
            } else {
                paint = _textPaints[Fonts.Serif];
                paint.TextSize = text.FontHeight;
            }
            paint.TextAlign = ConvertAlignment(text.TextAlignment);
            return paint;
        }

        public Color PSColorToColor(PSColor? color) {
            // A missing colour maps to the default Color value rather than black.
            if (!color.HasValue)
                return default(Color);
            PSColor value = color.Value;
            return new Color(value.red, value.green, value.blue, value.alpha);
        }

        /// <summary>
        /// Only the horizontal part of the alignment matters here; the vertical part is handled by
        /// the y offset in drawText.
        /// </summary>
        private Paint.Align ConvertAlignment(TextAlignment alignment) {
            Paint.Align align;
            switch(alignment) {
                case TextAlignment.BottomCenter:
                    align = Paint.Align.Center;
                    break;
                case TextAlignment.Center:
                    align = Paint.Align.Center;
                    break;
                case TextAlignment.TopCenter:
                    align = Paint.Align.Center;
                    break;
                case TextAlignment.BottomLeft:
                    align = Paint.Align.Left;
                    break;
                case TextAlignment.Left:
                    align = Paint.Align.Left;
                    break;
                case TextAlignment.TopLeft:
                    align = Paint.Align.Left;
                    break;
                case TextAlignment.BottomRight:
                    align = Paint.Align.Right;
                    break;
                case TextAlignment.Right:
                    align = Paint.Align.Right;
                    break;
                case TextAlignment.TopRight:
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
