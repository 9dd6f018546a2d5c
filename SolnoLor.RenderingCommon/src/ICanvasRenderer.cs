/*
 * Joins buffer swapping, back buffers and primitive drawing, and adds a clipping rectangle.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.RenderingCommon
{
    public interface ICanvasRenderer : IDoubleBufferedRenderer, IBackBufferSupportedRenderer, I2DPrimitivesRenderer
    {
        void setClippingRect(RectangleF_2D clippingRect);
    }
}
