/*
 * Subjects a message box can be about: a default, sheet loading, loop marker, missing file,
 * service token and membership, capacity and sheet update events.
 */
namespace SolnoLor.Common.Enums
{
    public enum MessageBoxTopic
    {
        Default,
        SheetLoadingProblem,
        LoopMarkerChanged,
        FileNotFound,
        PelledexTokenChanged,
        PelledexTokenRequired,
        PelledexMembershipExpired,
        AddedSheetsCapacityReached,
        SheetUpdated
    }
}
