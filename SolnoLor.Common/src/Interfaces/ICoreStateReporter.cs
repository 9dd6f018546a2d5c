/*
 * A read-only view of the core's playback state: its mode and running state, plus flags for loop,
 * pre-count, loop pre-count, recording, pitch monitor and sound output.
 */
#region using directives

using SolnoLor.Common.Enums;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface ICoreStateReporter
    {
        PsMode Mode { get; }
        PsState RunningState { get; }
        bool Loop { get; }
        bool PreCountActive { get; }
        bool LoopRepeatPreCountActive { get; }
        bool Record { get; }
        bool PitchMonitorEnabled { get; }
        bool HasSoundOutput { get; }
    }
}
