/*
 * Log categories. SOLNOLOR shares AUDIO_ANALYSIS's value, so the two cannot be told apart at run
 * time.
 */
namespace SolnoLor.Common.Logging
{
    public enum LogCategory
    {
        NO_CAT,
        DEBUG,
        AUDIO_ANALYSIS,
        GUI,
        SOLNOLOR = AUDIO_ANALYSIS,
    }
}
