/*
 * Adapts a list of instruments for a follow settings list. The first row is a single "all" row,
 * and each later row shows one instrument with a checkbox. Clicking a checkbox asks the core to
 * toggle that instrument's Follow parameter, and an InstrumentParameterChanged handler on the
 * instrument keeps the checkbox in step. _handlers holds at most one such handler per instrument:
 * rebuilding a row replaces the old handler, and RemoveParameterHandlers detaches them all.
 */
using Android.App;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidCommons.Core;
using SolnoLor.Common.Interfaces;
using System.Collections.Generic;

namespace TelvaLia.Settings
{
    public class AptListItemAdapter : BaseAdapter<IInstrument>
    {
        private List<IInstrument> _instruments;
        private Activity _context;
        /// <summary>
        /// Maps each instrument to the handler its latest row attached, so that handler can be
        /// removed before a new one is added or when the list is torn down.
        /// </summary>
        private Dictionary<IInstrument, InstrumentParameterChangedDelegate> _handlers = new Dictionary<IInstrument, InstrumentParameterChangedDelegate>();

        public AptListItemAdapter(Activity context, List<IInstrument> instruments) : base()
        {
            _context = context;
            _instruments = instruments;
        }

        #region implemented abstract members of BaseAdapter

        public override long GetItemId(int position)
        {
            return (long)position;
        }

        public override IInstrument this[int position]
        {
            get
            {
                // Row 0 is the "all" row, which has no instrument.
                if (position == 0)
                {
                    return null;
                }
                // Row positions are shifted by one: with three instruments, rows 1 to 3 map to
                // _instruments[0] to _instruments[2].
                return _instruments[position - 1];
            }
        }

        public override int Count
        {
            get
            {
                // The extra one is the "all" row, so an empty instrument list still gives a Count
                // of 1.
                return 1 + _instruments.Count;
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View layout = null;
            // A new view is inflated on every call and convertView is not reused, so each rebuild
            // attaches fresh listeners.
            if(position == 0)
            {
                // "total follow" checkbox
                layout = _context.LayoutInflater.Inflate(Resource.Layout.apt_instruments_list_all, null);
            }
            else
            {
                // the other instruments
                layout = _context.LayoutInflater.Inflate(Resource.Layout.apt_instruments_list_item, null);
                TextView textViewApt = layout.FindViewById<TextView>(Resource.Id.apt_instruments_list_item_instrument_label);
                CheckBox checkboxAptActive = layout.FindViewById<CheckBox>(Resource.Id.apt_instruments_list_item_instrument_checkbox);
                IInstrument instrument = _instruments[position - 1];

                textViewApt.Text = instrument.Name;
                checkboxAptActive.Checked = instrument.Following;

                checkboxAptActive.Click +=
                    (sender, e) =>
                    {
                        // The click does not set Following itself; it asks the core for the
                        // inverted value, and the checkbox is corrected when the instrument raises
                        // Follow.
                        AndroidCore.Core.requestInstrumentParameter(instrument.Id, SolnoLor.Common.Enums.InstrumentParameters.Follow, !instrument.Following);
                    };

                // Each rebuild of a row replaces the previous handler on the instrument.
                InstrumentParameterChangedDelegate previousHandler;
                if (_handlers.TryGetValue(instrument, out previousHandler))
                {
                    instrument.InstrumentParameterChanged -= previousHandler;
                }
                // One expression both stores the new handler and subscribes it; the handler
                // captures this row's checkbox, so only the latest row for an instrument is
                // updated.
                instrument.InstrumentParameterChanged += _handlers[instrument] =
                (ISolnoLorPlaybackClient client, int id, SolnoLor.Common.Enums.InstrumentParameters parameter, object value, object previousValue) =>
                {
                    switch (parameter)
                    {
                        case SolnoLor.Common.Enums.InstrumentParameters.Follow:
                            {
                                // The handler may run off the UI thread, hence RunOnUiThread; for
                                // Follow, the new state arrives as a boxed bool.
                                _context.RunOnUiThread(() => { checkboxAptActive.Checked = (bool)value; });
                                break;
                            }
                        case SolnoLor.Common.Enums.InstrumentParameters.ActiveFollowFound:
                        case SolnoLor.Common.Enums.InstrumentParameters.FollowAvailable:
                            {
                                // For these parameters, value does not hold the follow state, so
                                // the checkbox re-reads instrument.Following.
                                _context.RunOnUiThread(() => { checkboxAptActive.Checked = instrument.Following; });
                                break;
                            }
                        default:
                            break;
                    }
                };
            }

            return layout;
        }
        #endregion

        /// <summary>
        /// Removes the handlers the rows added to the instruments; the dialog calls this when it
        /// closes.
        /// </summary>
        public void RemoveParameterHandlers()
        {
            foreach (var entry in _handlers)
            {
                entry.Key.InstrumentParameterChanged -= entry.Value;
            }
            // Cleared so that later GetView calls start without stale entries.
            _handlers.Clear();
        }
    }
}
