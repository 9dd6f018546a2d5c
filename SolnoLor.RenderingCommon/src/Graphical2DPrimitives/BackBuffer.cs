/*
 * Wraps an image, together with its canvas, opacity, target rectangle and scaling and
 * interpolation flags, for a renderer to draw through drawBackBufferImage. Drawing and dispose
 * both lock on the instance, so a draw under way completes before the flag is set, and later draws
 * are skipped. Renderer exceptions are logged and not rethrown.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {
    public class BackBuffer : Abstract2DPrimitive
    {
        public object Canvas;
        protected object image;
        public bool ScaleImage { get; private set; }
        public float opacity = 1;
        public RectangleF_2D rect;
        public bool interpolate = true;
        protected bool isDisposed = false;

        /// <summary>
        /// RectangleF_2D is a struct, so the default rect is zero-initialized.
        /// </summary>
        public BackBuffer(object image = null, Object canvas = null, bool scaleImage = false, float opacity = 1, RectangleF_2D rect = new RectangleF_2D(), bool interpolate = true)
        {
            this.image = image;
            this.Canvas = canvas;
            this.ScaleImage = scaleImage;
            this.opacity = opacity;
            this.rect = rect;
            this.interpolate = interpolate;
        }

        public virtual Object Image
        {
            get
            {
                return image;
            }
            set
            {
                image = value;
            }
        }

        public override void draw(AbstractBasic2DPrimitivesRenderer renderer)
        {
            // This lock is shared with dispose, so isDisposed cannot change while the renderer is
            // drawing.
            lock (this)
            {
                try
                {
                    if (!isDisposed)
                    {
                        renderer.drawBackBufferImage(this);
                    }
                }
                catch (Exception exc)
                {
                    var me = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}", exc);
                }
            }
        }

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        public virtual void dispose()
        {
            lock (this)
            {
                // Only marks the buffer; the image is not released or cleared here.
                isDisposed = true;
            }
        }

    

    }   
}
