/*
 * Supplies the generated strings resource manager, setting its culture once before first use.
 */
using System.Resources;
using System.Globalization;

namespace GalmeTix.Strings
{
    public class StringLocalizeHelper
    {
        public static ResourceManager StringsManager { get; private set; }

        static StringLocalizeHelper()
        {
            // The culture is captured on first access, so later changes to CurrentCulture are not
            // applied.
            GalmeTix.Resources.strings.Culture = CultureInfo.CurrentCulture;
            StringsManager = GalmeTix.Resources.strings.ResourceManager;
        }
    }
}
