/*
 * Builds repetition marks that belong to one staff line as graphical objects. The abstract base
 * only keeps the parent staff line. The text variant uses its label's box as its own bounding box.
 * The segno and coda variants each build a PsBoundingBox under the staff line's box from one fixed
 * music-font symbol. Each constructor sets the inherited boundingBox field itself, so a new
 * subclass has to do the same.
 */
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.GraphicalRepetitionInstructions
{
    /// <summary>
    /// A repetition mark written over a staff line: a segno or coda glyph, or a text like "D.C.".
    /// </summary>
    public abstract class AbstractGraphicalRepetitionInstruction : GraphicalObject
    {
        protected AbstractGraphicalRepetitionInstruction(PsStaffLine parentStaffLine)
        {
            ParentStaffLine = parentStaffLine;
        }

        public PsStaffLine ParentStaffLine { get; }
    }

    /// <summary>
    /// A text repetition instruction; the label carries its position.
    /// </summary>
    public class GraphicalRepetitionInstruction : AbstractGraphicalRepetitionInstruction
    {
        public GraphicalRepetitionInstruction(PsStaffLine parentStaffLine, GraphicalSheetLabel label) : base(parentStaffLine)
        {
            Label = label;
            // The instruction uses the label's PositionAndShape as its bounding box instead of
            // making a separate box for the text.
            boundingBox = label.PositionAndShape;
        }

        public GraphicalSheetLabel Label { get; }
    }

    public class GraphicalSegno : AbstractGraphicalRepetitionInstruction
    {
        public GraphicalSegno(PsStaffLine parentStaffLine) : base(parentStaffLine)
        {
            // GetSymbol only returns a constant, so it can be read here in the constructor before
            // any other state exists.
            boundingBox = new PsBoundingBox(parentStaffLine.PositionAndShape, GetSymbol, this);
        }

        public MusicSymbol GetSymbol => MusicSymbol.SEGNO;
    }

    public class GraphicalCoda : AbstractGraphicalRepetitionInstruction
    {
        public GraphicalCoda(PsStaffLine parentStaffLine) : base(parentStaffLine)
        {
            // Built the same way as the segno; only the symbol differs, and that symbol decides
            // the box that PsBoundingBox builds.
            boundingBox = new PsBoundingBox(parentStaffLine.PositionAndShape, GetSymbol, this);
        }

        public MusicSymbol GetSymbol => MusicSymbol.CODA;
    }
}
