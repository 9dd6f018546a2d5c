/*
 * Callback telling whether the display is locked to the cursor for a client.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void LockDisplayToCursorChangedDelegate(ISolnoLorPlaybackClient client, bool locked);
}
