/*
 * Shows the playback settings as an AlertDialog wrapped around a list fed by
 * PlaybackListItemAdapter. The list puts the core's metronome first, then the current sheet's
 * instruments, with the first instrument whose Id is -2 moved to just after the metronome. When
 * there is no current sheet, the list gets no adapter. Dismissing the dialog removes the adapter's
 * instrument handlers.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidCommons.Core;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using SolnoLor.Common.Interfaces;
using TelvaLia.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvaLia.Settings
{
    public class PlaybackSettingsDialog : AndroidX.Fragment.App.DialogFragment
    {
        private PlaybackListItemAdapter _adapter;

        public PlaybackSettingsDialog() : base()
        {
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            AndroidCore core = AndroidCore.Core;

            AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity);

            View inflatedView = Activity.LayoutInflater.Inflate(Resource.Layout.playback_settings_dialog, null);
            builder.SetView(inflatedView);

            builder.SetTitle(Resource.String.settings_playback_settings);

            if (core.CurrentMusicSheet != null)
            {
                // A copy, so the reordering below leaves the sheet's own instrument collection
                // unchanged.
                List<IInstrument> instruments = new List<IInstrument>(core.CurrentMusicSheet.IInstruments);

                // the solo instrument is moved to the top
                IInstrument soloInstrument = core.CurrentMusicSheet.IInstruments.FirstOrDefault(x => x.Id == -2);
                // Only the first match is moved: [A, B, S, C] becomes [S, A, B, C], and after the
                // metronome insert it is [Metronome, S, A, B, C].
                if (soloInstrument != null)
                {
                    instruments.Remove(soloInstrument);
                    instruments.Insert(0, soloInstrument);
                }

                // metronome is still first
                instruments.Insert(0, core.Metronome);

                ListView listPlaybackSettings = inflatedView.FindViewById<ListView>(Resource.Id.playbackSettingsDialogList);
                // The host activity must be an AppCompatActivity for this cast; the adapter is
                // kept so OnDismiss can detach its handlers.
                listPlaybackSettings.Adapter = _adapter = new PlaybackListItemAdapter((AppCompatActivity)Activity, instruments);
            }

            // The handler is empty, so the OK button only closes the dialog.
            builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) =>
            {
            });

            return builder.Create();
        }

        public override void OnDismiss(Android.Content.IDialogInterface dialog)
        {
            // _adapter is null when no sheet was loaded; the handlers are removed before the base
            // dismissal runs.
            _adapter?.RemoveParameterHandlers();
            base.OnDismiss(dialog);
        }
    }
}
