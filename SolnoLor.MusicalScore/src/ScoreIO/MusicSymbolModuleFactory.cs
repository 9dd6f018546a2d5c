/*
 * Builds the readers and the repetition calculator for repetition instructions, expressions,
 * slurs, lyrics and articulations. Every call constructs a new instance, so no reader state is
 * shared between callers.
 */
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;

namespace SolnoLor.MusicalScore.ScoreIO
{
    internal static class MusicSymbolModuleFactory
    {

        internal static RepetitionInstructionReader createRepetitionInstructionReader()
        {
            return new RepetitionInstructionReader();
        }

        internal static RepetitionCalculator createRepetitionCalculator()
        {
            return new RepetitionCalculator();
        }

        /// <summary>
        /// Passes the sheet, instrument and staff number straight to the new ExpressionReader,
        /// tying that reader to one staff of one instrument.
        /// </summary>
        internal static ExpressionReader createExpressionGenerator(MusicSheet musicSheet, Instrument instrument, int staffNumber)
        {
            return new ExpressionReader(musicSheet, instrument, staffNumber);
        }

        internal static SlurReader createSlurReader(MusicSheet musicSheet)
        {
            return new SlurReader(musicSheet);
        }
        internal static LyricsReader createLyricsReader(MusicSheet musicSheet)
        {
            return new LyricsReader();
        }
        internal static ArticulationReader createArticulationReader()
        {
            return new ArticulationReader();
        }

    }
}
