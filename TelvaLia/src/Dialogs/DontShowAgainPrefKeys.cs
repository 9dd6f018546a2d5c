/*
 * Holds string keys for stored "don't show again" choices, one per info hint; a key like these
 * fits the preference tag argument of MessageDialog.ShowDontShowAgainDialog.
 */
using Android.Content;

namespace TelvaLia.Dialogs
{
    public class DontShowAgainPrefKeys {
        public DontShowAgainPrefKeys() { }
        public static string DSA_LOOP = "loop_info_dsa";
        public static string DSA_IPM = "ipm_info_dsa";
        public static string DSA_APT = "apt_info_dsa";
        public static string DSA_Rebranding = "rebranding_dsa";
        public static string DSA_Pelledex_Preview_Mode = "sheetviewer_previewmode";
        public static string DSA_Playback_Piano_Only = "playback_piano_only";
    }
}
