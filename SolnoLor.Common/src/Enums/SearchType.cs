/*
 * Which fields a search matches; the longer names alias All, Title and Composer.
 */
namespace SolnoLor.Common.Enums
{
    public enum SearchType
    {
        All, Title, Composer,
        TitleAndComposer = All, TitleOnly = Title, ComposerOnly = Composer
    }
}
