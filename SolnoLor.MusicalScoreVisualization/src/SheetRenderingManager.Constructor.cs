using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScoreVisualization.Drawing.PsImplementation;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScoreVisualization
{
    public partial class SheetRenderingManager
    {
        /// <summary>
        /// The display's renderers must exist (IMusicSheetDisplay.createRenderers) before this runs:
        /// one drawer paints the window, the other the preview images.
        /// </summary>
        public SheetRenderingManager(ISolnoLorSheetMusicDisplayInterface solnoLorInterface, IMusicSheetDisplay display)
            : base(display.DisplayInteractionManager, display.Renderer, display)
        {
            this.solnoLorInterface = solnoLorInterface;
            this.display = display;
            musicSheetRenderer = display.Renderer as IMusicSheetRenderer;
            musicSheetDrawer = new PsMusicSheetDrawer(solnoLorInterface, display.Renderer, display.Renderer, FontInfo.Info);
            toImageMusicSheetDrawer = new PsMusicSheetDrawer(solnoLorInterface, display.PreviewImageRenderer, display.PreviewImageRenderer, FontInfo.Info, true);
            relativeTopPosition = 1.0f / 3.0f;
            unlockCursorDistancePixel = 50;
            // Preview images are drawn at twice their size and scaled down, so thin lines stay visible.
            internalPreviewImageScale = 2.0f;
            yOffsetMouseDown = float.MinValue;
            // The manager shows its own viewport: zooms, drags and scrolling reach the viewing region.
            addZoomView(this);
        }
    }
}
