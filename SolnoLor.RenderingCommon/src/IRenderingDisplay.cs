/*
 * Reports the display size and top and bottom bar heights in pixels, and runs rendering through
 * doRendering.
 */
namespace SolnoLor.RenderingCommon
{
    public interface IRenderingDisplay
    {
        float DisplayWidthInPixel { get; }
        float DisplayHeightInPixel { get; }

        float TopBarHeightInPixel { get; }

        float BottomBarHeightInPixel { get; }

        bool doRendering();
    }

		

}
