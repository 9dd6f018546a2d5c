/*
 * Polygon given by its vertex array and style id, drawn through renderer.drawPolygon, with
 * exceptions logged and not rethrown.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {
    public class Polygon2D : Abstract2DPrimitive
    {
        public PointF_2D[] points;

        public Polygon2D(PointF_2D[] points, int styleId)
        {
            // The caller's array is kept by reference, not copied.
            this.points = points;
            this.StyleId = styleId;
        }

        public override void draw(AbstractBasic2DPrimitivesRenderer renderer)
        {
            try
            {
                renderer.drawPolygon(this);
            }
            catch (Exception exc)
            {
                var me = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}", exc);
            }
        }    
    }   
}
