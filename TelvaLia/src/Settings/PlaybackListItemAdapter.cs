/*
 * Builds one row per instrument for the playback settings list, each with a mute toggle, a solo
 * toggle and a volume slider. The row controls write straight to the instrument through
 * setInstrumentParameter. An InstrumentParameterChanged handler pushes audible and solo changes
 * back onto the toggles on the UI thread. _handlers keeps one handler per instrument, so a rebuilt
 * row replaces the earlier one, and RemoveParameterHandlers detaches them all. When instrument
 * volume control is not available, the volume area is disabled and touching it shows an upgrade
 * notice.
 */
using Android.App;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidCommons.Core;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Parametrization;
using TelvaLia.Dialogs;
using System;
using System.Collections.Generic;
using AndroidX.AppCompat.App;
using SolnoLor.Common.Logging;

namespace TelvaLia.Settings
{
    public class PlaybackListItemAdapter : BaseAdapter<IInstrument>
    {
        private List<IInstrument> _instruments;
        private AppCompatActivity _context;
        /// <summary>
        /// Holds, for each instrument, the handler added by its most recent row.
        /// </summary>
        private Dictionary<IInstrument, InstrumentParameterChangedDelegate> _handlers = new Dictionary<IInstrument, InstrumentParameterChangedDelegate>();

        public PlaybackListItemAdapter(AppCompatActivity context, List<IInstrument> instruments) : base()
        {
            _context = context;
            _instruments = instruments;
        }

        #region implemented abstract members of BaseAdapter

        public override long GetItemId(int position)
        {
            return (long)position;
        }

        /// <summary>
        /// There is no header row here, so positions map directly onto _instruments.
        /// </summary>
        public override IInstrument this[int position] { get { return _instruments[position]; } }

        public override int Count { get { return _instruments.Count; } }

        /// <summary>
        /// A new row is inflated on every call and convertView is never reused; its handler replaces
        /// the one an earlier row of the instrument added.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            IInstrument instrument = _instruments[position];
            View layout = _context.LayoutInflater.Inflate(Resource.Layout.playbacksettings, null);

            TextView textViewName = layout.FindViewById<TextView>(Resource.Id.playbacksettingsname);
            ToggleButton buttonTogglePlayback = layout.FindViewById<ToggleButton>(Resource.Id.playbacksettingscontrolmute);
            ToggleButton buttonToggleSolo = layout.FindViewById<ToggleButton>(Resource.Id.playbacksettingscontrolsolo);
            SeekBar seekBarVolume = layout.FindViewById<SeekBar>(Resource.Id.playbacksettingscontrolvolume);

            // When this flag is false, the volume area is left visible but made inert.
            if (!SolnoLor.Common.Parametrization.AvailableComponents.INSTRUMENT_VOLUME_CONTROL_AVAILABLE)
            {
                //build for backing track/app version --> touch is prohibited

                LinearLayout linearLayout = layout.FindViewById<LinearLayout>(Resource.Id.playbacksettingscontrolvolume1);
                // Disables the container and every view inside it, so the slider cannot be moved.
                toggleViewEnabled(linearLayout, false);
                // Then re-enables only the container; Android calls a view's touch listener only
                // while that view is enabled, so the Touch handler below still runs while the
                // children stay disabled.
                linearLayout.Enabled = true;

                //touch to show dialog
                linearLayout.Touch += (sender, e) =>
                {
                    // Only the Up action opens the dialog, so one tap shows it once instead of
                    // once for Down and again for each Move.
                    if (e.Event.Action == MotionEventActions.Up)
                    {
                        DialogFactory.ShowUpgradeNoticeDialog(_context);
                    }
                };
            }

            textViewName.Text = instrument.Name;
            // The toggle is checked when the instrument is muted, hence Audible is negated.
            buttonTogglePlayback.Checked = !instrument.Audible;
            buttonToggleSolo.Checked = instrument.Solo;
            // Max is set before Progress so volume maps onto 0 to 100: a Volume of 0.75 gives a
            // Progress of 75.
            seekBarVolume.Max = 100;
            seekBarVolume.Progress = Convert.ToInt32(instrument.Volume * 100);

            // assign event handler to buttons
            buttonTogglePlayback.Click += (sender, e) =>
            {
                // Each click toggles from the instrument's current state, not from the button's
                // state.
                instrument.setInstrumentParameter(InstrumentParameters.Audible, !instrument.Audible);
            };
            buttonToggleSolo.Click += (sender, e) =>
            {
                instrument.setInstrumentParameter(InstrumentParameters.Solo, !instrument.Solo);
            };
            seekBarVolume.ProgressChanged += (sender, e) =>
            {
                // Maps back onto 0 to 1: a Progress of 40 sets MidiVolume to 0.4. This runs on
                // every progress change during a drag.
                instrument.setInstrumentParameter(InstrumentParameters.MidiVolume, (float)seekBarVolume.Progress / 100.0f);
            };

            // assign event handler to instrument, in place of the one an earlier row of it added
            InstrumentParameterChangedDelegate previousHandler;
            if (_handlers.TryGetValue(instrument, out previousHandler))
                instrument.InstrumentParameterChanged -= previousHandler;
            instrument.InstrumentParameterChanged += _handlers[instrument] =
                (ISolnoLorPlaybackClient client, int id, InstrumentParameters parameter, object value, object previousValue) =>
                {
                    switch (parameter)
                    {
                        case InstrumentParameters.Audible:
                            {
                                // Audible arrives as a boxed bool and is inverted for the mute
                                // toggle; the update goes through RunOnUiThread because the event
                                // may come off the UI thread.
                                _context.RunOnUiThread(() => { buttonTogglePlayback.Checked = !(bool)value; });
                                break;
                            }
                        case InstrumentParameters.Solo:
                            {
                                _context.RunOnUiThread(() => { buttonToggleSolo.Checked = (bool)value; });
                                break;
                            }
                        case InstrumentParameters.ActiveSoloFound:
                        case InstrumentParameters.SoundMaterialAvailable:
                            {
                                // For these parameters, value does not hold the audible state, so
                                // the toggle re-reads instrument.Audible.
                                _context.RunOnUiThread(() => { buttonTogglePlayback.Checked = !instrument.Audible; });
                                break;
                            }
                        default:
                            break;
                    }
                };
            return layout;
        }

        /// <summary>
        /// Walks depth first through ViewGroups, setting the same flag on every view under view.
        /// </summary>
        private void toggleViewEnabled(View view, bool enabled)
        {
            view.Enabled = enabled;

            if (view is ViewGroup)
            {
                var childView = view as ViewGroup;
                for (var i = 0; i < childView.ChildCount; i++)
                {
                    toggleViewEnabled(childView.GetChildAt(i), enabled);
                }
            }
        }
        #endregion

        /// <summary>
        /// Removes the handlers the rows added to the instruments; the dialog calls this when it
        /// closes.
        /// </summary>
        public void RemoveParameterHandlers()
        {
            foreach (var entry in _handlers)
                entry.Key.InstrumentParameterChanged -= entry.Value;
            // Emptied after detaching, so later rows start fresh.
            _handlers.Clear();
        }
    }

}
