/*
 * Callback with a client's current and previous user names.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void NameChangedDelegate(ISolnoLorPlaybackClient client, string currentUserName, string previousUserName);
}
