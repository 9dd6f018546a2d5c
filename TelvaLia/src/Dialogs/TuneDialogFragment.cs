using System;
using Android.App;
using Android.OS;
using Android.Views;
using AndroidCommons.Core;
using AndroidX.AppCompat.App;
using SolnoLor.Common.Parametrization;
using TelvaLia.Util;
using AlertDialog = Android.App.AlertDialog;

namespace TelvaLia.Dialogs
{
  /// <summary>
  /// Main tuning: the picker gives A4 in whole Hz up or down from 440 Hz (+2 is 442 Hz). OK sets it
  /// on the core where the edition lets the tuning change, otherwise it shows the upgrade notice.
  /// </summary>
  public class TuneDialogFragment : AndroidX.Fragment.App.DialogFragment
  {
    private const float standardTuningHz = 440f;

    public TuneDialogFragment()
    {
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      AndroidCore androidCore = AndroidCore.Core;

      AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
      View view = Activity.LayoutInflater.Inflate(Resource.Layout.tune_dialog, null);
      builder.SetView(view);

      SignedNumberPicker tunePicker = view.FindViewById<SignedNumberPicker>(Resource.Id.tune_dialog_picker);
      tunePicker.MinValue = -48;
      tunePicker.MaxValue = 48;
      tunePicker.SignedValue = (int)Math.Round(androidCore.MainTuning - standardTuningHz);

      builder.SetTitle(Resource.String.tune_dialog_title);
      builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) =>
      {
        if (AvailableComponents.TUNING_SETTING_CHANGABLE)
          androidCore.requestMainTuning(standardTuningHz + tunePicker.SignedValue);
        else
          DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity);
      });
      builder.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { });

      return builder.Create();
    }
  }
}
