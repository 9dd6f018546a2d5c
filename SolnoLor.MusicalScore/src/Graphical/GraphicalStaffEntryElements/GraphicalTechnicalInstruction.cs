/*
 * Shows the Value text of a technical instruction as a label hanging below its staff entry. The
 * object's box is a child of the staff entry's box, and the label's box is a child of that object
 * box.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements
{
    /// <summary>
    /// A fingering or similar technical mark, drawn as a small number below the staff entry.
    /// </summary>
    public class GraphicalTechnicalInstruction : GraphicalObject
    {
        public GraphicalTechnicalInstruction(TechnicalInstruction technicalInstruction, PsStaffEntry parent, float fontHeight, float staffHeight)
        {
            GetTechnicalInstruction = technicalInstruction;
            boundingBox = new BoundingBox(this, parent.PositionAndShape);
            // UpCenter on both the Label and the graphical label makes the top centre of the text
            // the anchor, so the text grows downwards from it.
            GraphicalLabel = new GraphicalSheetLabel(new Label(technicalInstruction.Value, TextAlignment.UpCenter, Fonts.TimesNewRoman),
                fontHeight, TextAlignment.UpCenter, boundingBox);
            // y grows downwards here. With staffHeight 4, the top of the text lies 4 units below
            // the origin of the staff entry box, level with the bottom of the staff.
            GraphicalLabel.PositionAndShape.RelativePosition = new PointF_2D(0, staffHeight);
        }

        public TechnicalInstruction GetTechnicalInstruction { get; }
        public GraphicalSheetLabel GraphicalLabel { get; }
    }
}
