/*
 * Edits the loop practice settings held by the shared AndroidCore: count-in on each repeat, start
 * and end speed, speed step, and pause between repeats. Speeds and step are stored as fractions (1
 * = 100%) but shown as whole percents, so they pass through GetSpinnerRowFromPercentValue on the
 * way in and are divided by 100 on OK. The count-in checkbox and the two preset buttons write to
 * AndroidCore at once, while picker edits are only sent on OK; Cancel keeps whatever was already
 * written. When the speed trainer is not available, presets and picker changes show an upgrade
 * notice instead.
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
using SolnoLor.Common.Parametrization;
using System;
using Android.Views;
using Android.Widget;
using static Android.Widget.CompoundButton;
using static Android.Widget.NumberPicker;
using SolnoLor.Common.DataObjects;
using static TelvaLia.Dialogs.DontShowAgainPrefKeys;
using AlertDialog = Android.App.AlertDialog;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;

namespace TelvaLia.Dialogs
{
    public class LoopDialogFragment : DialogFragment
    {
        AndroidCore androidCore;
        /// <summary>
        /// Kept so that the preset buttons, the revert handlers and SubmitSelection can read and
        /// set values after OnCreateDialog returns.
        /// </summary>
        NumberPicker startPicker;
        NumberPicker endPicker;
        NumberPicker stepPicker;
        NumberPicker pausePicker;

        public LoopDialogFragment()
        {
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            base.OnCreateDialog(savedInstanceState);

            androidCore = AndroidCore.Core;
            // Without a current sheet no dialog is built, and the picker fields stay unset.
            if (androidCore.CurrentMusicSheet == null)
            {
                return null;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

            View view = ((Activity)Activity).LayoutInflater.Inflate(Resource.Layout.loop_dialog, null);
            builder.SetView(view);

            CheckBox countInRepeatCheckbox = view.FindViewById<CheckBox>(Resource.Id.loop_dialog_count_in_repeat_checkbox);
            countInRepeatCheckbox.Checked = androidCore.LoopRepeatPreCountActive;
            countInRepeatCheckbox.CheckedChange += Count_in_loop_repeat_checkbox_CheckedChange;

            startPicker = view.FindViewById<NumberPicker>(Resource.Id.loop_dialog_start_speed_picker);
            endPicker = view.FindViewById<NumberPicker>(Resource.Id.loop_dialog_end_speed_picker);
            stepPicker = view.FindViewById<NumberPicker>(Resource.Id.loop_dialog_step_speed_picker);
            pausePicker = view.FindViewById<NumberPicker>(Resource.Id.loop_dialog_pause_picker);

            // Speeds range over 5..500 percent (0.05x to 5x) and the step over 0..100 percent.
            // Pause ranges over 0..30 and is used as stored, with no conversion.
            startPicker.MinValue = 5;
            startPicker.MaxValue = 500;
            endPicker.MinValue = 5;
            endPicker.MaxValue = 500;
            stepPicker.MinValue = 0;
            stepPicker.MaxValue = 100;
            pausePicker.MinValue = 0;
            pausePicker.MaxValue = 30;

            // Example: a stored LoopEndValue of 1.1f shows as 110.
            startPicker.Value = GetSpinnerRowFromPercentValue(androidCore.LoopStartValue, startPicker);
            endPicker.Value = GetSpinnerRowFromPercentValue(androidCore.LoopEndValue, endPicker);
            stepPicker.Value = GetSpinnerRowFromPercentValue(androidCore.LoopStepValue, stepPicker);
            pausePicker.Value = androidCore.LoopPauseValue;

            startPicker.ValueChanged += startPicker_ValueChanged;
            endPicker.ValueChanged += endPicker_ValueChanged;
            stepPicker.ValueChanged += stepPicker_ValueChanged;
            pausePicker.ValueChanged += pausePicker_ValueChanged;

            Button constantButton = view.FindViewById<Button>(Resource.Id.loop_dialog_constant_button);
            Button increasingButton = view.FindViewById<Button>(Resource.Id.loop_dialog_increasing_button);
            constantButton.Click += ConstantButton_Click;
            increasingButton.Click += IncreasingButton_Click;

            builder.SetTitle(Resource.String.loop_dialog_title);
            builder.SetPositiveButton(Android.Resource.String.Ok, ((sender, e) => SubmitSelection(sender, e)));
            builder.SetNegativeButton(Android.Resource.String.Cancel, ((sender, e) => { }));

            return builder.Create();
        }

        private void Count_in_loop_repeat_checkbox_CheckedChange(object sender, CheckedChangeEventArgs e)
        {
            // Written immediately, so Cancel does not undo it.
            androidCore.requestLoopRepeatPreCount(e.IsChecked);
        }

        private void ConstantButton_Click(object sender, EventArgs e)
        {
            try
            {
                if(IsSpeedTrainerAvailable)
                {
                    // Constant preset: 100% start and end with a zero step, so every repeat runs
                    // at full speed. Both the core values and the pickers are set, so a later OK
                    // resubmits the same values.
                    androidCore.requestLoopStartValue(1);
                    androidCore.requestLoopEndValue(1);
                    androidCore.requestLoopStepValue(0);
                    startPicker.Value = GetSpinnerRowFromPercentValue(1, startPicker);
                    endPicker.Value = GetSpinnerRowFromPercentValue(1, endPicker);
                    stepPicker.Value = GetSpinnerRowFromPercentValue(0, stepPicker);
                }
                else
                {
                    DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity, null);
                }
            }
            catch (Exception error)
            {
                Logger.DefaultLogger.logError(LogLevel.WARNING, "LoopButtonsCell.buttonPresetLoopPressed", error);
            }
        }

        private void IncreasingButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsSpeedTrainerAvailable)
                {
                    // Increasing preset: from 50% to 110% in 5% steps, shown in the pickers as 50,
                    // 110 and 5.
                    androidCore.requestLoopStartValue(0.5f);
                    androidCore.requestLoopEndValue(1.1f);
                    androidCore.requestLoopStepValue(0.05f);
                    startPicker.Value = GetSpinnerRowFromPercentValue(0.5f, startPicker);
                    endPicker.Value = GetSpinnerRowFromPercentValue(1.1f, endPicker);
                    stepPicker.Value = GetSpinnerRowFromPercentValue(0.05f, stepPicker);
                }
                else
                {
                    DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity, null);
                }
            }
            catch (Exception error)
            {
                Logger.DefaultLogger.logError(LogLevel.WARNING, "LoopButtonsCell.buttonPresetLoopPressed", error);
            }
        }

        private void SubmitSelection(object sender, object e)
        {
            // Turns picker percents back into fractions, for example 50 into 0.5f; pause is passed
            // unchanged.
            androidCore.requestLoopStartValue(startPicker.Value / 100.0f);
            androidCore.requestLoopEndValue(endPicker.Value / 100.0f);
            androidCore.requestLoopStepValue(stepPicker.Value / 100.0f);
            androidCore.RequestPauseValue(pausePicker.Value);
        }

        /// <summary>
        /// Converts a fraction to a picker value. Example: 0.5f gives 50. Speed is clamped to at
        /// most 500, the picker maximum.
        /// </summary>
        public static int GetSpinnerRowFromPercentValue(float percentValue, NumberPicker picker)
        {
            switch (picker?.Id)
            {
                case Resource.Id.loop_dialog_start_speed_picker:
                case Resource.Id.loop_dialog_end_speed_picker:
                    // Example: 1.1f gives 110, while 6.0f would give 600 and is clamped to 500.
                    return Math.Max(0, Math.Min(500, System.Convert.ToInt32(Math.Round(percentValue * 100))));
                case Resource.Id.loop_dialog_step_speed_picker:
                    // The step is clamped to 0..100; for example, 0.05f gives 5.
                    return Math.Max(0, Math.Min(100, System.Convert.ToInt32(Math.Round(percentValue * 100))));
            }
            // A null picker or any other id, including the pause picker, gives 1.
            return 1;
        }

        private void startPicker_ValueChanged(object sender, ValueChangeEventArgs e)
        {
            // Puts the picker back to the value stored in AndroidCore, so without the speed
            // trainer no change sticks; the three handlers below follow the same pattern.
            if (!IsSpeedTrainerAvailable)
            {
                DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity, null);
                startPicker.Value = GetSpinnerRowFromPercentValue(androidCore.LoopStartValue, startPicker);
            }
        }

        private void endPicker_ValueChanged(object sender, ValueChangeEventArgs e)
        {
            if (!IsSpeedTrainerAvailable)
            {
                DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity, null);
                endPicker.Value = GetSpinnerRowFromPercentValue(androidCore.LoopEndValue, endPicker);
            }
        }

        private void stepPicker_ValueChanged(object sender, ValueChangeEventArgs e)
        {
            if (!IsSpeedTrainerAvailable)
            {
                DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity, null);
                stepPicker.Value = GetSpinnerRowFromPercentValue(androidCore.LoopStepValue, stepPicker);
            }
        }

        private void pausePicker_ValueChanged(object sender, ValueChangeEventArgs e)
        {
            if (!IsSpeedTrainerAvailable)
            {
                DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)Activity, null);
                pausePicker.Value = androidCore.LoopPauseValue;
            }
        }

        /// <summary>
        /// Read on each access rather than cached.
        /// </summary>
        private static bool IsSpeedTrainerAvailable => AvailableComponents.SPEED_TRAINER_AVAILABLE;
    }
}
