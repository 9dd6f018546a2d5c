/*
 * Membership states. NotChecked is -1, so an enum left at its default of 0 reads as None, not as
 * unchecked.
 */
namespace SolnoLor.Common.SheetMusicWebSearch.Pelledex
{
    public enum PelledexMembershipStatus
    {
        NotChecked = -1,
        None       = 0,
        Active     = 1,
        Expired    = 2
    }
}
