/*
 * Marks whether a loop tag is the start or the end of a loop.
 */
namespace SolnoLor.Common.Enums
{
    public enum LoopTagType
    {
        StartTag, EndTag
    }
}
