/*
 * Builds a plain alert dialog from properties the caller sets before it is shown. A null or
 * whitespace Title falls back to the platform alert title, and a null or whitespace Message falls
 * back to the app's error message string. An OK neutral button is always added and runs
 * NeutralButtonClickHandler if one is set. The positive button is added only when both
 * PositiveButtonText and PositiveButtonClickHandler are set.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using System;
using System.Text;

namespace TelvaLia.Dialogs
{
    public class ErrorDialogFragment : AndroidX.Fragment.App.DialogFragment
    {
        public EventHandler<DialogClickEventArgs> NeutralButtonClickHandler { get; set; }

        public EventHandler<DialogClickEventArgs> PositiveButtonClickHandler { get; set; }

        public string PositiveButtonText { get; set; }

        public string Message { get; set; }
        public string Title { get; set; }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            base.OnCreateDialog(savedInstanceState);

      Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(Activity);

      builder.SetTitle(string.IsNullOrWhiteSpace(Title) ? Resources.GetString(Android.Resource.String.DialogAlertTitle) : Title);
      builder.SetMessage(string.IsNullOrWhiteSpace(Message) ? Activity.GetString(Resource.String.dialog_error_message) : Message);
      builder.SetNeutralButton(Android.Resource.String.Ok, NeutralButtonClickHandler);

      if (!string.IsNullOrEmpty(PositiveButtonText) && (PositiveButtonClickHandler != null))
        builder.SetPositiveButton(PositiveButtonText, PositiveButtonClickHandler);

      return builder.Create();
    }
  }
}
