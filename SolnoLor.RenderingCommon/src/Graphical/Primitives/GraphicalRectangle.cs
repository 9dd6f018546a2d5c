/*
 * Places a styled rectangle's bounding box from two corner points under a parent box.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.RenderingCommon.Graphical.Primitives {
    public class GraphicalRectangle: GraphicalObject {
        public GraphicalRectangle(
						PointF_2D upperLeftPoint, 
						PointF_2D lowerRightPoint, 
						BoundingBox parent,
						int style) {
			// Example: corners (1,2) and (4,6) give position (1,2), BorderRight 3 and BorderBottom
			// 4.
			boundingBox = new BoundingBox(parent, null, false) {
				RelativePosition = upperLeftPoint,
				BorderRight = lowerRightPoint.X - upperLeftPoint.X,
				BorderBottom = lowerRightPoint.Y - upperLeftPoint.Y
			};
		    this.Style = style;
        }

		public int Style { get; set; }

    }
}
