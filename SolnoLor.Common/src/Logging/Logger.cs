/*
 * Declares the logging operations the code calls (error logging with a message, exception or error
 * code, plain logging with optional details, and checkpoints), plus a static DefaultLogger slot
 * that stays null until some code assigns a concrete subclass.
 */
using SolnoLor.Common.Enums;
using System;

namespace SolnoLor.Common.Logging
{
    public abstract class Logger
    {
        public abstract void logError(LogLevel level, String source, String message);
        public abstract void logError(LogLevel level, String source, Exception exception);
        public abstract void logError(LogLevel level, String source, String message, Exception exception);
        public abstract void logError(LogLevel level, String source, String message, Int64 errorCode);

        public abstract void log(LogLevel level, String source, String message);
        public abstract void log(LogLevel level, String source, String message, String details);

        public abstract void passCheckpoint(String checkpoint);

        public static Logger DefaultLogger
        {
            get;
            set;
        }
    }
}
