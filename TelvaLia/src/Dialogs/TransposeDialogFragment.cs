using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidCommons.Core;
using AndroidX.AppCompat.App;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Parametrization;
using TelvaLia.Util;
using AlertDialog = Android.App.AlertDialog;

namespace TelvaLia.Dialogs
{
  /// <summary>
  /// Transposes the whole sheet by semitones (the picker's +3 is three semitones up) and lists the
  /// parts; tapping a part opens its transposing-instrument chooser. Both need the transposing
  /// component, otherwise OK shows the upgrade notice and the chooser shows it on a choice.
  /// </summary>
  public class TransposeDialogFragment : AndroidX.Fragment.App.DialogFragment
  {
    public TransposeDialogFragment()
    {
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      AndroidCore androidCore = AndroidCore.Core;

      if (androidCore.CurrentMusicSheet == null)
        return null;

      AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
      View view = Activity.LayoutInflater.Inflate(Resource.Layout.transpose_dialog, null);
      builder.SetView(view);

      SignedNumberPicker transposePicker = view.FindViewById<SignedNumberPicker>(Resource.Id.transpose_dialog_picker);
      transposePicker.MinValue = -48;
      transposePicker.MaxValue = 48;
      transposePicker.SignedValue = androidCore.TransposeValue;

      // Row i is part i of the sheet, the position TransposeChooser looks the part up by.
      string[] partNames = androidCore.CurrentMusicSheet.IInstruments.Select(instrument => instrument.Name).ToArray();
      ListView partsListView = view.FindViewById<ListView>(Resource.Id.transpose_dialog_parts_listview);
      partsListView.Adapter = new ArrayAdapter<string>(Activity, Resource.Layout.transpose_part_row, partNames);
      partsListView.ItemClick += (sender, e) =>
      {
        new TransposeChooser(e.Position).Show(((AppCompatActivity)Activity).SupportFragmentManager, "transposechooser");
      };

      builder.SetTitle(Resource.String.transpose_dialog_title);
      builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) =>
      {
        if (AvailableComponents.TRANSPOSING_AVAILABLE)
          androidCore.requestMusicSheetParameter(MusicSheetParameters.MusicSheetTranspose, transposePicker.SignedValue);
        else
          DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity);
      });
      builder.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { });

      return builder.Create();
    }
  }
}
