/*
 * Lets the user enter a Pelledex access token, typed or pasted from the clipboard, and hands it to
 * PelledexSearchManager when OK is pressed. A second button opens the token page in a browser, in
 * German when the UI language is German and in English otherwise. OnResume stretches the dialog
 * over the whole window on a white background.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidCommons.Core;
using AndroidX.Fragment.App;
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Essentials;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;
using Color = Android.Graphics.Color;

namespace TelvaLia.Dialogs
{
  public class PelledexTokenDialogFragment : AndroidX.Fragment.App.DialogFragment
  {
    public PelledexTokenDialogFragment()
    {
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      AndroidCore androidCore = AndroidCore.Core;

      var builder = new Android.App.AlertDialog.Builder(Activity);

      var view = Activity.LayoutInflater.Inflate(Resource.Layout.downloader_token_dialog, null);

      builder.SetView(view);
      builder.SetTitle(GetString(Resource.String.script03_download_tile));

      var enterTokenTextView = view.FindViewById<EditText>(Resource.Id.downloader_input_token);

      var pasteButton = view.FindViewById<Button>(Resource.Id.downloader_paste_token);

      var buttonOpenPelledexCom = view.FindViewById<Button>(Resource.Id.downloader_dialog_open_pelledex_button);

      pasteButton.Click += async (object sender, EventArgs e) =>
      {
        // Replaces the field's text with the clipboard text; the user still has to press OK to
        // store it.
        enterTokenTextView.Text = await Clipboard.GetTextAsync().ConfigureAwait(false);
      };

      buttonOpenPelledexCom.Click += (object sender, EventArgs e) =>
      {
        string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";

        // The address combines the chosen language segment with a client id query parameter.
        var uri = Android.Net.Uri.Parse("https://www.pelledex.com/" + language + "/configuration/members/token/access" + "?pelledex_client_id=" + "YOUR_CLIENT_ID");

        // ActionView lets Android pick an app that can show the page.
        var intent = new Intent(Intent.ActionView, uri);

        this.Activity.StartActivity(intent);
      };

      builder.SetPositiveButton(GetString(Resource.String.dialog_ok), (object sender, DialogClickEventArgs e) =>
      {
        // An empty field leaves any stored token untouched.
        if (!string.IsNullOrEmpty(enterTokenTextView.Text))
        {
          PelledexSearchManager.Instance.setToken(enterTokenTextView.Text);
        }
      });

      return builder.Create();
    }

    public override void OnResume()
    {
      base.OnResume();

      // allow for custom dialog framing
      var dialogShape = new Android.Graphics.Drawables.GradientDrawable();

      dialogShape.SetColor((int)Color.White);
      // Dialog and its Window exist here because OnCreateDialog has already run. The drawable
      // replaces the window's default background.
      Dialog.Window.SetBackgroundDrawable(dialogShape);

      // set the dialog size to match parent
      Dialog.Window.SetLayout(Android.Views.ViewGroup.LayoutParams.MatchParent, Android.Views.ViewGroup.LayoutParams.MatchParent);
      // Fill gravity in both directions, together with MatchParent, makes the dialog cover the
      // whole window.
      Dialog.Window.SetGravity(Android.Views.GravityFlags.FillHorizontal | Android.Views.GravityFlags.FillVertical);
    }

  }
}
