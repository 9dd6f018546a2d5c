/*
 * Builds an alert dialog whose list shows the current music sheet's instruments, except the one
 * with Id -2, through LayoutListItemAdapter. The adapter is kept in a field so that OnDismiss can
 * remove the parameter-change handlers its rows attached to the instruments.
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
	/// <summary>
	/// Dialog showing LayoutListItemAdapter for the current sheet; without a sheet the list stays
	/// empty.
	/// </summary>
	public class LayoutSettingsDialog : DialogFragment
	{
		/// <summary>
		/// Stays null when no sheet was loaded, which is why OnDismiss uses a null-conditional
		/// call.
		/// </summary>
		private LayoutListItemAdapter _adapter;

		public LayoutSettingsDialog() : base()
		{			
		}

		
		public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			AndroidCore core = AndroidCore.Core;

			AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
			View view = Activity.LayoutInflater.Inflate(Resource.Layout.layoutlist, null);
			builder.SetView(view);
			builder.SetTitle(Resource.String.menu_layout);

			if (core.CurrentMusicSheet != null)
			{
				// A copy is taken so the instrument with Id -2 can be removed without changing the
				// sheet's own list.
				List<IInstrument> _listItems = new List<IInstrument>(core.CurrentMusicSheet.IInstruments);

				IInstrument metronome = core.CurrentMusicSheet.IInstruments.FirstOrDefault(x => (x.Id == -2));

				if (metronome != null)
				{
					_listItems.Remove(metronome);
				}

				ListView listView_LayoutList = view.FindViewById<ListView>(Resource.Id.listView_LayoutList);

				listView_LayoutList.Adapter = _adapter = new LayoutListItemAdapter(Activity, _listItems);
			}


			// The OK handler does nothing, because each toggle already applies its change to the
			// instrument when clicked.
			builder.SetPositiveButton(Android.Resource.String.Ok, (System.EventHandler<Android.Content.DialogClickEventArgs>)((sender, e) =>
			{
			}));

			return builder.Create();
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			// Unhooks the row handlers so later instrument changes no longer reach this dialog's
			// views.
			_adapter?.RemoveParameterHandlers();
			base.OnDismiss(dialog);
		}
	}
}
