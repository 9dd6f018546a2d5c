using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using System;

namespace SolnoLor.MusicalScoreVisualization.Drawing
{
    /// <summary>
    /// Basic functions for drawing the score and handling subsequent graphical changes
    /// </summary>
    public interface IMusicSheetDrawer
    {
        /// <summary>
        /// The placement of the sheet on the display. When the sheet is larger than the display,
        /// the viewing region specifies which parts of the sheet are being displayed.
        /// </summary>
        ScreenViewingRegion ScreenViewingRegion { set; }

        /// <summary>
        /// Return the drawing parameters object, which has to be filled in by the upper layers
        /// of the display classes
        /// </summary>
        DrawingParameters DrawingParameters { get; }

        /// <summary>
        /// (For debugging) The color of the 'split screen' line, that is drawn at the left if it's in the 'all' drawing mode 
        /// and the end of the visible score parts in the drawing mode set in method setDrawingMode(). Specify as RGB value.
        /// When the value is -1, the line is not drawn. 
        /// </summary>
        int SplitScreenLineColor { get; set; }

        /// <summary>
        /// Assign a renderer to do the actual drawing (on a 2D-canvas like Windows.Forms.Control) 
        /// </summary>
        /// <param name="renderer"></param>
        void setRenderer(ICanvasRenderer renderer);

        /// <summary>
        /// Draw or re-draw the sheet (short <paramref name="graphicalMusicSheet"/>) using the specified renderer 
        /// </summary>
        void drawSheet(GraphicalMusicSheet graphicalMusicSheet);

        /// <summary>
        /// Draw the specified line using the pen from <see cref="DrawingParameters"/>, in thin black by default. 
        /// Lines that are not vertical or horizontal are drawn as rectangles with the correct line width
        /// and a rotation angle. 
        /// </summary>
        /// <param name="line">The line that is to be drawn.</param>
        /// <param name="layer">The graphical layer [Note: is in fact the number of a GraphicalLayer].</param>
        void drawLineAsVerticalRectangle(GraphicalLine line, int layer);
        /// <summary>
        /// This method draws the music system into its backbuffer image, if it does not already exist,
        /// and returns both the image and its bounding box that defines its position in the music sheet.
        /// </summary>
        /// <param name="system">The system that is to be drawn.</param>
        /// <param name="systemBoundingBoxInPixels">The bounding box of the image, in (pixel) coordinates 
        /// as they are available in this system drawer</param>
        /// <returns>Boolean denoting if the method was executed without any problems or not, 
        /// which will happen when somewhere the whole image di not fit</returns>
        bool prepareSystemImage(MusicSystem system, out RectangleF_2D systemBoundingBoxInPixels);

        /// <summary>
        /// Call this method to let the drawer delete all allocated backbuffers. Used for instance
        /// when the drawing mode is toggled.
        /// </summary>
        void disposeAllBackbuffers();

        /// <summary>
        /// A simple algorithm to check if there is enough space in the image memory to allocate another image
        /// of the system that has to be drawn.
        /// </summary>
        /// <param name="system">The system that is to be drawn</param>
        bool enoughImageMemoryAvailable(MusicSystem system);

        /// <summary>
        /// A method that checks this object if there are used images that are not being used now
        /// anymore. This method is helpful because it avoids dealing with a myriad of images after
        /// opening a big music file. 
        /// </summary>
        void freeMemoryOfUnusedSystemImages();
    }

    /// <summary>
    /// Constants for the styles that single symbols, or even specific 'high old' PsiSymbols,
    /// can be drawn with.
    /// </summary>
    public enum MusicSymbolDrawingStyle
    {
        /// <summary> The normal drawing style. </summary>
        Normal,
        /// <summary> The 'disabled' style that a symbol is drawn with when its origin is disabled. </summary>
        Disabled,
        /// <summary> The style a symbol is drawn with when it is in the 'selected' state. </summary>
        Selected,
        /// <summary> The style a symbol is drawn with when it is 'clickable' at the 'currPosition' in the SolnoLor window. </summary>
        Clickable,
        /// <summary> The style a symbol is drawn with when it is currently being played back. </summary>
        PlaybackSymbol,
        /// <summary> The style a symbol is drawn with when it is used for 'listening training'. </summary>
        ListeningSymbol,
        /// <summary> The style a note head is drawn with when it fits the performance with an error but is not found. </summary>
        QFeedbackNotFound,
        /// <summary> The style a note head is drawn with when it fits the performance well. </summary>
        QFeedbackOk,
        /// <summary> The style a note head is drawn with when it fits the performance perfectly. </summary>
        QFeedbackPerfect,
        /// <summary> Reserved for debug output. </summary>
        Debug1,
        /// <summary> Reserved for debug output. </summary>
        Debug2,
        /// <summary> Reserved for debug output. </summary>
        Debug3,
        /// <summary> Uses the custom color the symbol was created with instead of the value set by default for the drawing style. Not used so far (and won't be forever)! </summary>
        CustomColor
    };

    /// <summary>
    /// Graphical layers that allow to selectively show or hide information on the score 
    /// </summary>
    public enum GraphicalLayers
    {
        /// <summary>
        /// Members take implicit values from 0 (Background) to 8 (Debug_above). Callers such as
        /// drawLineAsVerticalRectangle receive a layer as a plain int holding one of these numbers,
        /// so inserting or reordering members shifts the number behind every later layer.
        /// </summary>
        Background,
        /// <summary>
        /// Highlight is 1. Each member's number follows from its position in this list.
        /// </summary>
        Highlight,
        MeasureError,
        SelectionSymbol,
        Cursor,
        /// <summary>
        /// PSI_Debug is 5 and lies between Cursor and Notes. Removing it would shift Notes, Comment
        /// and Debug_above down by one.
        /// </summary>
        PSI_Debug,
        /// <summary>
        /// Notes is 6. Any value stored or passed as a layer int would now refer to a different
        /// layer if members before this one change.
        /// </summary>
        Notes,
        Comment,
        /// <summary>
        /// Debug_above is the last member, at 8. A new layer added after it leaves the existing
        /// numbers unchanged, unlike one inserted earlier.
        /// </summary>
        Debug_above
    };

    /// <summary>
    /// Selects which parts of the score the drawer shows. The drawer's system images are built for
    /// one mode, and disposeAllBackbuffers is meant for when the mode is toggled, so cached images
    /// are not reused across a mode change.
    /// </summary>
    public enum DrawingMode
    {
        /// <summary>
        /// In this mode the debug 'split screen' line, when SplitScreenLineColor is not -1, is
        /// drawn at the left edge rather than at the end of the visible score parts.
        /// </summary>
        All,
        /// <summary>
        /// Members also take implicit values from 0 (All) to 2 (Leadsheet). Reordering them changes
        /// what any stored numeric mode refers to.
        /// </summary>
        NoOverlays,
        Leadsheet
    };
}
