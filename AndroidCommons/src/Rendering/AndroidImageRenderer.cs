/*
 * Renders into an offscreen bitmap rather than a screen canvas. createNewImage allocates an
 * ARGB_4444 bitmap of the requested size, fills it white and points every basic renderer of the
 * base class's doubled master-layer lists at one shared canvas on it. getImage returns that
 * bitmap, getResizedImage returns a scaled copy, and releaseImage recycles a bitmap.
 * createNewImage must run before getImage, getResizedImage or releaseImage without an argument,
 * since until then _bitmap is null.
 */
using System.Collections.Generic;
using Android.Graphics;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.RenderingCommon;

namespace AndroidCommons.Rendering {
    public class AndroidImageRenderer : AndroidRenderer, IImageRenderer {
        private Bitmap _bitmap;

        public AndroidImageRenderer(int imageWidth, int imageHeight, List<Paint> paints, IFontManager textMeasuringHelper, int numberOfVerticalLayers)
                : base(1, paints, textMeasuringHelper, numberOfVerticalLayers) {
        }

        public override void prepareDrawing() {
        }

        public object getImage() {
            return _bitmap;
        }

        public object getResizedImage(float scale) {
            // Scaling 1000x800 by 0.5 gives a new 500x400 bitmap without filtering; the original
            // stays in _bitmap.
            return Bitmap.CreateScaledBitmap(_bitmap, (int)(_bitmap.Width * scale), (int)(_bitmap.Height * scale), false);
        }

        public bool releaseImage(object image) {
            // Recycles the passed bitmap, or the internal bitmap when no bitmap is passed.
            Bitmap bitmap = image as Bitmap ?? _bitmap;
            // A recycled bitmap can no longer be drawn or read. If it was the internal one,
            // getImage keeps returning it until createNewImage replaces it.
            bitmap.Recycle();
            return true;
        }

        public void createNewImage(SizeF_2D newSize) {
            try {
                // Any failure, including out-of-memory, is logged and passed on, so the caller
                // draws nothing onto the previous bitmap and canvas.
                _bitmap = Bitmap.CreateBitmap((int)newSize.Width, (int)newSize.Height, Bitmap.Config.Argb4444);
                // The canvas is held only by the basic renderers, all of which share this one
                // instance.
                var canvas = new Canvas(_bitmap);
                canvas.DrawColor(Color.White);
                foreach(List<AbstractBasic2DPrimitivesRenderer> basicPrimitivesRenderers in doubledMasterLayerRenderers)
                    foreach(AndroidBasicRenderer basicRender in basicPrimitivesRenderers)
                        basicRender.SetCanvas(canvas);
            } catch(System.Exception e) {
                Logger.DefaultLogger.logError(LogLevel.Error, "AndroidImageRenderer.SetImageSize", e);
                throw;
            }
        }
    }
}
