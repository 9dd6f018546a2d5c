/*
 * Maps an ornament kind to a single music-font glyph and builds a PsBoundingBox from that glyph
 * under the given parent box. The ornament value is kept next to the chosen symbol.
 */
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements
{
    /// <summary>
    /// The glyph of a trill, turn or mordent.
    /// </summary>
    public class GraphicalOrnament : GraphicalObject
    {
        public GraphicalOrnament(OrnamentEnum ornament, BoundingBox parent)
        {
            Ornament = ornament;
            // Delayed turns share the glyph of the plain turn or inverted turn. Any value not
            // listed here falls to the default case and is drawn as MORDENT.
            switch (ornament)
            {
                case OrnamentEnum.Trill:
                    GetSymbol = MusicSymbol.TRILL;
                    break;
                case OrnamentEnum.Turn:
                case OrnamentEnum.DelayedTurn:
                    GetSymbol = MusicSymbol.TURN;
                    break;
                case OrnamentEnum.InvertedTurn:
                case OrnamentEnum.DelayedInvertedTurn:
                    GetSymbol = MusicSymbol.INVERTED_TURN;
                    break;
                default:
                    GetSymbol = MusicSymbol.MORDENT;
                    break;
            }
            // Built after the switch because PsBoundingBox needs the chosen symbol to size the
            // box.
            boundingBox = new PsBoundingBox(parent, GetSymbol, this);
        }

        public OrnamentEnum Ornament { get; }
        public MusicSymbol GetSymbol { get; }
    }
}
