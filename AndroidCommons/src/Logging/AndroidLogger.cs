/*
 * Sends the shared Logger calls to Android's log under the tag given at construction, each line
 * prefixed with its source. Every logError overload writes at error priority whatever level it
 * gets. log picks the priority from the level, and the details overload folds its text into the
 * message before that choice.
 */
using System;
using Android.Util;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace AndroidCommons.Logging
{
    /// <summary>
    /// Logger writing through Android's log under one tag: errors and STATE messages as errors, NORMAL as
    /// info, the rest as debug; each line names its source.
    /// </summary>
    public class AndroidLogger : Logger
    {
        private readonly string _tag;

        public AndroidLogger(string tag)
        {
            _tag = tag;
        }

        public override void logError(LogLevel level, String source, String message)
        {
            Log.Error(_tag, "{0}: {1}", source, message);
        }

        public override void logError(LogLevel level, String source, Exception exception)
        {
            // The exception is formatted through its ToString, so the line carries its type,
            // message and stack trace.
            Log.Error(_tag, "{0}: {1}", source, exception);
        }

        public override void logError(LogLevel level, String source, String message, Exception exception)
        {
            Log.Error(_tag, "{0}: {1}: {2}", source, message, exception);
        }

        public override void logError(LogLevel level, String source, String message, Int64 errorCode)
        {
            Log.Error(_tag, "{0}: {1} (error {2})", source, message, errorCode);
        }

        public override void log(LogLevel level, String source, String message)
        {
            if (level == LogLevel.STATE)
                Log.Error(_tag, "{0}: {1}", source, message);
            else if (level == LogLevel.NORMAL)
                Log.Info(_tag, "{0}: {1}", source, message);
            else
                Log.Debug(_tag, "{0}: {1}", source, message);
        }

        public override void log(LogLevel level, String source, String message, String details)
        {
            // Example: message "open" with details "x" becomes "open (x)", which then gets its
            // priority from the level like any plain message.
            log(level, source, message + " (" + details + ")");
        }

        public override void passCheckpoint(String checkpoint)
        {
            // Checkpoints are always written at debug priority and have no source prefix.
            Log.Debug(_tag, "checkpoint {0}", checkpoint);
        }
    }
}
