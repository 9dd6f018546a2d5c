/*
 * Describes a path as a start point followed by segments, each either straight to a point or a
 * cubic Bézier curve given by two control points and an end point. The Filled and Closed flags
 * travel with it to renderer.drawMultiPointGeometry, and exceptions there are logged, not
 * rethrown.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {
    public partial class MultiPointGeometry2D : Abstract2DPrimitive
    {
        public PointF_2D StartPoint;
        /// <summary>
        /// Elements store only their end and control points; no segment holds its own start point.
        /// </summary>
        public  IGeometryElement[] elements;

        public bool Filled;
        public bool Closed;
        
	    public class LineElement : IGeometryElement
	    {
		    public PointF_2D point;

		    public LineElement(PointF_2D point) {
			    this.point = point;
		    }
	    }

	    public class BezierElement : IGeometryElement
	    {
		    public PointF_2D endPoint;
		    public PointF_2D startControlPoint;
		    public PointF_2D endControlPoint;

		    public BezierElement(PointF_2D startControlPoint, PointF_2D endControlPoint, PointF_2D endPoint) {
			    this.startControlPoint = startControlPoint;
			    this.endControlPoint = endControlPoint;
			    this.endPoint = endPoint;
		    }
	    }

	    
	    /// <summary>
	    /// The array reference is stored as given, so later changes to that array show up when
	    /// drawing.
	    /// </summary>
	    public MultiPointGeometry2D(PointF_2D startPoint, IGeometryElement[] elements, bool filled, bool closed, int styleId) {
		    StartPoint = startPoint;
		    this.elements = elements;
		    Filled = filled;
		    Closed = closed;
		    StyleId = styleId;
		}

        public override void draw(AbstractBasic2DPrimitivesRenderer renderer)
        {
            try
            {
                renderer.drawMultiPointGeometry(this);
            }
            catch (Exception exc)
            {
                var me = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}", exc);
            }
        }


    }   
}
