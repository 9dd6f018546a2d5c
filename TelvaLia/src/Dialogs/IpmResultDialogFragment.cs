/*
 * Shows the result of an IPM session as an alert dialog. It displays the current sheet's title and
 * composer, the tempo, the overall score and colored percentage bars. It also offers buttons to
 * share a screenshot of the result panel and to play or share the session recording. The result
 * comes from the static ipmResult field, while sheet and recording data come from the shared
 * AndroidCore instance. OnCreateDialog builds the view and wires the three click handlers; each
 * handler catches any exception, logs it and shows a toast.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidCommons.Core;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Content.Res;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using MainCore;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.PracticeSessions;
using System;
using System.IO;
using System.Reflection;
using Color = Android.Graphics.Color;
using AlertDialog = Android.App.AlertDialog;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;

namespace TelvaLia.Dialogs
{
    public class IpmResultDialogFragment : DialogFragment
    {
        /// <summary>
        /// Static and read without a null check in OnCreateDialog, so a caller must assign it
        /// before the fragment creates its dialog; all instances share it.
        /// </summary>
        public static PsIpmResult ipmResult;
        /// <summary>
        /// The result panel that ShareButton_Click renders into an image; assigned in
        /// OnCreateDialog.
        /// </summary>
        private View shareView;

        /// <summary>
        /// Request code sent with the storage permission request.
        /// </summary>
        private const int REQUEST_READ_PERMISSION_ID = 2;

        public IpmResultDialogFragment()
        {
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            base.OnCreateDialog(savedInstanceState);

            AndroidCore coreContainer = AndroidCommons.Core.AndroidCore.Core;
            // Without a current sheet no dialog is built.
            if(coreContainer.CurrentMusicSheet == null)
            {
                return null;
            }

            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

            // Inflated without a parent; SetView makes it the dialog's custom content.
            View view = ((Activity)Activity).LayoutInflater.Inflate(Resource.Layout.ipm_result_dialog, null);
            builder.SetView(view);

            TextView titleTV = view.FindViewById<TextView>(Resource.Id.ipm_result_dialog_title);
            titleTV.Text = coreContainer.CurrentMusicSheet.TitleString;

            TextView composerTV = view.FindViewById<TextView>(Resource.Id.ipm_result_dialog_composer);
            composerTV.Text = coreContainer.CurrentMusicSheet.ComposerString;

            TextView tempoTV = view.FindViewById<TextView>(Resource.Id.ipm_result_dialog_music_tempo);
            // Example: a tempo of 96 shows as the localized label followed by "96 bpm".
            tempoTV.Text = GetString(Resource.String.ipm_result_dialog_tempo) + " " + ipmResult.Tempo.ToString() + " bpm";

            TextView totalPercentTV = view.FindViewById<TextView>(Resource.Id.ipm_result_dialog_total_score_text);
            totalPercentTV.Text = ipmResult.getOverallScore().ToString();

            ProgressBar notesHitBar = view.FindViewById<ProgressBar>(Resource.Id.ipm_result_dialog_notes_hit_progressbar);
            // Zero notes played gives 0% instead of a division by zero. Example: 45 hit of 60
            // played gives round(75.0) = 75.
            int notesHitPercent = ipmResult.NotesPlayed > 0 ? (int)System.Math.Round(100.0f * ipmResult.NotesHit / ipmResult.NotesPlayed) : 0;
            // Only the bar's color is set from the percent, using the bands in
            // getColorFromPercent.
            notesHitBar.ProgressDrawable.SetColorFilter(getColorFromPercent(notesHitPercent), PorterDuff.Mode.SrcIn);
            TextView notesHitTV = view.FindViewById<TextView>(Resource.Id.ipm_result_dialog_notes_hit_text);
            notesHitTV.Text = notesHitPercent.ToString() + "%";

            ProgressBar intonationBar = view.FindViewById<ProgressBar>(Resource.Id.ipm_result_dialog_intonation_progressbar);
            // Intonation and rhythm percents come ready from the result object and use the same
            // color bands.
            intonationBar.ProgressDrawable.SetColorFilter(getColorFromPercent(ipmResult.getIntonationPercent()), PorterDuff.Mode.SrcIn);
            TextView intonationTV = view.FindViewById<TextView>(Resource.Id.ipm_result_dialog_intonation_text);
            intonationTV.Text = ipmResult.getIntonationPercent().ToString() + "%";

            ProgressBar rhythmBar = view.FindViewById<ProgressBar>(Resource.Id.ipm_result_dialog_rhythm_progressbar);
            rhythmBar.ProgressDrawable.SetColorFilter(getColorFromPercent(ipmResult.getRhythmPercent()), PorterDuff.Mode.SrcIn);
            TextView rhythmTV = view.FindViewById<TextView>(Resource.Id.ipm_result_dialog_rhythm_text);
            rhythmTV.Text = ipmResult.getRhythmPercent().ToString() + "%";

            ProgressBar completionBar = view.FindViewById<ProgressBar>(Resource.Id.ipm_result_dialog_completion_progressbar);
            // Completion is always green, and this is the one bar whose Progress is set; for
            // example, 80 of 100 notes played gives 80.
            completionBar.ProgressDrawable.SetColorFilter(StyleManager.Green, PorterDuff.Mode.SrcIn);
            completionBar.Progress = (int)System.Math.Round(100.0f * ipmResult.NotesPlayed / ipmResult.OverallNotes);

            shareView = view.FindViewById<LinearLayout>(Resource.Id.ipm_result_dialog_shareable_try);
            Android.Widget.Button shareButton = view.FindViewById<Android.Widget.Button>(Resource.Id.ipm_result_dialog_share_button);
            shareButton.Click += ShareButton_Click;
            Drawable shareIcon = AppCompatResources.GetDrawable(Activity, Resource.Drawable.action_share_black);
            shareButton.SetCompoundDrawablesWithIntrinsicBounds(shareIcon, null, null, null);

            Android.Widget.Button playRecordingButton = view.FindViewById<Android.Widget.Button>(Resource.Id.ipm_result_dialog_play_recording_button);
            playRecordingButton.Click += playRecordingClicked;
            Drawable playIcon = AppCompatResources.GetDrawable(Activity, Resource.Drawable.ic_play_arrow_24dp);
            playRecordingButton.SetCompoundDrawablesWithIntrinsicBounds(playIcon, null, null, null);

            Android.Widget.Button shareRecordingButton = view.FindViewById<Android.Widget.Button>(Resource.Id.ipm_result_share_recording_button);
            shareRecordingButton.Click += shareRecordingClicked;
            // Reuses the share icon loaded for the result share button.
            shareRecordingButton.SetCompoundDrawablesWithIntrinsicBounds(shareIcon, null, null, null);

            RelativeLayout recordingLayout = view.FindViewById<RelativeLayout>(Resource.Id.ipm_result_recording_layout);
            // With recording off, the recording buttons are hidden, though their click handlers
            // stay attached.
            if (!coreContainer.RecordWhileIpm)
            {
                recordingLayout.Visibility = ViewStates.Gone;
            }

            // Empty handler: the button only closes the dialog.
            builder.SetNegativeButton(GetString(Resource.String.dismiss), ((sender, e) => { }));

            return builder.Create();
        }

        private void ShareButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Fixed name in the app files folder, so each share overwrites the previous image.
                string filename = "ipm_result_image.png";
                string path = System.IO.Path.Combine(AndroidCore.FilesPath, filename);

                // True when the permission is not granted on versions that still grant it, which
                // triggers the request instead of sharing.
                bool needsPermission = Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu && ContextCompat.CheckSelfPermission(Activity, Manifest.Permission.ReadExternalStorage) != (int)Permission.Granted;
                if (needsPermission)
                {
                    ActivityCompat.RequestPermissions(Activity, new string[] { Manifest.Permission.ReadExternalStorage }, REQUEST_READ_PERMISSION_ID);
                }
                else
                {
                    // Draws the panel at its current on-screen size; if it has no size yet,
                    // CreateBitmap throws and the catch below shows the error toast.
                    Bitmap shareBitmap = Bitmap.CreateBitmap(shareView.Width, shareView.Height, Bitmap.Config.Argb8888);
                    Canvas shareCanvas = new Canvas(shareBitmap);
                    shareView.Draw(shareCanvas);
                    using (var stream = new FileStream(path, FileMode.Create))
                    {
                        // PNG is lossless, so the quality value 100 has no effect.
                        shareBitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
                        stream.Flush();
                    }
                    // The bitmap is released once written; only the file is needed from here.
                    shareBitmap.Dispose();

                    // Builds a content URI through the app's FileProvider. The authority must
                    // match the provider declared for the package, and the file must lie in a path
                    // it exposes, or this call throws.
                    Android.Net.Uri uri = FileProvider.GetUriForFile(Activity, Android.App.Application.Context.PackageName + ".fileprovider", new Java.IO.File(path));

                    var intent = new Intent();
                    intent.SetAction(Intent.ActionSend);
                    intent.PutExtra(Intent.ExtraTitle, GetString(Resource.String.ipm_result_dialog_share_subject));
                    intent.PutExtra(Intent.ExtraStream, uri);
                    intent.SetType("image/png");

                    // Lets the receiving app read the URI without holding a storage permission of
                    // its own.
                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                    // The chooser lets the user pick the target app each time.
                    StartActivity(Intent.CreateChooser(intent, GetString(Resource.String.ipm_result_dialog_share_subject)));
                }

            }
            catch (System.Exception error)
            {
                // Any failure, from drawing the panel to starting the chooser, is logged as severe
                // and reported with a short toast.
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.SEVERE, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", error);
                Android.Widget.Toast errorMessage = Android.Widget.Toast.MakeText(Activity, GetString(Resource.String.ipm_result_dialog_share_error), ToastLength.Short);
                errorMessage.Show();
            }
        }

        private void playRecordingClicked(object sender, EventArgs e)
        {
            try
            {
                // Recording path kept by AndroidCore; when it is null the tap does nothing.
                string path = AndroidCore.Core.RecordingFilepath;
                if(path != null)
                {
                    var file = new Java.IO.File(path);
                    Android.Net.Uri uri = FileProvider.GetUriForFile(Android.App.Application.Context, Android.App.Application.Context.PackageName + ".fileprovider", file);
                    var intent = new Intent(Intent.ActionView);
                    // Opens the file in an external audio player through ACTION_VIEW, typed as
                    // AAC.
                    intent.SetDataAndType(uri, "audio/aac");

                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                    StartActivity(intent);
                }
            }
            catch (System.Exception error)
            {
                // Reached, for example, when no app can handle the intent or the file lies outside
                // the provider's paths.
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.SEVERE, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", error);
                Android.Widget.Toast errorMessage = Android.Widget.Toast.MakeText(Activity, "Error while opening playback app.", ToastLength.Short);
                errorMessage.Show();
            }
        }
        
        private void shareRecordingClicked(object sender, EventArgs e)
        {
            try
            {
                string path = AndroidCore.Core.RecordingFilepath;
                if (path != null)
                {
                    var file = new Java.IO.File(path);
                    Android.Net.Uri uri = FileProvider.GetUriForFile(Android.App.Application.Context, Android.App.Application.Context.PackageName + ".fileprovider", file);
                    var intent = new Intent();
                    intent.SetAction(Intent.ActionSend);
                    // Unlike the image share, this intent goes straight to StartActivity without a
                    // chooser, carrying the URI both as data and as the stream extra.
                    intent.SetDataAndType(uri, "audio/aac");
                    intent.PutExtra(Intent.ExtraTitle, "IPM Recording");
                    intent.PutExtra(Intent.ExtraStream, uri);

                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                    StartActivity(intent);
                }
            }
            catch (System.Exception error)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.SEVERE, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", error);
                Android.Widget.Toast errorMessage = Android.Widget.Toast.MakeText(Activity, GetString(Resource.String.ipm_result_dialog_share_error), ToastLength.Short);
                errorMessage.Show();
            }
        }

        private void checkStorageReadPermission()
        {
            
        }

        /// <summary>
        /// Bands: below 30 is red, 30 to 69 is orange, 70 and up is green; for example, 29 is red,
        /// 30 is orange and 70 is green.
        /// </summary>
        private Color getColorFromPercent(int percent)
        {
            if (percent < 30)
            {
                return StyleManager.Red;
            }
            else if (percent < 70)
            {
                return StyleManager.Orange;
            }
            else
            {
                return StyleManager.Green;
            }
        }
    }
}
