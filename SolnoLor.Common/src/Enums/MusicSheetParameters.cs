/*
 * Six sheet parameter keys, valued 0 to 5 in the order declared.
 */
namespace SolnoLor.Common.Enums
{
    /// <summary>
    /// Keys used with IMusicSheet.setMusicSheetParameter.
    /// </summary>
    public enum MusicSheetParameters
    {
        Title, Composer, StartTempoInBPM, MusicSheetTranspose, HighlightErrors, METRONOME_ENABLED,
        /// <summary>
        /// These aliases equal the members they name.
        /// </summary>
        TRANSPOSE = MusicSheetTranspose, PLAYBACK_TEMPO = StartTempoInBPM
    }
}
