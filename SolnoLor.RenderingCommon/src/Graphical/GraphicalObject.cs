namespace SolnoLor.RenderingCommon.Graphical
{
    /// <summary>
    /// Base of every graphical object that is laid out through its bounding box.
    /// </summary>
    public class GraphicalObject : IGraphical
    {
        protected BoundingBox boundingBox;

        public BoundingBox PositionAndShape
        {
            get { return boundingBox; }
            set { boundingBox = value; }
        }
    }

    /// <summary>
    /// A graphical object that the user can tap.
    /// </summary>
    public class Clickable : GraphicalObject
    {
        /// <summary>
        /// The marked area, comment or other object that a tap on this one refers to.
        /// </summary>
        public object DataObject { get; set; }
    }
}
