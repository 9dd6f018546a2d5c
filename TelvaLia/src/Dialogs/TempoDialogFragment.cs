/*
 * Lets the user set the current sheet's start tempo and the count-in at the beginning, both stored
 * through the shared AndroidCore. The tempo is sent on every picker change and again on OK, and
 * the checkbox writes on each toggle. Cancel therefore only closes the dialog and does not undo
 * changes already sent.
 */
using Android.App;
using Android.OS;
using AndroidCommons;
using AndroidCommons.Core;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using MainCore;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using System;
using Android.Views;
using Android.Widget;
using static Android.Widget.CompoundButton;
using AlertDialog = Android.App.AlertDialog;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;

namespace TelvaLia.Dialogs
{
    public class TempoDialogFragment : DialogFragment
    {
        AndroidCore androidCore;
        NumberPicker bpmPicker;
        public TempoDialogFragment()
        {
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            base.OnCreateDialog(savedInstanceState);

            androidCore = AndroidCore.Core;
            if (androidCore.CurrentMusicSheet == null)
            {
                // Without a sheet no dialog is built, and bpmPicker stays null.
                return null;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

            View view = ((Activity)Activity).LayoutInflater.Inflate(Resource.Layout.musicsheet_playback_dialog, null);
            builder.SetView(view);

            CheckBox countInCheckbox = view.FindViewById<CheckBox>(Resource.Id.tempo_dialog_count_in_checkbox);
            countInCheckbox.Checked = androidCore.PreCountActive;
            countInCheckbox.CheckedChange += Count_in_beginning_checkbox_CheckedChange;

            bpmPicker = view.FindViewById<NumberPicker>(Resource.Id.tempo_bpm_picker);
            // Tempo limited to 10..300 bpm.
            bpmPicker.MinValue = 10;
            bpmPicker.MaxValue = 300;
            // Keeps focus off the picker's inner text field, so the value changes by scrolling
            // rather than typing.
            bpmPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
            // A fractional stored tempo is rounded by Convert.ToInt32, for example 120.6 becomes
            // 121.
            bpmPicker.Value = Convert.ToInt32(androidCore.CurrentMusicSheet.UserStartTempoInBPM);
            bpmPicker.ValueChanged += BpmPicker_ValueChanged;

            builder.SetTitle(Resource.String.tempo_dialog_title);
            // Sends the final picker value once more when OK is pressed.
            builder.SetPositiveButton(Android.Resource.String.Ok, (args, args2) => androidCore.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, bpmPicker.Value));
            builder.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { });  

            return builder.Create();
        }

        private void Count_in_beginning_checkbox_CheckedChange(object sender, CheckedChangeEventArgs e)
        {
            androidCore.requestPreCount(e.IsChecked);
        }

        private void BpmPicker_ValueChanged(object sender, NumberPicker.ValueChangeEventArgs e)
        {
            // Sent on each value change while scrolling, not only the final one.
            androidCore.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, bpmPicker.Value);
        }
    }
}
