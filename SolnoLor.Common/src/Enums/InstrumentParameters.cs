/*
 * Keys for per-instrument settings, passed with a value to setInstrumentParameter or
 * requestInstrumentParameter. They cover visibility, sound, following, pitch monitoring and
 * transposition, followed by notice kinds.
 */
namespace SolnoLor.Common.Enums
{
    public enum InstrumentParameters
    {
        Visible, Highlight, Audible, Solo, Follow, PitchMonitor,
        MidiSound, MidiVolume,
        VoicesPlayback, VoicesFollow, VoicesPitchMonitor,
        StaffAudible, StaffFollow, StaffPitchMonitor,
        Transpose,
        TransposingInstrument,
        // change notices the app's settings lists react to
        ActiveSoloFound, ActiveFollowFound, FollowAvailable, SoundMaterialAvailable, Muted, DisabledTrack, PitchMonitorFilter
    }
}
