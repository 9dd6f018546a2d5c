/*
 * Builds the pitch-monitor settings dialog. A checkbox for recording during pitch monitoring
 * writes to AndroidCore and requests a matching recording state. A list shows the current sheet's
 * instruments, except the one with Id -2, through an IpmListItemAdapter. The adapter is kept so
 * that its instrument event handlers can be removed when the dialog is dismissed. The OK button
 * only closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidCommons.Core;

using AndroidX.Fragment.App;

using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;

namespace TelvaLia.Settings
{
	public class IpmSettingsDialog : DialogFragment
	{
		private IpmListItemAdapter _adapter;

		public IpmSettingsDialog() : base()
		{
		}


		public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			AndroidCore core = AndroidCore.Core;

			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
			View view = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_ipm_settings, null);
			builder.SetView(view);
			builder.SetTitle(Resource.String.setting_title_Ipm);

			CheckBox checkBox_RecordIpm = view.FindViewById<CheckBox>(Resource.Id.checkBox_RecordIpm);
			// The stored value is assigned before the handler is attached, so this initial state
			// does not fire CheckedChange or send a recording request.
			checkBox_RecordIpm.Checked = core.RecordWhileIpm;
			checkBox_RecordIpm.CheckedChange += recordWhileIpmCheckBox_CheckedChange;


			if (core.CurrentMusicSheet != null)
			{
				// A copy, so removing the Id -2 entry leaves the sheet's own collection unchanged.
				List<IInstrument> _listItems = new List<IInstrument>(core.CurrentMusicSheet.IInstruments);

				IInstrument metronome = core.CurrentMusicSheet.IInstruments.FirstOrDefault(x => (x.Id == -2));

				if (metronome != null)
				{
					_listItems.Remove(metronome);
				}

				ListView listView_IpmActive = view.FindViewById<ListView>(Resource.Id.listView_IpmActive);

				// Stored for OnDismiss; it stays null when no sheet is loaded.
				listView_IpmActive.Adapter = _adapter = new IpmListItemAdapter(Activity, _listItems);
			}

			builder.SetPositiveButton(Android.Resource.String.Ok, (System.EventHandler<Android.Content.DialogClickEventArgs>)((sender, e) =>
			{
			}));

			return builder.Create();
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			// Detaches the rows' handlers from the instruments, which outlive this dialog.
			_adapter?.RemoveParameterHandlers();
			base.OnDismiss(dialog);
		}

		private void recordWhileIpmCheckBox_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			AndroidCore.Core.RecordWhileIpm = e.IsChecked;
			// Recording is requested only while both pitch monitoring and this setting are on;
			// unchecking the box always requests false.
			AndroidCore.Core.requestRecordingState(AndroidCore.Core.PitchMonitorEnabled && AndroidCore.Core.RecordWhileIpm);
		}

	}
}
