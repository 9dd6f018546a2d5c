/*
 * Callback carrying a client's current microphone level as a float.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void MicLevelUpdateDelegate(ISolnoLorPlaybackClient client, float level);
}
