/*
 * Backs an Android list of instrument rows, each pairing a display name with a MidiInstrument
 * sound. The constructor pairs two input arrays by index. GetInstrument and UpdateInstrument read
 * and replace entries by position. GetView draws each row with the instrument name and the sound
 * name, localized through MidiResources for the current culture.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidCommons;
using AndroidCommons.Core;
using SolnoLor.Common.Enums;
using SolnoLor.Midi.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace TelvaLia.Dialogs
{
    class InstrumentListViewAdapter : ArrayAdapter<string>
    {
        private Context _context;
        private List<Instrument> _instruments = new List<Instrument>();
        /// <summary>
        /// Passes -1 as the row layout because GetView inflates its own; the values array still
        /// gives the base adapter its item count.
        /// </summary>
        public InstrumentListViewAdapter(Context context, string[] values, MidiInstrument[] sounds) : base(context, -1, values)
        {
            // Names and sounds are paired by index, so the two arrays must have equal length.
            if(values.Length != sounds.Length)
            {
                throw new Exception("List adapter needs same dimensions in both inputs");
            }

            _context = context;
            for(int i = 0; i < values.Length; i++)
            {
                _instruments.Add(new Instrument { instrumentName = values[i], midiSoundIndex = sounds[i] });
            }
        }

        public Instrument GetInstrument(int position)
        {
            if(position >= 0 && position < _instruments.Count)
            {
                return _instruments[position];
            }
            else
            {
                // An out-of-range position is logged and the first instrument is returned instead.
                Android.Util.Log.Error(nameof(InstrumentListViewAdapter), "Unable to get instrument from list");
                return _instruments[0];
            }
        }
        
        public void UpdateInstrument(int posInList, Instrument instrument)
        {
            if(posInList >= 0 && posInList < _instruments.Count)
            {
                // Only the internal list changes; NotifyDataSetChanged redraws the rows, and
                // GetView reads both name and sound from this list.
                _instruments[posInList] = instrument;
                NotifyDataSetChanged();
            }
            else
            {
                // Out-of-range positions are logged and the update is ignored.
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Android.Util.Log.Error($"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", "Unable to set sound to instrument");
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            LayoutInflater inflater = (LayoutInflater)_context.GetSystemService(Context.LayoutInflaterService);
            // A new row is inflated on every call; convertView is not reused.
            var view = inflater.Inflate(Resource.Layout.instrument_list_row_layout, parent, false);
            TextView instrumentView = view.FindViewById<TextView>(Resource.Id.instrument_list_row_instrument_textview);
            TextView soundView = view.FindViewById<TextView>(Resource.Id.instrument_list_row_sound_name_textview);

            // The culture is set on the shared resource class before each lookup, so sound names
            // follow the current app language.
            MidiResources.Culture = Localize.GetCurrentCultureInfo();
            var midiResourceManager = MidiResources.ResourceManager;
            // GetName gives null for a value that is no named MidiInstrument member; the null is
            // kept and the sound label stays empty.
            var soundName = Enum.GetName(typeof(MidiInstrument), _instruments[position].midiSoundIndex);
            soundName = soundName == null ? null : midiResourceManager.GetString(soundName, MidiResources.Culture);
            
            instrumentView.Text = _instruments[position].instrumentName;
            soundView.Text = soundName;

            return view;
        }
    }
}
