/*
 * Lets callers read and replace an object's BoundingBox through one property.
 */
namespace SolnoLor.RenderingCommon.Graphical {
    public interface IGraphical
    {
        BoundingBox PositionAndShape { get; set; }
    }
}
