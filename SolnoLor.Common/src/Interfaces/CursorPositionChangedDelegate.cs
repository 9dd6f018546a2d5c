/*
 * Reports a client's new cursor timestamp with untyped extra parameters.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    public delegate void CursorPositionChangedDelegate(ISolnoLorPlaybackClient client, Fraction timestamp, object parameters);
}
