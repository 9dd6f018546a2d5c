/*
 * Shows the About dialog: an alert titled by about_title whose message is the app name, a blank
 * line, then about_text.
 */
using Android.App;
using Android.OS;
using AndroidCommons.Core;
using AlertDialog = Android.App.AlertDialog;

namespace TelvaLia.Dialogs
{
  /// <summary>
  /// Names the app and what it does.
  /// </summary>
  public class AboutDialogFragment : AndroidX.Fragment.App.DialogFragment
  {
    public AboutDialogFragment()
    {
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
      builder.SetTitle(GetString(Resource.String.about_title));
      builder.SetMessage(AndroidCore.AppName + "\n\n" + GetString(Resource.String.about_text));
      // The handler is empty because an alert dialog's button already dismisses the dialog, so
      // nothing else happens on OK.
      builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { });

      return builder.Create();
    }
  }
}
