/*
 * Feeds a ListView whose first row is a fixed title and whose other rows each show one
 * instrument's name with a checkbox for its PitchMonitor flag. Ticking a box does not change the
 * instrument directly: it asks AndroidCore to set the inverse of the current flag. The box is then
 * updated from the instrument's InstrumentParameterChanged events. Each row subscribes a handler,
 * and _handlers keeps one per instrument so that rebuilt rows replace old subscriptions and
 * RemoveParameterHandlers can detach them all.
 */
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidCommons.Core;

using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;

namespace TelvaLia.Settings
{
	public class IpmListItemAdapter : BaseAdapter<IInstrument>
	{
		List<IInstrument> _instruments;
		Activity _context;
		/// <summary>
		/// Holds the one handler currently subscribed on each instrument; the key is the instrument
		/// object itself.
		/// </summary>
		Dictionary<IInstrument, InstrumentParameterChangedDelegate> _handlers = new Dictionary<IInstrument, InstrumentParameterChangedDelegate>();

		public IpmListItemAdapter(Activity context, List<IInstrument> instruments) : base()
		{
			this._context = context;
			this._instruments = instruments;
		}
		public override long GetItemId(int position)
		{
			return position;
		}
		/// <summary>
		/// Position 0 is the title row and yields null; position 3 maps to _instruments[2].
		/// </summary>
		public override IInstrument this[int position]
		{
			get
			{
				if (position == 0)
				{
					return null;
				}
				else
				{
					return _instruments[position - 1];
				}				
			}
		}
		public override int Count
		{
			// Adds one slot for the title row, so three instruments give a Count of 4.
			get { return 1+ _instruments.Count; }
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			View row = null;

			if (position == 0)
			{
				// A new view is inflated on every call and convertView is never reused, so each
				// rebuild also creates a new checkbox and a new handler.
				row = _context.LayoutInflater.Inflate(Resource.Layout.ipmtitle, null);
			}
			else
			{
				row = _context.LayoutInflater.Inflate(Resource.Layout.ipmitem, null);

				TextView textViewItemName = row.FindViewById<TextView>(Resource.Id.textView_hlName);
				CheckBox checkboxIpmActive = row.FindViewById<CheckBox>(Resource.Id.checkBox_setIpm);

				IInstrument currentInstrument = _instruments[position - 1];

				textViewItemName.Text = currentInstrument.Name;
				checkboxIpmActive.Checked = currentInstrument.PitchMonitor;

				// The request is built from the instrument's current flag, not from the checkbox,
				// so it always asks for the inverse of what the model holds.
				checkboxIpmActive.Click += (sender, e) =>
				{
					AndroidCore.Core.requestInstrumentParameter(currentInstrument.Id, InstrumentParameters.PitchMonitor, !((bool)currentInstrument.PitchMonitor));
				};

				// Each rebuild of a row replaces the previous handler on the instrument.
				InstrumentParameterChangedDelegate previousHandler;
				if (_handlers.TryGetValue(currentInstrument, out previousHandler))
					currentInstrument.InstrumentParameterChanged -= previousHandler;
				currentInstrument.InstrumentParameterChanged += _handlers[currentInstrument] = (client, id, parameter, value, previousValue) =>
				{
					switch (parameter)
					{
						case InstrumentParameters.PitchMonitor:

							// Views must be changed on the UI thread, and the thread the event
							// arrives on is not assumed, so the update is posted.
							_context.RunOnUiThread(() =>
							{
								checkboxIpmActive.Checked = (bool)value;
							});
							break;

						case InstrumentParameters.DisabledTrack:
						case InstrumentParameters.PitchMonitorFilter:

							// For these parameters the event's value is not the pitch-monitor
							// flag, so the box is reread from the instrument's PitchMonitor
							// property.
							_context.RunOnUiThread(() =>
							{
								checkboxIpmActive.Checked = currentInstrument.PitchMonitor;
							});
							break;

						default:
							break;
					}
				};
			}

			return row;
		}

		/// <summary>
		/// Removes the handlers the rows added to the instruments; the dialog calls this when it
		/// closes.
		/// </summary>
		public void RemoveParameterHandlers()
		{
			// Unsubscribes every stored handler, then empties the map so that a second call does
			// nothing.
			foreach (var entry in _handlers)
				entry.Key.InstrumentParameterChanged -= entry.Value;
			_handlers.Clear();
		}
	}

}
