/*
 * Four log levels, from STATE = 0 up to DEBUG = 30 in steps of ten; every other name aliases one
 * of them, and ADMIN has no alias.
 */
namespace SolnoLor.Common.Enums
{
    public enum LogLevel
    {
        STATE = 0,
        NORMAL = 10,
        ADMIN = 20,
        DEBUG = 30,

        // Spellings used widely across the parts.
        Error = STATE, ERROR = STATE, ERR = STATE, FATAL = STATE, LL_FATAL = STATE, SEVERE = STATE, Disaster = STATE, ApplicationError = STATE, LVL__IMPORTANT = STATE,
        /// <summary>
        /// All warning and info spellings share NORMAL, so these messages cannot be separated by
        /// level value.
        /// </summary>
        Warning = NORMAL, WARNING = NORMAL, WARN = NORMAL, MinorWarning = NORMAL, Info = NORMAL, INFO = NORMAL, Information = NORMAL, STANDARD = NORMAL,
        /// <summary>
        /// Every debug, trace and verbose spelling maps to DEBUG, value 30.
        /// </summary>
        Debug = DEBUG, Trace = DEBUG, VERBOSE = DEBUG,
        Low = DEBUG, BEGINNER = DEBUG, Verbose = DEBUG,
    }
}
