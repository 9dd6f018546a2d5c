/*
 * Places a dot glyph as a graphical object whose bounding box hangs under either a note or a
 * system line, with an optional scale in the note case.
 */
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.NoteElements
{
    public class Dot : GraphicalObject
    {
        public Dot(PsGraphicalNote graphicalNote, float scaleFactor = 1f)
        {
            boundingBox = new PsBoundingBox(graphicalNote.PositionAndShape, MusicSymbol.DOT, this, scaleFactor);
        }

        /// <summary>
        /// No scale factor is passed here, so the box uses PsBoundingBox's own default scaling.
        /// </summary>
        public Dot(SystemLine systemLine)
        {
            boundingBox = new PsBoundingBox(systemLine.PositionAndShape, MusicSymbol.DOT, this);
        }
    }
}
