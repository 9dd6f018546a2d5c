/*
 * Wraps one accidental glyph (natural, sharp, flat, double sharp or double flat) as a graphical
 * object sized inside a parent bounding box. Either constructor first settles the accidental kind,
 * either mapped from a semitone alteration or passed in directly. It then picks the font glyph for
 * that kind and builds the bounding box from the parent box, the glyph, this object and the
 * scaling factor. The glyph is fixed at construction, so setting Symbol later leaves
 * GetMusicSymbol and the box unchanged.
 */
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.NoteElements
{
    public class Accidental : GraphicalObject
    {
        /// <summary>
        /// Alteration is counted in semitones, e.g. -1 gives FLAT and 2 gives DOUBLESHARP; values
        /// outside -2..2 give NONE.
        /// </summary>
        public Accidental(int alteration, RenderingCommon.BoundingBox boundingBoxParent, float scalingFactor = 1.0f)
        {
            Symbol = getAccidentalSymbol(alteration);
            GetMusicSymbol = getFontSymbol(Symbol);
            PositionAndShape = new PsBoundingBox(boundingBoxParent, GetMusicSymbol, this, scalingFactor);
        }

        public Accidental(AccEnum symbol, RenderingCommon.BoundingBox boundingBoxParent, float scalingFactor = 1.0f)
        {
            Symbol = symbol;
            GetMusicSymbol = getFontSymbol(symbol);
            PositionAndShape = new PsBoundingBox(boundingBoxParent, GetMusicSymbol, this, scalingFactor);
        }

        /// <summary>
        /// Settable, but the glyph and bounding box were derived from the value held at
        /// construction and are not recomputed.
        /// </summary>
        public AccEnum Symbol { get; set; }
        public MusicSymbol GetMusicSymbol { get; }

        private AccEnum getAccidentalSymbol(int alteration)
        {
            switch (alteration)
            {
                case -2:
                    return AccEnum.FLATFLAT;
                case -1:
                    return AccEnum.FLAT;
                case 0:
                    return AccEnum.NATURAL;
                case 1:
                    return AccEnum.SHARP;
                case 2:
                    return AccEnum.DOUBLESHARP;
            }
            return AccEnum.NONE;
        }

        /// <summary>
        /// Variants that write a natural together with another sign (NATURALSHARP, NATURALFLAT) and
        /// SHARPSHARP collapse onto the single plain glyph. Any kind without its own case, NONE
        /// included, falls through to the NATURAL glyph.
        /// </summary>
        private MusicSymbol getFontSymbol(AccEnum accEnum)
        {
            switch (accEnum)
            {
                case AccEnum.NATURAL:
                    return MusicSymbol.NATURAL;
                case AccEnum.SHARP:
                case AccEnum.NATURALSHARP:
                    return MusicSymbol.SHARP;
                case AccEnum.FLAT:
                case AccEnum.NATURALFLAT:
                    return MusicSymbol.FLAT;
                case AccEnum.DOUBLESHARP:
                case AccEnum.SHARPSHARP:
                    return MusicSymbol.DOUBLE_SHARP;
                case AccEnum.FLATFLAT:
                    return MusicSymbol.DOUBLE_FLAT;
            }

            return MusicSymbol.NATURAL;
        }
    }

}
