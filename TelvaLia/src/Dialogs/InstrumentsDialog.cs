/*
 * Lists the loaded sheet's instruments with their MIDI sounds and lets the user change each sound
 * through InstrumentsChooser. Tapping a row opens the chooser for that row, and the chooser calls
 * UpdateInstrument back. UpdateInstrument updates the adapter and immediately pushes every row's
 * sound to AndroidCore, and OK pushes them all once more. Only the PracticeBird preset shows the
 * sheet's real sounds and sends requests; other presets show sound 0 on every row.
 */
using System;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;

using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using AndroidCommons.Core;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Parametrization;

namespace TelvaLia.Dialogs
{
  public class InstrumentsDialog : AndroidX.Fragment.App.DialogFragment
  {
    private string[] _instrumentNamesList;
    private MidiInstrument[] _soundNumberList;
    private InstrumentListViewAdapter _instrumentsAdapter;
    private AndroidCore _androidCore;

    public InstrumentsDialog()
    {
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      _androidCore = AndroidCore.Core;

      if (_androidCore.CurrentMusicSheet == null)
        return null;

      View view = Activity.LayoutInflater.Inflate(Resource.Layout.instrumentslist, null);

      // Names and sounds come from the same IInstruments sequence in the same order, so adapter
      // row i matches IInstruments[i].
      _instrumentNamesList = _androidCore.CurrentMusicSheet.IInstruments.Select(i => i.Name).ToArray();

      if (!IsProVersion)
        _soundNumberList = Enumerable.Repeat<MidiInstrument>(0, _instrumentNamesList.Length).ToArray();
      else
        _soundNumberList = _androidCore.CurrentMusicSheet.IInstruments.Select(i => i.MidiInstrumentId).ToArray();

      _instrumentsAdapter = new InstrumentListViewAdapter(Activity, _instrumentNamesList, _soundNumberList);

      ListView _listView = view.FindViewById<ListView>(Resource.Id.instruments_list_view);

      _listView.Adapter = _instrumentsAdapter;

      _listView.ItemClick += (sender, e) =>
      {
        // request opening the instrument chooser dialog
        var fragment = InstrumentsChooser.NewInstance(e.Position, _instrumentsAdapter.GetInstrument(e.Position), this);
        // The chooser gets this dialog as its caller and the tapped row as its position.
        fragment.Show(Activity.SupportFragmentManager, "instrument_chooser");
      };

      AlertDialog.Builder alert = new AlertDialog.Builder(Activity);
      alert.SetTitle(Resource.String.str_instruments);
      alert.SetView(view);
      alert.SetPositiveButton(Android.Resource.String.Ok, UpdateSoundsInAndroidCore);
      alert.SetCancelable(false);
      return alert.Create();
    }

    //Update sounds in AndroidCore after dialog has been closed successfully
    private void UpdateSoundsInAndroidCore(object sender, EventArgs args)
    {
      // Walks every instrument and sends the sound from the matching adapter row. Outside
      // PracticeBird the loop sends nothing.
      for (int iPos = 0; iPos < _androidCore.CurrentMusicSheet.IInstruments.Count; iPos++)
      {
        IInstrument instrument = _androidCore.CurrentMusicSheet.IInstruments[iPos];
        MidiInstrument soundType = _instrumentsAdapter.GetInstrument(iPos).midiSoundIndex;

        if (IsProVersion)
          _androidCore.requestInstrumentParameter(instrument.Id, InstrumentParameters.MidiSound, soundType);
      }
    }

    /// <summary>
    /// Called by InstrumentsChooser with the row it was opened for.
    /// </summary>
    public void UpdateInstrument(int posInList, Instrument instrument)
    {
      // Update the instrument object in the instrument adapter.
      _instrumentsAdapter.UpdateInstrument(posInList, instrument);
      // Directly apply the sound to avoid later syncronization problems between the adapter and IInstruments items
      UpdateSoundsInAndroidCore(null, null);
    }

    private bool IsProVersion
    {
      get { return AvailableComponents.CurrentPreset == AvailableComponents.AvailableComponentsPreset.PracticeBird; }
    }
  }
}
