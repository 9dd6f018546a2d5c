/*
 * Turns a chord symbol into a graphical object whose box hangs under the given parent box. It
 * holds one label with the chord text, transposed by the given number of halftones and anchored by
 * its bottom centre at the origin of that box.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements
{
    /// <summary>
    /// A chord symbol above a staff entry, its text transposed with the sheet.
    /// </summary>
    public class GraphicalChordSymbolContainer : GraphicalObject
    {
        public GraphicalChordSymbolContainer(ChordSymbolContainer chordSymbolContainer, BoundingBox parent, float textHeight, int transposeHalftones)
        {
            GetChordSymbolContainer = chordSymbolContainer;
            boundingBox = new BoundingBox(this, parent);
            // The text comes from the static calculateChordText, so transposing by
            // transposeHalftones happens here and not in the label.
            string text = ChordSymbolContainer.calculateChordText(chordSymbolContainer, transposeHalftones);
            // Both the Label and the GraphicalSheetLabel use CenterBottom, so the bottom centre of
            // the text is its anchor point.
            GetGraphicalLabel = new GraphicalSheetLabel(new Label(text, TextAlignment.CenterBottom, Fonts.TimesNewRoman),
                textHeight, TextAlignment.CenterBottom, boundingBox);
            // A zero offset puts that anchor on the container box's origin, so where the parent
            // places the container decides where the text ends.
            GetGraphicalLabel.PositionAndShape.RelativePosition = new PointF_2D(0, 0);
        }

        public ChordSymbolContainer GetChordSymbolContainer { get; }
        public GraphicalSheetLabel GetGraphicalLabel { get; }
    }
}
