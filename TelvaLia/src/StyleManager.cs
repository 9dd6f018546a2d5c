/*
 * Loads four message and accent colors from Android resources into public static fields once per
 * process. Callers read the fields only after initializeIfNeeded has run, and until then the
 * fields hold default Color values.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using AndroidX.Core.Content.Resources;

namespace TelvaLia
{
    public class StyleManager
    {
        private static bool isInitialized = false;

        public static Color Accent;
        public static Color Red, Orange, Green;

        public static void initializeIfNeeded(Resources resources)
        {
            if (isInitialized)
            {
                return;
            }

            Accent = new Color(ResourcesCompat.GetColor(resources, Resource.Color.color_accent, null));
            Red = new Color(ResourcesCompat.GetColor(resources, Resource.Color.color_msg_red, null));
            Orange = new Color(ResourcesCompat.GetColor(resources, Resource.Color.color_msg_orange, null));
            Green = new Color(ResourcesCompat.GetColor(resources, Resource.Color.color_msg_green, null));

            // Set only after all four colors load, so if a GetColor call throws, the next call
            // tries again.
            isInitialized = true;
        }
    }
}
