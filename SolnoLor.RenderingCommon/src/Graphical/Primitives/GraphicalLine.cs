/*
 * Holds a line segment's two points, width, integer style and optional color.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.RenderingCommon.Graphical.Primitives {
	public class GraphicalLine {
		public GraphicalLine(PointF_2D start, PointF_2D end, float width = 0, int styleEnum = 0) {
			Start = start;
			End = end;
			Width = width;
			StyleId = styleEnum;
		}

		public GraphicalLine(PointF_2D start, PointF_2D end, float width,PSColor color)
				:this(start, end, width, 0) { 
			Color = color;
		}


		public int StyleId { get; set; }
		public PointF_2D Start { get; set; }
		public PointF_2D End { get; set; }
		public float Width { get; set; }
		/// <summary>
		/// Null unless the color constructor or a caller sets it; the other constructor leaves it
		/// unset.
		/// </summary>
		public PSColor? Color { get; set; }
	}
}
