/*
 * Run state with two values, stopped or running.
 */
namespace SolnoLor.Common.Enums
{
    public enum PsState
    {
        Stopped,
        Running,
    }
}
