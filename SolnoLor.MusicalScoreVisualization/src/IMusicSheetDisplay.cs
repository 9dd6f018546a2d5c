using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScoreVisualization
{
    /// <summary>
    /// Interface for a display showing a instance of type MusicSheet,
    /// which stores all visual data, info data for interaction handling, etc.
    /// </summary>
    public interface IMusicSheetDisplay : ICanvasRenderingDisplay
    {
        /// <summary>
        /// Create future instances of the renderers used.
        /// </summary>
        void createRenderers(SizeF_2D thumbnailImageSize, IFontManager tmh);

        /// <summary>
        /// The renderer used to make a preview image of the music piece.
        /// </summary>
        IImageRenderer PreviewImageRenderer { get; }

        /// <summary>
        /// The instance created in setComponents() for all lower level mechanisms of mouse, piano keyboard, video gui.. handling.
        /// </summary>
        AbstractDisplayInteractionManager DisplayInteractionManager { get; }

        /// <summary>
        /// Set the instance of MusicSheetDisplayLogic to be used for all higher level handling
        /// of user interaction, error reporting...
        /// </summary>
        void setComponents(MusicSheetDisplayLogic displayLogic);
    }

    /// <summary>
    /// Called whenever a new musical score is opened, from any source (music server or file).
    /// </summary>
    public delegate void MusicSheetChangedDelegate(MusicalScore.MusicSheet musicSheet);

    /// <summary>
    /// Called whenever there is a new musical score in its graphical representation,
    /// from any source (music server or file).
    /// </summary>
    public delegate void GraphicalMusicSheetChangedDelegate(MusicalScore.Graphical.SheetData.GraphicalMusicSheet musicSheet);
}
