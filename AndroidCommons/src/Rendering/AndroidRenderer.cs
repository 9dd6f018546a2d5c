/*
 * Android implementation of the layered 2D renderer. The constructor builds two black text paints,
 * one with the SolnoLor typeface from AndroidCore and one serif, and fills each of the base
 * class's doubled master-layer lists with AndroidBasicRenderers that share those paints.
 * Back-buffer images are ARGB_4444 bitmaps kept by id. Creating one disposes the previous canvas
 * and renderer and gives a fresh basic renderer a canvas on the new bitmap. Preparing an existing
 * one does the same with a stored bitmap, and freeing recycles the bitmap. These back-buffer
 * methods and SetCanvas all lock on the instance.
 */
using System.Collections.Generic;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;
using SolnoLor.RenderingCommon;
using Android.Graphics;
using Android.Text;
using SolnoLor.Common.Enums;

namespace AndroidCommons.Rendering {
    public class AndroidRenderer : Abstract2DPrimitivesRenderer {
        /// <summary>
        /// The initializer is replaced by the constructor's list, which the basic renderers then
        /// share.
        /// </summary>
        private readonly IList<Paint> _paints = new List<Paint>();
        private Bitmap _backbufferBitmap;
        private Canvas _bitmapRenderCanvas;
        private readonly IDictionary<Fonts, TextPaint> _textPaints = new Dictionary<Fonts, TextPaint>();
        /// <summary>
        /// Keeps every created back-buffer bitmap under its id, so prepareExistingBackBufferImage
        /// can draw into it again.
        /// </summary>
        private Dictionary<int, Bitmap> _backBufferImageDictionary = new Dictionary<int, Bitmap>();

        public AndroidRenderer(int numMasterLayers, IList<Paint> paints, IFontManager textMeasuringHelper, int numberOfVerticalLayers)
                : base(textMeasuringHelper, numMasterLayers, numberOfVerticalLayers) {
            _paints = paints;

            Typeface psf = AndroidCommons.Core.AndroidCore.SolnoLorFont;
            TextPaint psPaint = new TextPaint { Color = Color.Black, AntiAlias = true, Dither = true, FilterBitmap = true };
            psPaint.SetTypeface(psf);
            _textPaints.Add(Fonts.SolnoLor, psPaint);

            Typeface serif = Typeface.Serif;
            var serifPaint = new TextPaint { Color = Color.Black, AntiAlias = true, Dither = true, FilterBitmap = true };
            serifPaint.SetTypeface(serif);
            _textPaints.Add(Fonts.TimesNewRoman, serifPaint);

            foreach(List<AbstractBasic2DPrimitivesRenderer> basicPrimitivesRenderers in doubledMasterLayerRenderers) {
                // Each of the doubled lists gets one basic renderer per master layer.
                for(int i = 0; i < numMastLayers; i++) {
                    basicPrimitivesRenderers.Add(new AndroidBasicRenderer(_paints, _textPaints, textMeasuringHelper, this.numberOfVerticalLayers));
                }
            }
            MasterLayer = 0;
        }

        public override void prepareDrawing() {
        }

        public override void finalizeDrawing() {
        }

        public override long MaximumAvailableImageMemoryInBytes {
            get {
                // The Java heap limit in bytes, used as the ceiling for image memory.
                return Java.Lang.Runtime.GetRuntime().MaxMemory();
            }
        }

        public override I2DPrimitivesToBitmapRenderer createBitmapRenderer(int width, int height) {
            return new AndroidToBitmapRenderer(width, height, _paints, _textPaints, textMeasuringHelper, numberOfVerticalLayers);
        }

