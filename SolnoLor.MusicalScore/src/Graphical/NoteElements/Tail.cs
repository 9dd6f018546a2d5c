/*
 * Tail picks the flag glyph for a note from its duration and stem direction, then builds the
 * flag's bounding box under the note's box. NoteStem must be set on the note before construction,
 * because the symbol choice reads its Direction.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.RenderingCommon.Graphical;


namespace SolnoLor.MusicalScore.Graphical.NoteElements
{
    public class Tail : GraphicalObject
    {
        public MusicSymbol TailSymbol { get; set; }
        
        public Tail(PsGraphicalNote graphicalNote, float scalingFactor = 1f)
        {
            TailSymbol = calculateTailSymbol(graphicalNote);
            // The symbol is chosen first because the box is sized from it.
            boundingBox = new PsBoundingBox(graphicalNote.PositionAndShape, TailSymbol, this, scalingFactor);
        }

        private MusicSymbol calculateTailSymbol(PsGraphicalNote graphicalNote)
        {
            MusicSymbol result;
            Fraction length = graphicalNote.GraphicalNoteLength;
            StemEnum stem = graphicalNote.NoteStem.Direction;
            if (graphicalNote.SourceNote.NoteTuplet != null)
            {
                // Notes in a tuplet take their length from the tuplet's fraction at the note's
                // index, not from the note's graphical length.
                length = graphicalNote.SourceNote.NoteTuplet.Fractions[graphicalNote.SourceNote.NoteTuplet.getNoteIndex(graphicalNote.SourceNote)];
            }
            // Bands are half-open: 3/16 = 0.1875 falls in [1/8, 1/4) and gets an eighth flag. Any
            // length outside all three bands, including 1/4 or more, falls to the sixty-fourth
            // flag.
            if (length.RealValue < 1f / 4 && length.RealValue >= 1f / 8)
            {
                result = stem == StemEnum.StemDown ? MusicSymbol.NoteEigthDown : MusicSymbol.NoteEigthUp;
            }
            else if (length.RealValue < 1f / 8 && length.RealValue >= 1f / 16)
            {
                result = stem == StemEnum.StemDown ? MusicSymbol.NoteSixteenthDown : MusicSymbol.NoteSixteenthUp;
            }
            else if (length.RealValue < 1f / 16 && length.RealValue >= 1f / 32)
            {
                result = stem == StemEnum.StemDown ? MusicSymbol.NoteThirtysecondDown : MusicSymbol.NoteThirtysecondUp;
            }
            else
            {
                result = stem == StemEnum.StemDown ? MusicSymbol.NoteSixtyFourthDown : MusicSymbol.NoteSixtyFourthUp;
            }
            return result;
        }
    }
}
