/*
 * Single draw method that receives the renderer doing the drawing.
 */
namespace SolnoLor.RenderingCommon
{
    public interface IRenderable
    {
			void draw(AbstractBasic2DPrimitivesRenderer renderer);

    }
}
