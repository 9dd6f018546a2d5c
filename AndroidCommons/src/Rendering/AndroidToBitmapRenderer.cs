/*
 * Draws renderables into one fixed-size ARGB_4444 bitmap that starts transparent. The constructor
 * creates the bitmap, a canvas on it and a single AndroidBasicRenderer bound to that canvas. add
 * queues objects by layer, and draw runs the renderer's prepare, draw and finalize steps and
 * returns the bitmap. disposeBitmap recycles it, after which the bitmap can't be drawn or read.
 */
using System.Collections.Generic;
using Android.Graphics;
using Android.Text;
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon;

namespace AndroidCommons.Rendering {
    public class AndroidToBitmapRenderer : I2DPrimitivesToBitmapRenderer {
        private readonly AndroidBasicRenderer _bitmapRenderer;
        private readonly Bitmap _bitmap;

        public AndroidToBitmapRenderer(int width, int height, IList<Paint> paints, IDictionary<Fonts, TextPaint> textPaints, IFontManager textMeasuringHelper, int numberOfVerticalLayers) {
            _bitmapRenderer = new AndroidBasicRenderer(paints, textPaints, textMeasuringHelper, numberOfVerticalLayers);
            _bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb4444);
            var canvas = new Canvas(_bitmap);
            canvas.DrawColor(Color.Transparent);
            _bitmapRenderer.SetCanvas(canvas);
        }

        public void add(IRenderable renderObject, int layer) {
            // The layer goes to the basic renderer, which orders drawing by it.
            _bitmapRenderer.add(renderObject, layer);
        }

        public object draw() {
            _bitmapRenderer.prepareDrawing();
            _bitmapRenderer.draw();
            _bitmapRenderer.finalizeDrawing();
            // Returns the same bitmap object on every call.
            return _bitmap;
        }

        public void disposeBitmap() {
            // Recycles before disposing, so the pixel memory is freed before the managed wrapper
            // is released.
            if(_bitmap != null) {
                _bitmap.Recycle();
                _bitmap.Dispose();
            }
        }
    }
}
