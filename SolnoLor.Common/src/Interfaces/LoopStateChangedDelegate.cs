/*
 * Callback reporting that a client's loop was switched on or off.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void LoopStateChangedDelegate(ISolnoLorPlaybackClient client, bool loop);
}
