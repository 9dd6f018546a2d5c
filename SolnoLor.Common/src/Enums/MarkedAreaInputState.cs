/*
 * Which part of a marked area is being entered, start, end or label, numbered 0 to 2.
 */
namespace SolnoLor.Common.Enums
{
    public enum MarkedAreaInputState
    {
        Start = 0, End = 1, Label = 2
    }
}
