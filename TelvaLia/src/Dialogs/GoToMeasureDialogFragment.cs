/*
 * Lets the user pick a measure of the loaded sheet, then either start from it or jump to it for
 * continuous playback. The picker shows measure numbers as printed, starting at the sheet's first
 * measure number. Both buttons instead pass AndroidCore a zero-based offset from that first
 * measure. If no sheet is loaded, no dialog is built.
 */
using System;
using Android.App;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;
using Android.Content;
using Android.OS;
using AndroidCommons.Core;
using AlertDialog = Android.App.AlertDialog;

namespace TelvaLia.Dialogs
{
  public class GoToMeasureDialogFragment : AndroidX.Fragment.App.DialogFragment
  {
    public GoToMeasureDialogFragment()
    {
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      AndroidCore androidCore = AndroidCore.Core;

      // Every later line dereferences CurrentMusicSheet, so the no-sheet case has to stop here,
      // and no dialog is created.
      if (androidCore.CurrentMusicSheet == null)
        return null;

      AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
      View view = Activity.LayoutInflater.Inflate(Resource.Layout.gotomeasure_dialog, null);
      builder.SetView(view);

      NumberPicker measurePicker = view.FindViewById<NumberPicker>(Resource.Id.measurePicker);
      measurePicker.MinValue = androidCore.CurrentMusicSheet.FirstMeasureNumber;
      // Example: a first measure of 1 with 40 measures gives a range of 1 to 40, while a first
      // measure of 0 gives 0 to 39.
      measurePicker.MaxValue = androidCore.CurrentMusicSheet.FirstMeasureNumber + androidCore.CurrentMusicSheet.MeasuresCount - 1;
      // Keeps the picker's inner text field from taking focus, so values change by scrolling and
      // the soft keyboard is not brought up by it.
      measurePicker.DescendantFocusability = DescendantFocusability.BlockDescendants;

      builder.SetTitle(Resource.String.dialog_goto_title);
      Button buttonStartTheMeasure = view.FindViewById<Button>(Resource.Id.button_start_the_piece);
      Button buttonStartContinousPlayback = view.FindViewById<Button>(Resource.Id.button_start_the_piece_playback_mode);

      buttonStartTheMeasure.Click += (sender, e) =>
      {
        // Converts the shown number to an offset: picking measure 5 with a minimum of 1 passes 4.
        androidCore.requestStartPosition((measurePicker.Value - measurePicker.MinValue));
        Dismiss();
      };

      buttonStartContinousPlayback.Click += (sender, e) =>
      {
        androidCore.goToMeasure((measurePicker.Value - measurePicker.MinValue));
        Dismiss();
      };

      builder.SetNegativeButton(Android.Resource.String.Cancel, (object sender, DialogClickEventArgs args) =>
      {
        // the dialog will automatically dismiss.
        return;
      });
      return builder.Create();
    }
  }
}
