using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.Library
{
    /// <summary>
    /// The library collections a change affects; Silent asks listeners to refresh without notice.
    /// </summary>
    [System.Flags]
    public enum LibraryCollectionEnum
    {
        Silent = 0,
        AllSheets = 1,
        FavoriteSheets = 2,
        RecentSheets = 4
    }

    /// <summary>
    /// Raised when sheets of the given collections were added, changed or removed.
    /// </summary>
    public delegate void LibraryCollectionChanged(LibraryCollectionEnum changedCollections, LibrarySheet sheet);
}
