/*
 * Callback reporting whether a client's pitch monitor is now active.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void PitchMonitorChangedDelegate(ISolnoLorPlaybackClient client, bool pitchMonitorActive);
}
