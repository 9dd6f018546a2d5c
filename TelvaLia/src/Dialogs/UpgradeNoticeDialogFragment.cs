using Android.App;
using Android.OS;
using AlertDialog = Android.App.AlertDialog;

namespace TelvaLia.Dialogs
{
  /// <summary>
  /// Tells that a feature needs the full version, followed by the feature's own text when one is
  /// given. It only informs: the app has no purchase in it.
  /// </summary>
  public class UpgradeNoticeDialogFragment : AndroidX.Fragment.App.DialogFragment
  {
    private string _featureTypeMessage;

    public UpgradeNoticeDialogFragment(string featureTypeMessage)
    {
      _featureTypeMessage = featureTypeMessage;
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      string message = GetString(Resource.String.upgrade_notice_text);
      if (!string.IsNullOrEmpty(_featureTypeMessage))
        message += "\n\n" + _featureTypeMessage;

      AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
      builder.SetTitle(GetString(Resource.String.upgrade_notice_title));
      builder.SetMessage(message);
      builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { });

      return builder.Create();
    }
  }
}
