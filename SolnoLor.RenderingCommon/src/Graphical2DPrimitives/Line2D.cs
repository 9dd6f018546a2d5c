/*
 * Line segment with a start point, an end point and a style id, drawn by renderer.drawLine. Any
 * exception from the renderer is caught and logged under the type and method name, so a failed
 * line does not stop the caller.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {
    public class Line2D : Abstract2DPrimitive { 

        public PointF_2D start;
        public PointF_2D end;

        /// <summary>
        /// Example: (0, 0, 5, 2, s) gives start (0,0) and end (5,2) with style s.
        /// </summary>
        public Line2D(float x1, float y1, float x2, float y2, int styleId)
			  : this(new PointF_2D(x1,y1), new PointF_2D(x2, y2), styleId) {
		  }

        public Line2D(PointF_2D start, PointF_2D end,  int styleId)
        {
            this.start = start;
            this.end = end;
            this.StyleId = styleId;
        }
	 
	    public override void draw(AbstractBasic2DPrimitivesRenderer renderer)
        {
            try
            {
                renderer.drawLine(this);

            }
            catch (Exception exc)
            {
                var me = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}", exc);
            }
        }


    }   
}
