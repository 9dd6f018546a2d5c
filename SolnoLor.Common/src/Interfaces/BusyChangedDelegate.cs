/*
 * Reports that a playback client became busy or idle.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void BusyChangedDelegate(ISolnoLorPlaybackClient client, bool isBusy);
}
