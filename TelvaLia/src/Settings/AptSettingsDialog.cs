/*
 * Builds an alert dialog with a custom view whose list shows the current music sheet's instruments
 * through an AptListItemAdapter, leaving out the one with Id -2. When no sheet is loaded the list
 * gets no adapter. On dismissal the adapter's parameter handlers are removed before the base
 * dismissal runs. The OK button only closes the dialog.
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
	public class AptSettingsDialog : DialogFragment
	{
		private AptListItemAdapter _adapter;

		public AptSettingsDialog() : base()
		{
		}


		public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			AndroidCore core = AndroidCore.Core;

			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
			View view = Activity.LayoutInflater.Inflate(Resource.Layout.alerttitle2, null);
			builder.SetView(view);
			builder.SetTitle(Resource.String.alert_PitchHighlight);

			if (core.CurrentMusicSheet != null)
			{
				// A copy is made so that removing an entry changes only the dialog's list, not the
				// sheet's collection.
				List<IInstrument> _listItems = new List<IInstrument>(core.CurrentMusicSheet.IInstruments);

				// FirstOrDefault yields null when no instrument has Id -2, and then nothing is
				// removed.
				IInstrument metronome = core.CurrentMusicSheet.IInstruments.FirstOrDefault(x => (x.Id == -2));

				if (metronome != null)
				{
					_listItems.Remove(metronome);
				}

				ListView listView_IpmActive = view.FindViewById<ListView>(Resource.Id.listView_IpmActive);

				// _adapter is kept for OnDismiss and stays null when no sheet is loaded, which is
				// why OnDismiss uses a null-conditional call.
				listView_IpmActive.Adapter = _adapter = new AptListItemAdapter(Activity, _listItems);
			}

			builder.SetPositiveButton(Android.Resource.String.Ok, (System.EventHandler<Android.Content.DialogClickEventArgs>)((sender, e) =>
			{
			}));

			return builder.Create();
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			_adapter?.RemoveParameterHandlers();
			base.OnDismiss(dialog);
		}
	}
}
