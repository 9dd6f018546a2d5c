/*
 * Exposes all consoles as an array and fetches one by name.
 */
namespace SolnoLor.Common.Logging
{
    public interface IConsoleFactory
    {
        IConsole[] Consoles { get; }

        IConsole getConsole(string name);
    }
}
