/*
 * Shows 16 expandable groups of 8 MIDI sounds and reports the picked sound back to the
 * InstrumentsDialog that opened it. OnCreate builds the grouped Instrument lists from the sound
 * index and name in the fragment arguments, and checks the matching sound. OnCreateDialog, which
 * runs after OnCreate, binds those lists to InstrumentGroupListAdapter and opens the group that
 * holds the checked sound. In the PracticeBird preset, a child tap moves the check and forwards
 * the sound at once with the row position. In other presets a tap only shows the upgrade notice.
 * OK forwards the checked sound again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidCommons;
using AndroidCommons.Core;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Parametrization;
using SolnoLor.Midi.Resources;

using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace TelvaLia.Dialogs
{
  internal class InstrumentsChooser : AndroidX.Fragment.App.DialogFragment
  {
    /// <summary>
    /// Bundle keys written by NewInstance and read back in both OnCreate and OnCreateDialog.
    /// </summary>
    public const string INSTRUMENT_ID = "INSTRUMENT_CHOOSER_ID";
    public const string INSTRUMENT_NAME = "INSTRUMENT_CHOOSER_NAME";
    internal const string TAG = "SolnoLor.InstrumentChooser";
    /// <summary>
    /// Sixteen group names times eight gives sound indexes 0 to 127. The same divisor maps a sound
    /// to its group, so index 41 lies in group 5.
    /// </summary>
    internal const int INSTRUMENTS_PER_GROUP = 8;

    private Dictionary<string, List<Instrument>> _instrumentGroupItems;
    private int _selectedInstrument;
    /// <summary>
    /// Whenever this is non-null it is cast to InstrumentsDialog, so any other object passed here
    /// fails at the cast. Null turns every report into a no-op.
    /// </summary>
    private object _caller;

    /// <summary>
    /// Index of the group expanded last; -1 means no group has been expanded yet.
    /// </summary>
    private int _previousGroup = -1;
    /// <summary>
    /// Row of the instrument in the calling dialog's list. It stays -1 under the parameterless
    /// constructor, and then _caller is also null, so nothing is reported.
    /// </summary>
    private int PosInList = -1;

    /// <summary>
    /// Only the sound index and name go into Arguments. The caller and row position live in plain
    /// fields, so they are not kept when the framework recreates the fragment.
    /// </summary>
    public static InstrumentsChooser NewInstance(int posInList, Instrument instrument, object Caller = null)
    {
      InstrumentsChooser fragment = new InstrumentsChooser(posInList);
      fragment._caller = Caller;

      Bundle arguments = new Bundle();
      arguments.PutInt(INSTRUMENT_ID, (int)instrument.midiSoundIndex);
      arguments.PutString(INSTRUMENT_NAME, instrument.instrumentName);
      fragment.Arguments = arguments;

      return fragment;
    }

    /// <summary>
    /// Android recreates fragments through a public parameterless constructor.
    /// </summary>
    public InstrumentsChooser()
    {
    }

    public InstrumentsChooser(int posInList)
    {
      PosInList = posInList;
    }

    public override Dialog OnCreateDialog(Bundle savedInstanceState)
    {
      base.OnCreateDialog(savedInstanceState);

      AndroidCore androidCore = AndroidCore.Core;

      if (androidCore.CurrentMusicSheet == null)
        return null;

      // A missing bundle or key falls back to sound 0, the same way OnCreate reads it.
      _selectedInstrument = Arguments != null ? Arguments.GetInt(INSTRUMENT_ID, 0) : 0;
      int selectedGroup = _selectedInstrument / INSTRUMENTS_PER_GROUP;

      View view = Activity.LayoutInflater.Inflate(Resource.Layout.instrument_chooser, null);

      // _instrumentGroupItems was filled in OnCreate, which runs before this method.
      InstrumentGroupListAdapter instrumentsListAdapter = new InstrumentGroupListAdapter(Activity, _instrumentGroupItems);

      ExpandableListView expandableListView = view.FindViewById<ExpandableListView>(Resource.Id.instrument_chooser_list);
      expandableListView.SetAdapter(instrumentsListAdapter);

      expandableListView.GroupExpand += (object sender, ExpandableListView.GroupExpandEventArgs e) =>
      {
        // keep only one group expanded at a time
        if (e.GroupPosition != _previousGroup)
          expandableListView.CollapseGroup(_previousGroup);

        // Recorded after the collapse so the next expansion knows which group to close.
        // SetSelectedGroup then brings the opened group's header into view.
        _previousGroup = e.GroupPosition;
        expandableListView.SetSelectedGroup(e.GroupPosition);
      };

      if (IsProVersion)
      {
        expandableListView.ChildClick += (object sender, ExpandableListView.ChildClickEventArgs evt) =>
        {
          // SetSelected clears every check, marks the tapped sound and redraws the list. The
          // caller is updated right away, before OK is pressed.
          Instrument instrument = instrumentsListAdapter.SetSelected(evt.GroupPosition, evt.ChildPosition);

          if (_caller != null)
            ((InstrumentsDialog)_caller).UpdateInstrument(PosInList, instrument);
        };
      }
      else
      {
        expandableListView.ChildClick += (object sender, ExpandableListView.ChildClickEventArgs evt) =>
        {
          // Other presets can still browse the groups, but a child tap only raises the upgrade
          // notice and leaves the check unchanged.
          DialogFactory.ShowUpgradeNoticeDialog((AppCompatActivity)this.Activity);
        };
      }

      // Opens the group that holds the preselected sound, using the group computed from the sound
      // index above.
      expandableListView.ExpandGroup(selectedGroup);

      AlertDialog.Builder alert = new AlertDialog.Builder(Activity);
      alert.SetTitle(Resource.String.dialog_instrument_chooser_title);
      alert.SetView(view);
      alert.SetPositiveButton(Android.Resource.String.Ok, (object sender, DialogClickEventArgs args) =>
      {
        // With no caller the dialog just closes. With a caller, the still-checked sound is sent,
        // which is the preselected one if nothing was tapped.
        if (_caller != null)
        {
          Instrument selected = instrumentsListAdapter.GetSelected();
          ((InstrumentsDialog)_caller).UpdateInstrument(PosInList, selected);
        }
      });
      // Back presses and outside taps do not close the dialog, so OK is the only way out.
      alert.SetCancelable(false);
      return alert.Create();
    }

    public override void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);

      // The culture is set before any resource string is read, so group and sound names come out
      // in the current language.
      MidiResources.Culture = Localize.GetCurrentCultureInfo();
      ResourceManager resourceManager = MidiResources.ResourceManager;

      string[] groupNames = new string[]
      {
        MidiResources.midi_instrument_group_piano,
        MidiResources.midi_instrument_group_chromatic_percussion,
        MidiResources.midi_instrument_group_organ,
        MidiResources.midi_instrument_group_guitar,
        MidiResources.midi_instrument_group_bass,
        MidiResources.midi_instrument_group_strings,
        MidiResources.midi_instrument_group_strings_continued,
        MidiResources.midi_instrument_group_brass,
        MidiResources.midi_instrument_group_reed,
        MidiResources.midi_instrument_group_pipe,
        MidiResources.midi_instrument_group_synth_lead,
        MidiResources.midi_instrument_group_synth_pad,
        MidiResources.midi_instrument_group_synth_effects,
        MidiResources.midi_instrument_group_ethnic,
        MidiResources.midi_instrument_group_percussive,
        MidiResources.midi_instrument_group_sound_effects
      };

      _selectedInstrument = Arguments != null ? Arguments.GetInt(INSTRUMENT_ID, 0) : 0;
      string instrumentName = Arguments != null ? Arguments.GetString(INSTRUMENT_NAME, "") : "";

      _instrumentGroupItems = new Dictionary<string, List<Instrument>>();

      // This counter keeps running across groups, so child i of group g gets index g * 8 + i; for
      // example, group 2, child 3 is 19.
      int soundIndex = 0;
      for (int groupIndex = 0; groupIndex < groupNames.Length; groupIndex++)
      {
        List<Instrument> groupInstruments = new List<Instrument>();

        for (int i = 0; i < INSTRUMENTS_PER_GROUP; i++)
        {
          // Enum.GetName returns null for an index with no defined MidiInstrument member, and the
          // name then stays null. Otherwise the member name is used as the resource key for the
          // localized text.
          string soundName = Enum.GetName(typeof(MidiInstrument), soundIndex);
          if (soundName != null)
            soundName = resourceManager.GetString(soundName, MidiResources.Culture);

          groupInstruments.Add(new Instrument
          {
            groupIndex = groupIndex,
            midiSoundName = soundName,
            midiSoundIndex = (MidiInstrument)soundIndex,
            Checked = _selectedInstrument == soundIndex,
            instrumentName = instrumentName
          });

          soundIndex++;
        }

        // Groups are keyed by display name, so two equal group names would make Add throw.
        _instrumentGroupItems.Add(groupNames[groupIndex], groupInstruments);
      }
    }

    /// <summary>
    /// True only for the PracticeBird preset; it decides which child-tap handler is attached.
    /// </summary>
    private bool IsProVersion
    {
      get { return AvailableComponents.CurrentPreset == AvailableComponents.AvailableComponentsPreset.PracticeBird; }
    }
  }

  /// <summary>
  /// Exposes the grouped Instrument dictionary to an ExpandableListView. Group positions follow the
  /// key order captured at construction. Check state lives on the shared Instrument objects, so
  /// SetSelected changes the chooser's own lists.
  /// </summary>
  internal class InstrumentGroupListAdapter : BaseExpandableListAdapter
  {
    private Context _context;
    private string[] _groupNames;
    private Dictionary<string, List<Instrument>> _listEntries;

    public InstrumentGroupListAdapter(Context context, Dictionary<string, List<Instrument>> listEntries)
    {
      _context = context;
      _listEntries = listEntries;
      // Keys are copied once, so groups added to the dictionary later are not shown.
      _groupNames = listEntries.Keys.ToArray();
    }

    public override int GroupCount
    {
      get { return _groupNames.Length; }
    }

    public override bool HasStableIds
    {
      get { return true; }
    }

    public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
    {
      return _listEntries[_groupNames[groupPosition]][childPosition];
    }

    public override long GetChildId(int groupPosition, int childPosition)
    {
      // Child ids are positions within a group, so the same id recurs in every group.
      return childPosition;
    }

    public override int GetChildrenCount(int groupPosition)
    {
      return _listEntries[_groupNames[groupPosition]].Count;
    }

    public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent)
    {
      Instrument instrument = (Instrument)GetChild(groupPosition, childPosition);

      // A recycled row is refilled in place; a row is inflated only when none is passed in.
      if (convertView == null)
      {
        LayoutInflater inflater = (LayoutInflater)_context.GetSystemService(Context.LayoutInflaterService);
        convertView = inflater.Inflate(Resource.Layout.instrument_item_row, null);
      }

      TextView soundNameView = convertView.FindViewById<TextView>(Resource.Id.instrument_item_name);
      soundNameView.Text = instrument.midiSoundName;

      CheckBox selectedCheckbox = convertView.FindViewById<CheckBox>(Resource.Id.instrument_item_checkbox);
      // The checkbox only displays state. Being non-clickable, it leaves taps to the row, which
      // raises ChildClick.
      selectedCheckbox.Clickable = false;
      selectedCheckbox.Checked = instrument.Checked;

      return convertView;
    }

    public override Java.Lang.Object GetGroup(int groupPosition)
    {
      return _groupNames[groupPosition];
    }

    public override long GetGroupId(int groupPosition)
    {
      return groupPosition;
    }

    public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
    {
      string groupName = (string)GetGroup(groupPosition);

      if (convertView == null)
      {
        LayoutInflater inflater = (LayoutInflater)_context.GetSystemService(Context.LayoutInflaterService);
        convertView = inflater.Inflate(Resource.Layout.instrument_group_row, null);
      }

      TextView groupNameView = convertView.FindViewById<TextView>(Resource.Id.instrument_group_name);
      // Group headers are bold, and the header of the group holding the checked sound uses the
      // accent colour.
      groupNameView.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Bold);

      // highlight the group holding the selected instrument
      if (_listEntries[groupName].Any(e => e.Checked))
        groupNameView.SetTextColor(new Color(ContextCompat.GetColor(_context, Resource.Color.colorAccent)));
      else
        groupNameView.SetTextColor(Color.Black);

      groupNameView.Text = groupName;

      return convertView;
    }

    public override bool IsChildSelectable(int groupPosition, int childPosition)
    {
      return true;
    }

    /// <summary>
    /// Returns the first checked entry in dictionary order, or null when no entry is checked.
    /// </summary>
    public Instrument GetSelected()
    {
      foreach (KeyValuePair<string, List<Instrument>> group in _listEntries)
      {
        foreach (Instrument instrument in group.Value)
        {
          if (instrument.Checked)
            return instrument;
        }
      }

      return null;
    }

    /// <summary>
    /// Clears the check on every entry before setting the tapped one, so at most one entry is
    /// checked. NotifyDataSetChanged then redraws the checkboxes and the group colours.
    /// </summary>
    public Instrument SetSelected(int groupPosition, int childPosition)
    {
      Instrument selected = (Instrument)GetChild(groupPosition, childPosition);

      foreach (KeyValuePair<string, List<Instrument>> group in _listEntries)
      {
        foreach (Instrument instrument in group.Value)
          instrument.Checked = false;
      }

      selected.Checked = true;
      NotifyDataSetChanged();

      return selected;
    }
  }

  /// <summary>
  /// Extends Java.Lang.Object so the adapter can return it from GetChild. Its fields are public and
  /// both dialogs read them directly.
  /// </summary>
  public class Instrument : Java.Lang.Object
  {
    public bool Checked;
    public string midiSoundName;
    public string instrumentName;
    public int groupIndex;
    public MidiInstrument midiSoundIndex;

    public Instrument()
    {
    }
  }
}
