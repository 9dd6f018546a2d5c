/*
 * The active tool: none, zoom, comment or mark.
 */
namespace SolnoLor.Common.Enums
{
    public enum PsTool
    {
        None,
        Zoom,
        Comment,
        Mark
    }
}
