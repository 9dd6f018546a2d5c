/*
 * Callback with a client's current and previous playback PsState.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public delegate void StateChangedDelegate(ISolnoLorPlaybackClient client, PsState currentPlaybackState, PsState previousPlaybackState);
}
