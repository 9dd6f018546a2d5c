/*
 * Receives viewport changes on each axis as an offset and a range.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface IZoomView
    {
        void viewportXChanged(float offsetX, float rangeX);

        void viewportYChanged(float offsetY, float rangeY);
    }
}
