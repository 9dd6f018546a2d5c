/*
 * Callback with a client's current and previous PsTool.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public delegate void ToolChangedDelegate(ISolnoLorPlaybackClient client, PsTool currentTool, PsTool previousTool);
}
