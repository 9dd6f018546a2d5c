/*
 * Four directions with fixed values; RIGHT is an alias equal to Right (1).
 */
namespace SolnoLor.RenderingCommon
{
    public enum ColDirEnum
    {
        Left = 0,
        Right = 1,
        Up = 2,
        Down = 3,
        RIGHT = Right
    }
}
