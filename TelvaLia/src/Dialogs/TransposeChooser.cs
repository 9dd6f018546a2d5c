/*
 * Shows a checklist of notation targets for one instrument of the loaded sheet and applies
 * whichever one is tapped. The instrument is found by its position in IInstruments, both on
 * construction and, through the saved position, on restore. The list puts an entry for the
 * instrument's original notation first, followed by the entries from TransposingInstrumentsHelper.
 * Tapping a row sends the choice to AndroidCore and sets NotateFor on the instrument, which moves
 * the check. When transposing is not available, a tap only shows the upgrade notice.
 */
using System;
using Android.App;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;
using Android.Content  ;
using Android.OS ;
using AndroidCommons.Core;
using AlertDialog = Android.App.AlertDialog;
using System.Collections.Generic;
using GalmeTix.Helpers;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Parametrization;
using Android.Views;
using SolnoLor.Common.Interfaces;
using System.ComponentModel.DataAnnotations;
using SolnoLor.MusicalScore;

namespace TelvaLia.Dialogs
{
  public class TransposeChooser : AndroidX.Fragment.App.DialogFragment
  {
    public TransposeChooser()
    {
    }

    private static bool IsTransposingAvailable
    {
      get { return AvailableComponents.TRANSPOSING_AVAILABLE; }
    }

    /// <summary>
    /// Index into CurrentMusicSheet.IInstruments; it is the only state saved across recreation.
    /// </summary>
    private int currentInstrumentPosition;

    /// <summary>
    /// The concrete type is needed for NotateFor. It stays null under the parameterless constructor
    /// when no saved state is present.
    /// </summary>
    private SolnoLor.MusicalScore.Instrument currentInstrument = null;

    public TransposeChooser(int position)
    {
      this.currentInstrumentPosition = position;
      // Resolved at construction, so a sheet must be loaded and the position must be valid when
      // the fragment is created.
      this.currentInstrument = (SolnoLor.MusicalScore.Instrument)AndroidCore.Core.CurrentMusicSheet.IInstruments[position];
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      AndroidCore androidCore = AndroidCore.Core;

      if (savedInstanceState != null && androidCore.CurrentMusicSheet != null)
      {
        // The chained assignment restores the field and feeds the lookup in one step.
        int position = currentInstrumentPosition = savedInstanceState.GetInt("currentInstrumentPosition");
        currentInstrument = (SolnoLor.MusicalScore.Instrument)androidCore.CurrentMusicSheet.IInstruments[position];
      }

      // The restore lookup above is skipped when no sheet is loaded, so this check is always
      // reached.
      if (androidCore.CurrentMusicSheet == null)
        return null;

      AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

      View view = Activity.LayoutInflater.Inflate(Resource.Layout.transposing_instrument_settings, null);

      builder.SetView(view);
      builder.SetTitle(Resource.String.txt_action_transpose_transposing_voices);

      // Copies the helper's entries into a new list, so the insert below does not change what the
      // helper returned. Each tuple holds a value, a display name and a description.
      List<(TransposingInstrument, string, string)> transposingInstrumentsList = new List<(TransposingInstrument, string, string)>(TransposingInstrumentsHelper.getTransposingInstruments());

      (TransposingInstrument, string, string) originalInstrument = TransposingInstrumentsHelper.createOriginalInstrumentEntry(currentInstrument);

      // The original entry sits at position 0 and shifts the helper's entries down by one. The
      // click handler indexes this same list, so positions line up with rows.
      transposingInstrumentsList.Insert(0, originalInstrument);
      TransposingInstrumentsListAdapter instrumentsAdapter = new TransposingInstrumentsListAdapter(Activity, currentInstrument, transposingInstrumentsList);

      ListView transposingInstrumentsListView = view.FindViewById<ListView>(Resource.Id.transpose_transposing_voices_listview);

      transposingInstrumentsListView.Adapter = instrumentsAdapter;

      transposingInstrumentsListView.ItemClick += (object sender, AdapterView.ItemClickEventArgs e) =>
      {
        if (!IsTransposingAvailable)
        {
          DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)this.Activity);
          return;
        }

        TransposingInstrument selectedTransposingInstrument = transposingInstrumentsList[e.Position].Item1;

        // The request goes to AndroidCore, and NotateFor is also set locally so the adapter's
        // comparison sees the new value on the redraw below.
        androidCore.requestInstrumentParameter(currentInstrument.Id, InstrumentParameters.TransposingInstrument, selectedTransposingInstrument);
        currentInstrument.NotateFor = selectedTransposingInstrument;

        // Redrawing moves the check to the tapped row.
        instrumentsAdapter.NotifyDataSetChanged();
      };
      
      // OK only closes the dialog, because choices are already applied on tap.
      builder.SetPositiveButton(Android.Resource.String.Ok, (object sender, DialogClickEventArgs args) =>
      {
        Dismiss();
      });

      return builder.Create();
    }

    /// <summary>
    /// Only the position is saved; OnCreateDialog looks the instrument up again from it.
    /// </summary>
    public override void OnSaveInstanceState(Bundle outState)
    {
      base.OnSaveInstanceState(outState);
      if (outState != null)
      {
        // save the current position
        outState.PutInt("currentInstrumentPosition", this.currentInstrumentPosition);
      }
    }
  }

  /// <summary>
  /// Renders one row per tuple from the same list the dialog indexes. A row is checked when its
  /// value equals the instrument's current NotateFor.
  /// </summary>
  public class TransposingInstrumentsListAdapter : BaseAdapter
  {
    private Android.Content.Context context;
    private SolnoLor.MusicalScore.Instrument currentInstrument;

    private List<(TransposingInstrument, string, string)> transposingInstruments;

    public TransposingInstrumentsListAdapter(Android.Content.Context context, SolnoLor.MusicalScore.Instrument currentInstrument, List<(TransposingInstrument, string, string)> instruments)
    {
      this.context = context;
      this.currentInstrument = currentInstrument;
      this.transposingInstruments = instruments;
    }

    public override int Count
    {
      get { return transposingInstruments.Count; }
    }

    public override Java.Lang.Object GetItem(int position)
    {
      // Returns no item object; the dialog's click handler indexes the tuple list directly.
      return null;
    }

    public override long GetItemId(int position)
    {
      return position;
    }

    public override View GetView(int position, View convertView, ViewGroup parent)
    {
      LayoutInflater inflater = (LayoutInflater)context.GetSystemService(Android.Content.Context.LayoutInflaterService);

      // A new row is inflated on every call. With attachToRoot false, parent is used only for
      // layout parameters.
      View itemView = inflater.Inflate(Resource.Layout.transposeingvoices_row_view, parent, false);

      TextView selectionValue = itemView.FindViewById<TextView>(Resource.Id.transpose_transposing_voices_selection_value);

      TextView selectionName = itemView.FindViewById<TextView>(Resource.Id.transpose_transposing_voices_selection_name);

      CheckBox selectionCheckbox = (CheckBox)itemView.FindViewById(Resource.Id.transpose_transposing_voices_selection_checkbox);

      (TransposingInstrument instrumentValue, string instrumentName, string instrumentDescription) instrumentEntry = transposingInstruments[position];

      // The tuple's second item goes into the value view and the third into the name view.
      selectionValue.Text = instrumentEntry.instrumentName;

      selectionName.Text = instrumentEntry.instrumentDescription;

      selectionCheckbox.Checked = (instrumentEntry.instrumentValue == currentInstrument.NotateFor);

      return itemView;
    }

  }
}
