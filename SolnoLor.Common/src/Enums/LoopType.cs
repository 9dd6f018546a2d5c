/*
 * A two-state flag for looping off or on, numbered 0 and 1.
 */
namespace SolnoLor.Common.Enums
{
    public enum LoopType
    {
        NoLoop, Loop
    }
}
