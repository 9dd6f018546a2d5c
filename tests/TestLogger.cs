using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace TelvaLia.Tests
{
    /// <summary>
    /// Collects what the code logs, so tests can check that an error was logged.
    /// </summary>
    public class TestLogger : Logger
    {
        public readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Each test run keeps the app's data (library, preferences, audio sink) in a fresh folder.
        /// </summary>
        [ModuleInitializer]
        internal static void UseFreshDataFolder() => Environment.SetEnvironmentVariable("TELVALIA_DATA", Directory.CreateTempSubdirectory("telvalia-").FullName);

        /// <summary>
        /// The cores' endless loops each keep a pool thread, more than the pool starts with, so the
        /// pool gets threads for them at once, as on the Android host, whichever tests start first.
        /// </summary>
        [ModuleInitializer]
        internal static void GivePoolThreadsToTheCores()
        {
            ThreadPool.GetMinThreads(out int workers, out int io);
            ThreadPool.SetMinThreads(Math.Max(workers, 512), io);
        }

        /// <summary>
        /// One logger for all tests, since test classes run in parallel and share the static logger.
        /// </summary>
        public static TestLogger Install()
        {
            lock (typeof(TestLogger))
            {
                if (!(DefaultLogger is TestLogger logger))
                    DefaultLogger = logger = new TestLogger();
                return logger;
            }
        }

        public override void logError(LogLevel level, string source, string message) { lock (Errors) Errors.Add(source + ": " + message); }
        public override void logError(LogLevel level, string source, Exception exception) { lock (Errors) Errors.Add(source + ": " + exception); }
        public override void logError(LogLevel level, string source, string message, Exception exception) { lock (Errors) Errors.Add(source + ": " + message + " " + exception); }
        public override void logError(LogLevel level, string source, string message, long errorCode) { lock (Errors) Errors.Add(source + ": " + message + " " + errorCode); }
        public override void log(LogLevel level, string source, string message) { }
        public override void log(LogLevel level, string source, string message, string details) { }
        public override void passCheckpoint(string checkpoint) { }
    }
}
