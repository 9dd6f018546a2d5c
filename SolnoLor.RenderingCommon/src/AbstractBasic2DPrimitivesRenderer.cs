/*
 * Keeps primitives in a fixed number of layer lists created by the constructor. add appends to one
 * layer, and draw walks the layers by index and each layer in insertion order, handing this
 * renderer to every primitive. clear empties all layers but keeps their count. Nothing here locks;
 * Abstract2DPrimitivesRenderer wraps its calls to these renderers in its own lock.
 */
using System;
using System.Collections.Generic;

using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;

namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// This is tha abstraction of an I2DPrimitiveRenderer, that only renders directly by using masterlayers. 
    /// It is the direct translation of 2D Graphical Primitives to the rendering target. 
    /// </summary>
    public abstract class AbstractBasic2DPrimitivesRenderer : I2DPrimitivesRenderer
    {
        protected readonly IFontManager textMeasuringHelper;

        protected AbstractBasic2DPrimitivesRenderer(IFontManager textMeasuringHelper, int numberOfGraphicalLayers)
        {
            this.textMeasuringHelper = textMeasuringHelper;
            for (int i = 0; i < numberOfGraphicalLayers; i++)
            {
                primitivesLayers.Add(new List<IRenderable>());
            }

            ClipRectangle = new RectangleF_2D(0, 0, 100, 100);
        }

        public RectangleF_2D ClipRectangle { get; set; }

        public abstract void applyClippingRect();
        public abstract void removeClippingRect();

        public abstract void prepareDrawing();
        public abstract void finalizeDrawing();

        #region  Primitive Rendering

        private List<List<IRenderable>> primitivesLayers = new List<List<IRenderable>>();

        /// <summary>
        /// A subclass that can draw circles overrides this; otherwise the exception leaves draw and
        /// primitives after the circle are not reached.
        /// </summary>
        public virtual void drawCircle(Circle2D circle)
        {
            throw new NotSupportedException("Circles are not supported by this renderer.");
        }

        public abstract void drawLine(Line2D line);

        public abstract void drawRectangle(Rectangle2D rect);

        public abstract void drawText(Text2D text);

        public abstract void drawPolygon(Polygon2D polygon);

        public abstract void drawMultiPointGeometry(MultiPointGeometry2D multiPointGeometry);

        public abstract void drawBackBufferImage(BackBuffer image);

        public virtual void draw()
        {
            foreach (List<IRenderable> primitivesLayer in primitivesLayers)
            {
                foreach (IRenderable primitivesEntry in primitivesLayer)
                {
                    // Each primitive receives this renderer and draws itself through it; lower
                    // layer indices come first.
                    primitivesEntry.draw(this);
                }
            }
        }

        /// <summary>
        /// The layer must be from zero to numberOfGraphicalLayers minus one; other values throw
        /// ArgumentOutOfRangeException from the outer list.
        /// </summary>
        public void add(IRenderable renderObject, int layer)
        {
            primitivesLayers[layer].Add(renderObject);
        }

        public void clear()
        {
            // Only the contents are removed, so layer indices stay valid for later adds.
            foreach (List<IRenderable> primitivesLayer in primitivesLayers)
            {
                primitivesLayer.Clear();
            }
        }

        #endregion Primitive Rendering

        #region TextMeasuring

        public abstract float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style);

        #endregion TextMeasuring

        #region Dispose

        public abstract void Dispose();

        #endregion
    }
}
