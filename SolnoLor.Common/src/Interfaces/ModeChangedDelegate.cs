/*
 * Callback giving a client's current and previous PsMode.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public delegate void ModeChangedDelegate(ISolnoLorPlaybackClient client, PsMode currentMode, PsMode previousMode);
}
