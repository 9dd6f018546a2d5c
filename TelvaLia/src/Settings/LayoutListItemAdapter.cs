/*
 * Feeds a ListView with one row per instrument, in list order. Each row shows the name and two
 * toggle buttons for the Visible and Highlight flags. A click calls setInstrumentParameter on the
 * instrument with the inverse of its current value. The toggles are updated from the instrument's
 * InstrumentParameterChanged events. One handler per instrument is kept in _handlers, so
 * rebuilding a row swaps the old subscription and RemoveParameterHandlers can detach them all when
 * the dialog closes.
 */
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;

namespace TelvaLia.Settings
{
	public class LayoutListItemAdapter : BaseAdapter<IInstrument>
	{
		List<IInstrument> _instruments;
		Activity _context;
		/// <summary>
		/// Holds the one handler currently subscribed on each instrument, keyed by the instrument
		/// object.
		/// </summary>
		Dictionary<IInstrument, InstrumentParameterChangedDelegate> _handlers = new Dictionary<IInstrument, InstrumentParameterChangedDelegate>();

		public LayoutListItemAdapter(Activity context, List<IInstrument> instruments) : base()
		{
			this._context = context;
			this._instruments = instruments;
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		/// <summary>
		/// Positions map one to one onto the list with no title offset; a position outside the list
		/// throws from the List indexer.
		/// </summary>
		public override IInstrument this[int position]
		{
			get { return _instruments[position]; }
		}

		public override int Count
		{
			get { return _instruments.Count; }
		}


		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			IInstrument currentInstrument = _instruments[position];

			// A new row is inflated on every call and convertView is not reused, so every call
			// also adds fresh click handlers to fresh buttons.
			View row = _context.LayoutInflater.Inflate(Resource.Layout.layoutitem, null);

			TextView textViewItemName = row.FindViewById<TextView>(Resource.Id.textView_layoutelementName);
			ToggleButton buttonToggleView = row.FindViewById<ToggleButton>(Resource.Id.toggleButton_toggleInstrumentView);
			ToggleButton buttonToggleHighlight = row.FindViewById<ToggleButton>(Resource.Id.toggleButton_toggleHighlight);

			if (currentInstrument.Id < 0) // means instrument is Cursor, all-instrument highlight or BarHighlight
			{
				// The buttons are disabled, but they still get their checked state and handlers
				// below, so the row keeps showing the model's values.
				buttonToggleView.Enabled = false;
				buttonToggleHighlight.Enabled = false;
			}

			textViewItemName.Text = currentInstrument.Name;
			// Assigning Checked here does not fire Click, so showing the model state sends no
			// parameter change.
			buttonToggleView.Checked = currentInstrument.Visible;
			buttonToggleHighlight.Checked = currentInstrument.Highlight;


			buttonToggleView.Click += (sender, e) =>
			{
				// The inverse is taken from the model, not from the button, so the request always
				// flips what the instrument currently holds.
				currentInstrument.setInstrumentParameter(InstrumentParameters.Visible, !(currentInstrument.Visible));
			};

			buttonToggleHighlight.Click += (sender, e) =>
			{
				currentInstrument.setInstrumentParameter(InstrumentParameters.Highlight, !(currentInstrument.Highlight));
			};


			// Each rebuild of a row replaces the previous handler on the instrument, and values are
			// cast straight to bool.
			InstrumentParameterChangedDelegate previousHandler;
			if (_handlers.TryGetValue(currentInstrument, out previousHandler))
				currentInstrument.InstrumentParameterChanged -= previousHandler;
			currentInstrument.InstrumentParameterChanged += _handlers[currentInstrument] = (client, id, parameter, value, previousValue) =>
			{
				switch (parameter)
				{
					case InstrumentParameters.Visible:

						// Views must be changed on the UI thread, and the event's thread is not
						// assumed, so the change is posted.
						_context.RunOnUiThread(() =>
						{
							buttonToggleView.Checked = (bool)value;
						});
						break;


					case InstrumentParameters.Highlight:

						_context.RunOnUiThread(() =>
						{
							buttonToggleHighlight.Checked = (bool)value;
						});
						break;


					// Other parameter changes leave the row as it is.
					default:
						break;
				}
			};


			return row;
		}

		/// <summary>
		/// Removes the handlers added to the instruments; the dialog calls this when it closes.
		/// </summary>
		public void RemoveParameterHandlers()
		{
			// Unsubscribes each stored handler, then clears the map, so repeated calls are
			// harmless.
			foreach (var entry in _handlers)
				entry.Key.InstrumentParameterChanged -= entry.Value;
			_handlers.Clear();
		}
	}

}
