/*
 * Library sort orders; LastOpened aliases RecentlyOpened.
 */
namespace SolnoLor.Common.Enums
{
    public enum SortType
    {
        Title,
        Composer,
        RecentlyOpened,
        Filename,
        LastOpened = RecentlyOpened
    }
}
