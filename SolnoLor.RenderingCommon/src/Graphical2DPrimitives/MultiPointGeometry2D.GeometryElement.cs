namespace SolnoLor.RenderingCommon.Graphical2DPrimitives
{
    public partial class MultiPointGeometry2D
    {
        /// <summary>
        /// One element (line or Bezier curve) of a multi-point geometry.
        /// </summary>
        public interface IGeometryElement
        {
        }
    }
}
