/*
 * Holds an ornament kind, fixed at construction, plus accidentals above and below it that default
 * to NONE and can be set later.
 */
using SolnoLor.MusicalScore.Graphical.NoteElements;

namespace SolnoLor.MusicalScore.VoiceData
{
    public class OrnamentContainer
    {
        public AccEnum AccidentalAbove { get; set; } = AccEnum.NONE;
        public AccEnum AccidentalBelow { get; set; } = AccEnum.NONE;

        public OrnamentContainer(OrnamentEnum ornament)
        {
            this.GetOrnament = ornament;
        }


        public OrnamentEnum GetOrnament { get; }
    }
}
