/*
 * Builds and shows plain Android alert dialogs without a fragment. One is a confirm dialog with an
 * optional action; the other is an info dialog the user can mute for good. The mute choice is a
 * boolean in Xamarin.Essentials Preferences under the given tag, and later calls with that tag
 * skip the dialog and run the follow-up action right away.
 */
using Android.App;
using Android.Content;
using AndroidX.AppCompat.Widget;
using System;
using Xamarin.Essentials;
using static TelvaLia.Dialogs.DontShowAgainPrefKeys;

namespace TelvaLia.Dialogs
{
    public class MessageDialog
    {
        public static void ShowConfirmDialog(
            Activity activity, 
            string title, 
            string message,
            Action positiveButtonAction = null,
            string positiveButtonText = "Ok",
            string negativeButtonText = "Cancel"
            )
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);
            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetPositiveButton(positiveButtonText, delegate { positiveButtonAction?.Invoke(); });
            // Null or empty text leaves out the negative button, giving a one-button dialog.
            if (!string.IsNullOrEmpty(negativeButtonText))
            {
                builder.SetNegativeButton(negativeButtonText, delegate { });
            }

            Dialog dialog = builder.Create();
            dialog.Show();
        }

        public static void ShowDontShowAgainDialog(
            Activity activity, 
            string title, 
            string message,
            string dismissButtonText = "Ok",
            string dontShowAgainPrefTag = null,
            string dontShowAgainButtonText = "Don't show again",
            Action followUpAction = null)
        {
            // On an unknown platform the preference is neither read here nor written in
            // dontShowAgainButtonPressed, so the dialog always shows.
            if (!string.IsNullOrEmpty(dontShowAgainPrefTag) && DeviceInfo.Platform != DevicePlatform.Unknown)
            {
                bool doNotShowAgain = Preferences.Get(dontShowAgainPrefTag, false);
                if (doNotShowAgain)
                {
                    // The follow-up still runs when the dialog is skipped, so callers can chain on
                    // it either way.
                    followUpAction?.Invoke();
                    return;
                }
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(activity);
            builder.SetTitle(title);
            builder.SetMessage(message);
            // Both buttons run followUpAction; closing the dialog without a button, such as with
            // back, runs neither.
            builder.SetPositiveButton(dismissButtonText, delegate { followUpAction?.Invoke(); });
            if (!string.IsNullOrEmpty(dontShowAgainPrefTag))
            {
                // Without a tag there is nothing to store, so only the dismiss button appears.
                builder.SetNegativeButton(dontShowAgainButtonText, delegate { dontShowAgainButtonPressed(dontShowAgainPrefTag); followUpAction?.Invoke(); });
            }

            Dialog dialog = builder.Create();
            dialog.Show();
        }

        private static void dontShowAgainButtonPressed(string dontShowAgainPrefTag)
        {
            if (DeviceInfo.Platform != DevicePlatform.Unknown)
            {
                Preferences.Set(dontShowAgainPrefTag, true);
            }
        }
    }
}
