/*
 * Replaces the default text for a known tag with a localized string from the app's Android
 * resources, and otherwise returns the passed-in text unchanged. A static table shared by all
 * instances maps each tag to a string resource id. The activity given to the constructor performs
 * the lookup when translate is called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.App;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;

namespace TelvaLia
{
    /// <summary>
    /// Translates strings into Android values resources
    /// </summary>
    public class AndroidTextTranslation : TextTranslation
    {
        private Activity activity;
        /// <summary>
        /// Keys are matched exactly and case-sensitively by the default string comparer, so a tag
        /// spelled any other way falls through to the fallback text.
        /// </summary>
        private static Dictionary<string, int> linkTable = new Dictionary<string, int>()
        {
            {
                "InstrumentSettings/PlaybackWhilePitchMonitorNotAllowed",
                Resource.String.settings_est_message_playback_while_pitch_monitor
            },
            {
                "Layout_Warning_Need_To_Display_One_Part",
                Resource.String.layout_warning_need_to_display_one_part
            },
        };

        /// <summary>
        /// Ctor
        /// </summary>
        public AndroidTextTranslation(Activity activity) : base()
        {
            this.activity = activity;
        }

        public override string translate(string tag, string text)
        {
            // Any exception from the lookup or from GetString is logged and swallowed, so the
            // caller still receives the original text.
            try
            {
                if (true == linkTable.ContainsKey(tag))
                {
                    return activity.GetString(linkTable[tag]);
                }
            }
            catch (Exception ex) {
                // Builds the log label from the running method, giving "AndroidTextTranslation:
                // translate".
                MethodBase m = MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR,
                    string.Format("{0}: {1}", m.DeclaringType.Name, m.Name),
                    ex);
            }

            return text; // No change.
        }
    }
}
