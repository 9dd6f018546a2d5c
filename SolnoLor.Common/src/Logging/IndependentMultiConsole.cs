/*
 * Keeps one static IConsoleFactory, set by initialize, and forwards Consoles and getConsole to it;
 * both return null until initialize has been called with a non-null factory.
 */
namespace SolnoLor.Common.Logging
{
    public class IndependentMultiConsole
    {
        private static IConsoleFactory consoleFactory;

        public static IConsole[] Consoles
        {
            get
            {
                if (consoleFactory == null)
                {
                    return null;
                }
                else
                    return consoleFactory.Consoles;
            }
        }

        /// <summary>
        /// A later call replaces the factory for every caller, since the field is static.
        /// </summary>
        public static void initialize(IConsoleFactory consoleFactory)
        {
            IndependentMultiConsole.consoleFactory = consoleFactory;
        }

        public static IConsole getConsole(string name)
        {
            if (consoleFactory != null)
            return consoleFactory.getConsole(name);

            return null;
        }

        public static void writeLine(string consoleName, string text)
        {
        }
    }
}
