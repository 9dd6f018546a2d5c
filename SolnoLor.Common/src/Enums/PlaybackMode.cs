/*
 * Whether playback sounds the notes with the metronome or only the metronome.
 */
#region using directives


#endregion

namespace SolnoLor.Common.Enums
{
    public enum PlaybackMode
    {
        NotesAndMetronome,
        MetronomeOnly
    }
}
