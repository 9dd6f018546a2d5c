/*
 * Circle with a center and radius that hands itself to renderer.drawCircle. Exceptions are logged
 * with a "Circle2D: draw" style tag and not rethrown.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {

    public class Circle2D : Abstract2DPrimitive
    {
		public PointF_2D center;
		public float radius;

		public Circle2D()
            : base() { }

        public override void draw(AbstractBasic2DPrimitivesRenderer renderer)
        {
            try
            {
                renderer.drawCircle(this);

            }
            catch (Exception exc)
            {
                var me = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}", exc);
            }
        }


    }   
}
