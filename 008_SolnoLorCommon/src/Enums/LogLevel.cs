namespace SolnoLor.Common.Enums
{
    /// <summary>
    /// Higher values log more detail; the values are spaced by 10.
    /// </summary>
    public enum LogLevel
    {
        STATE = 0,
        NORMAL = 10,
        ADMIN = 20,
        DEBUG = 30,
    }
}