        protected override long createBackBufferImageBasicRenderer(int backBufferImageId, int imageWidth, int imageHeight) {
            lock(this) {
                try {
                    // The previous canvas and renderer are released before the new bitmap is
                    // allocated.
                    if(_bitmapRenderCanvas != null) {
                        _bitmapRenderCanvas.Dispose();
                        _bitmapRenderCanvas = null;
                    }

                    if(backBufferRenderer != null) {
                        backBufferRenderer.Dispose();
                        backBufferRenderer = null;
                    }
                    var newBackBufferRenderer = new AndroidBasicRenderer(_paints, _textPaints, textMeasuringHelper, numberOfVerticalLayers);
                    _backbufferBitmap = Bitmap.CreateBitmap(imageWidth, imageHeight, Bitmap.Config.Argb4444);
                    _bitmapRenderCanvas = new Canvas(_backbufferBitmap);
                    _backBufferImageDictionary[backBufferImageId] = _backbufferBitmap;
                    _bitmapRenderCanvas.DrawColor(Color.Transparent);
                    newBackBufferRenderer.SetCanvas(_bitmapRenderCanvas);
                    backBufferRenderer = newBackBufferRenderer;
                } catch (Java.Lang.OutOfMemoryError e) {
                    throw new System.OutOfMemoryException(e.Message);
                }
                // Counts 4 bytes per pixel, so 100x50 reports 20000 bytes; freeBackbuffer uses the
                // same rule, so the totals balance.
                return imageWidth * imageHeight * 4;
            }
        }

        protected override bool prepareExistingBackBufferImage(int backBufferImageId) {
            lock(this) {
                try {
                    // An unknown id throws here. That, or any other failure, yields false.
                    _backbufferBitmap = _backBufferImageDictionary[backBufferImageId];
                    _bitmapRenderCanvas = new Canvas(_backbufferBitmap);
                    AndroidBasicRenderer newBackBufferRenderer = new AndroidBasicRenderer(_paints, _textPaints, textMeasuringHelper, numberOfVerticalLayers);
                    newBackBufferRenderer.SetCanvas(_bitmapRenderCanvas);
                    backBufferRenderer = newBackBufferRenderer;
                    return true;
                } catch(System.Exception) {
                    return false;
                }
            }
        }

        protected override BackBuffer getBackBufferImage() {
            lock(this) {
                // Wraps the bitmap of the most recently created or prepared back buffer.
                return new BackBuffer(_backbufferBitmap, null, true);
            }
        }

        protected override long freeBackbuffer(BackBuffer backbuffer) {
            lock(this) {
                var bitMap = (Bitmap)backbuffer.Image;
                long imageMemory = bitMap.Width * bitMap.Height * 4;
                bitMap.Recycle();
                bitMap.Dispose();
                return imageMemory;
            }
        }

        /// <summary>
        /// The shared text paints are resized to 200 here, which is harmless because drawText sets
        /// the size again before drawing.
        /// </summary>
        public override float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style) {
            Rect bounds = new Rect();
            float ratio = 1;
            if(font == Fonts.SolnoLor) {
                var paint = (Paint)_textPaints[Fonts.SolnoLor];
                paint.TextSize = 200;
                paint.GetTextBounds(text, 0, text.Length, bounds);
                // SolnoLor gives the bounds' width over height: 300 by 150 gives 2.
                ratio = (bounds.Right - (float)bounds.Left) / (bounds.Bottom - (float)bounds.Top);
            } else {
                Paint paint = (Paint)_textPaints[Fonts.TimesNewRoman];
                paint.TextSize = 200;
                paint.GetTextBounds(text, 0, text.Length, bounds);
                // Other fonts give 1.05 times the width over the 200 size: a width of 100 gives
                // 0.525.
                ratio = (1.05f * (bounds.Right - (float)bounds.Left) / 200);
            }
            return ratio;
        }

        public override void Dispose() {
        }

        public void SetCanvas(Canvas canvas) {
            lock (this) {
                // curRenderIdx picks which of the doubled renderer lists receives the canvas.
                foreach (var primitivesRenderer in doubledMasterLayerRenderers[curRenderIdx])
                    ((AndroidBasicRenderer)primitivesRenderer).SetCanvas(canvas);
            }
        }
    }
}
