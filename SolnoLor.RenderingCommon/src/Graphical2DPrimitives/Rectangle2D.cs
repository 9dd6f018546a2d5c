/*
 * Rectangle with an optional corner radius and stroke width, drawn through renderer.drawRectangle,
 * with exceptions logged and not rethrown.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {

    public class Rectangle2D : Abstract2DPrimitive
    {

        public RectangleF_2D Rect;
        public float CornerRadius=0;

        /// <summary>
        /// This field hides the nullable StrokeWidth in Abstract2DPrimitive; the constructors set
        /// only this one, so code holding an Abstract2DPrimitive reference reads the base field
        /// instead.
        /// </summary>
        public float StrokeWidth = 0;
        public Rectangle2D(float x, float y, float width, float height, int styleId, float cornerRadius=0,float strokeWidth=0)
        {
            // Width and height are passed as given: (1, 2, 3, 4) spans x 1..4 and y 2..6.
            Rect = new RectangleF_2D(x, y, width, height);
            CornerRadius = cornerRadius;
            StrokeWidth = strokeWidth;
            this.StyleId = styleId;
        }

        public Rectangle2D(RectangleF_2D rect, int styleId, float cornerRadius=0,float strokeWidth=0)
        {
            Rect = rect;
         
            CornerRadius = cornerRadius;

            StrokeWidth = strokeWidth;
            
            this.StyleId = styleId;
        }


        public override void draw(AbstractBasic2DPrimitivesRenderer renderer)
        {
            try
            {
                renderer.drawRectangle(this);
            }
            catch (Exception exc)
            {
                var me = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}", exc);
            }
        }


    }   
}
