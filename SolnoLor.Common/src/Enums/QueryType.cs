/*
 * Kinds of items a query can target, such as marked areas or comments.
 */
namespace SolnoLor.Common.Enums
{
    public enum QueryType
    {
        SelectionSymbol, ClefChange, MarkedArea, Comment
    }
}
