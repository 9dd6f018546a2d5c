/*
 * Named log output that can be disabled. It lets categories be switched on or off and a log level
 * be set, and println writes text with a category and a level.
 */
using SolnoLor.Common.Enums;


namespace SolnoLor.Common.Logging
{
    public interface IConsole
    {
        string Name { get; set; }

        bool Disabled { get; set; }


        void enableCategory(LogCategory category, bool enable);

        void setLogLevel(LogLevel level);

        void println(string text, LogCategory category, LogLevel level);
    }
}
