/*
 * Builds and shows the app's dialogs from static methods that take the hosting AppCompatActivity.
 * Fragment-based dialogs go through the activity's SupportFragmentManager under fixed tags. The
 * mode, sorting, title-mode and add-source choosers are built with AlertDialog.Builder and paired
 * with nested listeners that turn the clicked index back into state on AndroidCore.Core or
 * AndroidCore.LibraryManager. The index a chooser preselects and the index its listener handles
 * must both follow the order of the same string array resource. The public methods and the
 * listeners' OnClick handlers catch exceptions, log them and return.
 */
using System;
using Android.Content;
using Android.OS;
using AndroidCommons.Core;

using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.PracticeSessions;
using TelvaLia.MusicSheetSearch;
using TelvaLia.Settings;
using TelvaLia.Util;
using System.Reflection;

namespace TelvaLia.Dialogs
{
    /// <summary>
    /// Stateless holder of static dialog helpers plus the listeners used by the AlertDialog
    /// choosers; nothing here keeps a reference to a shown dialog.
    /// </summary>
    public class DialogFactory
    {
        /// <summary>
        /// Request code passed to StartActivityForResult when the system document picker is used in
        /// AddSourceClickListener; the activity's result handling must compare against this same
        /// value to recognise the picked files.
        /// </summary>
        public const int PICK_MUSIC_SCORE_FILE = 345;

        /// <summary>
        /// Shows an error dialog whose neutral button ends the activity. Without a title, the
        /// exception's full type name is used, e.g. "System.InvalidOperationException". A null
        /// exception throws inside the try and is only logged.
        /// </summary>
        public static void ShowFatalErrorDialog(AndroidX.AppCompat.App.AppCompatActivity activity, System.Exception exception, string title = null)
        {
            try
            {
                ErrorDialogFragment dialg = new ErrorDialogFragment
                {
                    Message = exceptionToString(exception),
                    Title = title ?? exception.GetType().ToString(),
                    NeutralButtonClickHandler = delegate (object sender, DialogClickEventArgs args)
                    {
                        // Finishing the activity is the only action wired here, so dismissing the
                        // dialog through its neutral button always closes the screen that hosted
                        // it.
                        activity.Finish();
                    }
                };
                // All three error overloads share the "errordialog" tag, so a fragment lookup by
                // that tag can find whichever of them was shown last.
                dialg.Show(activity.SupportFragmentManager, "errordialog");
            }
            catch (System.Exception ex)
            {
                // Reflection gives the running method, so the log prefix reads like
                // "DialogFactory: ShowFatalErrorDialog" without a hand-written string; the nested
                // listeners log under their own class name instead.
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Same layout as the fatal variant, but the caller decides what the neutral button does; a
        /// null handler leaves the button without a callback from this code.
        /// </summary>
        public static void ShowErrorDialog(AndroidX.AppCompat.App.AppCompatActivity activity, System.Exception exception, 
            EventHandler<DialogClickEventArgs> clickEventHandler, string title = null)
        {
            try
            {
                ErrorDialogFragment dialg = new ErrorDialogFragment
                {
                    Message = exceptionToString(exception),
                    Title = title ?? exception.GetType().ToString(),
                    NeutralButtonClickHandler = clickEventHandler,
                };
                dialg.Show(activity.SupportFragmentManager, "errordialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Variant for errors that are not exceptions: title and message are taken verbatim. A
        /// positive button is described only when text and handler are passed; both default to
        /// null.
        /// </summary>
        public static void ShowErrorDialog(AndroidX.AppCompat.App.AppCompatActivity activity, string title, string message,
            EventHandler<DialogClickEventArgs> neutralButtonClickEventHandler = null,
            string positiveButtonText = null,
            EventHandler<DialogClickEventArgs> positiveButtonClickEventHandler = null)
        {
            try
            {
                ErrorDialogFragment fragment = new ErrorDialogFragment
                {
                    Message = message,
                    Title = title,
                    NeutralButtonClickHandler = neutralButtonClickEventHandler,
                    PositiveButtonText = positiveButtonText,
                    PositiveButtonClickHandler = positiveButtonClickEventHandler,
                };
                fragment.Show(activity.SupportFragmentManager, "errordialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Opens a single-choice list of modes with the current one preselected; finishAction is
        /// handed to the listener, which passes it to the intro dialog for the Following and
        /// pitch-monitor choices.
        /// </summary>
        public static void ShowModeDialog(AndroidX.AppCompat.App.AppCompatActivity activity, Action finishAction = null)
        {
            try
            {
                AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(activity);
                var core = AndroidCore.Core;

                builder.SetTitle(TelvaLia.Resource.String.Mode);

                // Index 0 is the fallback for any mode not named below, so an unlisted mode opens
                // the list with the first entry checked.
                int idx = 0;
                // Two modes map to three rows: Following is row 1, and Midi is split by the pitch
                // monitor flag into row 0 (off) and row 2 (on). OnModeClickListener reverses this
                // mapping.
                switch (core.Mode)
                {
                    case PsMode.Following:
                        idx = 1;
                        break;
                    case PsMode.Midi:
                        {
                            if (core.PitchMonitorEnabled)
                                idx = 2;
                            else
                                idx = 0;

                            break;
                        }
                }

                // The checked index must line up with the entries of modearray; reordering that
                // array without changing this switch and the listener would preselect and apply
                // the wrong mode.
                builder.SetSingleChoiceItems(TelvaLia.Resource.Array.modearray, idx, new OnModeClickListener(activity, finishAction));

                AndroidX.AppCompat.App.AlertDialog dialog = builder.Create();
                dialog.Show();
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Opens a single-choice list of sort orders with the library's active one checked; the
        /// choice is applied by OnSortingClickListener.
        /// </summary>
        public static void ShowSortingDialog(AndroidX.AppCompat.App.AppCompatActivity activity)
        {
            try
            {
                AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(activity);
                var lib = AndroidCore.LibraryManager;

                builder.SetTitle(TelvaLia.Resource.String.Sorting);

                // Maps Title, Composer, RecentlyOpened and Filename to rows 0 to 3 of
                // sortingarray; any other value leaves row 0 checked.
                int idx = 0;
                switch (lib.ActiveSortType)
                {
                    case SortType.Title:
                        idx = 0;
                        break;
                    case SortType.Composer:
                        idx = 1;
                        break;
                    case SortType.RecentlyOpened:
                        idx = 2;
                        break;
                    case SortType.Filename:
                        idx = 3;
                        break;
                }

                // The index passed here and the switch in OnSortingClickListener.OnClick both
                // depend on sortingarray keeping this order.
                builder.SetSingleChoiceItems(TelvaLia.Resource.Array.sortingarray, idx, new OnSortingClickListener(activity));

                AndroidX.AppCompat.App.AlertDialog dialog = builder.Create();
                dialog.Show();
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Opens a single-choice list for how library entries are titled; OnTitleModeClickListener
        /// writes the chosen value back.
        /// </summary>
        public static void ShowTitleModeDialog(AndroidX.AppCompat.App.AppCompatActivity activity)
        {
            try
            {
                AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(activity);
                var lib = AndroidCore.LibraryManager;

                builder.SetTitle(TelvaLia.Resource.String.titlemode);

                // Filename is row 0 and MusicXmlTitle row 1 of titlemodearray; an unlisted value
                // falls back to row 0.
                int idx = 0;
                switch (lib.ActiveTitleMode)
                {
                    case TitleMode.Filename:
                        idx = 0;
                        break;
                    case TitleMode.MusicXmlTitle:
                        idx = 1;
                        break;
                }

                // As with sorting, the row order of titlemodearray has to match both this switch
                // and the listener's switch.
                builder.SetSingleChoiceItems(TelvaLia.Resource.Array.titlemodearray, idx, new OnTitleModeClickListener(activity));

                AndroidX.AppCompat.App.AlertDialog dialog = builder.Create();
                dialog.Show();
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Lists the ways to add scores; unlike the other choosers it uses plain items, so no row
        /// is preselected and a tap acts at once through AddSourceClickListener.
        /// </summary>
        public static void ShowAddSourceDialog(AndroidX.AppCompat.App.AppCompatActivity activity)
        {
            try
            {
                AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(activity);
                var lib = AndroidCore.LibraryManager;
                builder.SetTitle(TelvaLia.Resource.String.addsource);

                // SetItems gives a simple item list; the listener still calls Dismiss itself after
                // starting the chosen activity.
                builder.SetItems(TelvaLia.Resource.Array.addsourcearray, new AddSourceClickListener(activity));
                AndroidX.AppCompat.App.AlertDialog dialog = builder.Create();
                dialog.Show();
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// The musicSheet argument is not read in this method; the settings fragment is created
        /// with its default constructor and shown under "playback_dialog". The sibling settings,
        /// tempo, tune, transpose and go-to-measure methods follow the same pattern with their own
        /// tags.
        /// </summary>
        public static void ShowPlaybackSettingsDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                PlaybackSettingsDialog dialog = new PlaybackSettingsDialog();
                dialog.Show(activity.SupportFragmentManager, "playback_dialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowLayoutSettingsDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                LayoutSettingsDialog dialog = new LayoutSettingsDialog();
                dialog.Show(activity.SupportFragmentManager, "layout_dialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowAptSettingsDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                AptSettingsDialog dialog = new AptSettingsDialog();
                dialog.Show(activity.SupportFragmentManager, "apt_dialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowIpmSettingsDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                IpmSettingsDialog dialog = new IpmSettingsDialog();
                dialog.Show(activity.SupportFragmentManager, "ipm_dialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Shows the result of one pitch-monitor entry in a fragment dialog.
        /// </summary>
        public static void ShowIpmResultDialog(AndroidX.AppCompat.App.AppCompatActivity activity, PsIpmResult currentEntry)
        {
            try
            {
                // The entry is handed over through a static field instead of the fragment's
                // constructor, so it must be assigned before the fragment is created; each call
                // replaces whatever an earlier call stored there.
                IpmResultDialogFragment.ipmResult = currentEntry;

                IpmResultDialogFragment dialog = new IpmResultDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "ipm_result_dialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowInstrumentSettingsDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                InstrumentsDialog dialog = new InstrumentsDialog();
                dialog.Show(activity.SupportFragmentManager, "instrument_dialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowTempoDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                TempoDialogFragment dialog = new TempoDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "tempodialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowTuneDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                TuneDialogFragment dialog = new TuneDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "tunetransposedialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowTransposeDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                TransposeDialogFragment dialog = new TransposeDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "transposedialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowGoToMeasureDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                GoToMeasureDialogFragment dialog = new GoToMeasureDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "gotomeasuredialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        public static void ShowClefChooserDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.MusicalScore.Graphical.GraphicalInstructions.GraphicalClefInstruction clef)
        {
            try
            {
                // The clef instruction is set on the fragment through an object initializer before
                // Show, so it is present when the fragment is first shown.
                ClefChooserDialogFragment dialog = new ClefChooserDialogFragment() { GraphicalClefInstruction = clef };
                dialog.Show(activity.SupportFragmentManager, "clefchooserdialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Like the other Show methods, this one logs and swallows any exception, so callers get
        /// no signal that the loop dialog did not appear.
        /// </summary>
        public static void ShowLoopDialog(AndroidX.AppCompat.App.AppCompatActivity activity, SolnoLor.Common.Interfaces.IMusicSheet musicSheet)
        {
            try
            {
                LoopDialogFragment dialog = new LoopDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "loopdialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }
        /// <summary>
        /// Shows the token dialog under the "pelledextokendialog" tag, with no arguments beyond the
        /// activity.
        /// </summary>
        public static void showPelledexTokenDialog(AndroidX.AppCompat.App.AppCompatActivity activity)
        {
            try
            {
                PelledexTokenDialogFragment dialog = new PelledexTokenDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "pelledextokendialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }
        /// <summary>
        /// Shows the about dialog; like the other fragment helpers it creates a new fragment on
        /// each call.
        /// </summary>
        public static void ShowAboutDialog(AndroidX.AppCompat.App.AppCompatActivity activity)
        {
            try
            {
                AboutDialogFragment dialog = new AboutDialogFragment();
                dialog.Show(activity.SupportFragmentManager, "aboutdialog");
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Shows the upgrade notice, optionally with a message naming the feature; the message is
        /// passed to the fragment's constructor.
        /// </summary>
        public static void ShowUpgradeNoticeDialog(AndroidX.AppCompat.App.AppCompatActivity activity, string featureTypeMessage = null)
        {
            try
            {
                UpgradeNoticeDialogFragment dialog = new UpgradeNoticeDialogFragment(featureTypeMessage);
                // Skips Show when a fragment with this tag is already registered, so repeated
                // calls don't stack several notices. The fragment is still constructed first and
                // simply discarded in that case.
                if (activity.SupportFragmentManager.FindFragmentByTag("upgradedialog") == null)
                {
                    dialog.Show(activity.SupportFragmentManager, "upgradedialog");
                }
            }
            catch (System.Exception ex)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
            }
        }

        /// <summary>
        /// Joins message and stack trace with a blank line between, e.g. a message "Timeout"
        /// becomes "Timeout", two newlines, then the trace. For an exception that was never thrown
        /// the trace is null, and concatenation turns it into an empty string.
        /// </summary>
        static string exceptionToString(System.Exception exception)
        {
            return exception.Message + System.Environment.NewLine + System.Environment.NewLine + exception.StackTrace;
        }

        /// <summary>
        /// Applies the chosen row of the mode chooser to AndroidCore.Core and, for the Following
        /// and pitch-monitor rows, may show an intro dialog that can be suppressed by a
        /// don't-show-again preference.
        /// </summary>
        internal class OnModeClickListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            AndroidX.AppCompat.App.AppCompatActivity _activity;
            /// <summary>
            /// Optional callback forwarded to the intro dialog; it is only passed on in rows 1 and
            /// 2 and is never invoked directly here.
            /// </summary>
            Action _finishAction;

            internal OnModeClickListener(AndroidX.AppCompat.App.AppCompatActivity activity, Action finishAction = null)
            {
                _activity = activity;
                _finishAction = finishAction;
            }

            /// <summary>
            /// which is the row index of modearray; indices outside 0 to 2 change nothing, and the
            /// dialog is still dismissed.
            /// </summary>
            public void OnClick(IDialogInterface dialog, int which)
            {
                try
                {
                    var core = AndroidCore.Core;
                    // Rows 0 and 1 switch the pitch monitor and recording off before changing
                    // mode, while row 2 requests Midi first and then switches them on. Within this
                    // handler, turning them on is only ever requested after Midi.
                    switch (which)
                    {
                        // Row 0 is plain Midi, the same row ShowModeDialog checks for Midi with
                        // the monitor off.
                        case 0:
                            core.requestPitchMonitor(false);
                            core.requestRecordingState(false);
                            core.requestMode(PsMode.Midi);
                            break;
                        // Row 1 selects Following; the intro text is keyed by DSA_APT, so once the
                        // user opts out it is not shown again for this mode.
                        case 1:
                            core.requestPitchMonitor(false);
                            core.requestRecordingState(false);
                            core.requestMode(PsMode.Following);
                            // The intro dialog receives finishAction, so any follow-up the caller
                            // passed to ShowModeDialog runs through that dialog rather than
                            // immediately here.
                            MessageDialog.ShowDontShowAgainDialog(_activity, _activity.GetString(TelvaLia.Resource.String.app_feature_intro),
                                _activity.GetString(TelvaLia.Resource.String.app_feature_intro_app_desc), "Ok",
                                DontShowAgainPrefKeys.DSA_APT, _activity.GetString(TelvaLia.Resource.String.application_mode),
                                _finishAction);
                            break;
                        // Row 2 is Midi with pitch monitor and recording on, matching the
                        // preselection rule in ShowModeDialog; its intro is keyed by DSA_IPM.
                        case 2:
                            core.requestMode(PsMode.Midi);
                            core.requestPitchMonitor(true);
                            core.requestRecordingState(true);

                            MessageDialog.ShowDontShowAgainDialog(_activity, _activity.GetString(TelvaLia.Resource.String.ipm_feature_intro),
                                _activity.GetString(TelvaLia.Resource.String.ipm_feature_intro_app_desc), "Ok",
                                DontShowAgainPrefKeys.DSA_IPM, _activity.GetString(TelvaLia.Resource.String.application_mode),
                                _finishAction);
                            break;
                        default:
                            break;
                    }

                    // Single-choice lists do not close themselves when a row is tapped, so the
                    // dialog is dismissed explicitly after the mode requests are made.
                    dialog.Dismiss();
                }
                catch (System.Exception ex)
                {
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
                }
            }
        }

        /// <summary>
        /// Writes the chosen sort order to the library manager; rows 0 to 3 mirror the preselection
        /// switch in ShowSortingDialog.
        /// </summary>
        internal class OnSortingClickListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            AndroidX.AppCompat.App.AppCompatActivity _activity;

            internal OnSortingClickListener(AndroidX.AppCompat.App.AppCompatActivity activity)
            {
                _activity = activity;
            }

            /// <summary>
            /// Any index outside 0 to 3 leaves ActiveSortType unchanged but still closes the
            /// dialog.
            /// </summary>
            public void OnClick(IDialogInterface dialog, int which)
            {
                try
                {
                    var lib = AndroidCore.LibraryManager;
                    switch (which)
                    {
                        case 0:
                            lib.ActiveSortType = SortType.Title;
                            break;
                        case 1:
                            lib.ActiveSortType = SortType.Composer;
                            break;
                        case 2:
                            lib.ActiveSortType = SortType.RecentlyOpened;
                            break;
                        case 3:
                            lib.ActiveSortType = SortType.Filename;
                            break;
                        default:
                            break;
                    }

                    // Needed because a single-choice list stays open after a selection.
                    dialog.Dismiss();
                }
                catch (System.Exception ex)
                {
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
                }
            }
        }

        /// <summary>
        /// Writes the chosen title mode to the library manager; only rows 0 and 1 are handled.
        /// </summary>
        internal class OnTitleModeClickListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            AndroidX.AppCompat.App.AppCompatActivity _activity;

            internal OnTitleModeClickListener(AndroidX.AppCompat.App.AppCompatActivity activity)
            {
                _activity = activity;
            }

            /// <summary>
            /// Row 0 selects Filename and row 1 MusicXmlTitle; other indices only dismiss the
            /// dialog.
            /// </summary>
            public void OnClick(IDialogInterface dialog, int which)
            {
                try
                {
                    var lib = AndroidCore.LibraryManager;
                    switch (which)
                    {
                        case 0:
                            lib.ActiveTitleMode = TitleMode.Filename;
                            break;
                        case 1:
                            lib.ActiveTitleMode = TitleMode.MusicXmlTitle;
                            break;
                        default:
                            break;
                    }

                    dialog.Dismiss();
                }
                catch (System.Exception ex)
                {
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
                }
            }
        }

        /// <summary>
        /// Handles the three add-source rows: open the in-app search screen, open a web page of
        /// score sources, or pick local files. Indices other than 0 to 2 fall through to the
        /// dismiss call.
        /// </summary>
        internal class AddSourceClickListener : Java.Lang.Object, IDialogInterfaceOnClickListener
        {
            AndroidX.AppCompat.App.AppCompatActivity _activity;

            internal AddSourceClickListener(AndroidX.AppCompat.App.AppCompatActivity activity)
            {
                _activity = activity;
            }

            public void OnClick(IDialogInterface dialog, int which)
            {
                try
                {
                    var lib = AndroidCore.LibraryManager;
                    switch (which)
                    {
                        case 0:
                            // Row 0 starts the PelledexSearch activity in the normal way; no
                            // result is expected back from it.
                            Intent schillingerSheMusIntent = new Intent(_activity, typeof(PelledexSearch));
                            _activity.StartActivity(schillingerSheMusIntent);
                            break;
                        case 1:
                            var musescoreURI = "https://www.sheetguide.example/sheet-music-sources-for-android/";
                            // The locale lookup has its own try, so if it throws the error is
                            // logged and the default page is still opened.
                            try
                            {
                                string defaultLang = Java.Util.Locale.Default.Language;
                                // Any default language whose code contains "de" switches to the
                                // German page; all others keep the default page.
                                if (defaultLang.Contains("de"))
                                    musescoreURI = "https://www.sheetguide.example/de/noten-websiten-fur-android/";
                            }
                            catch (System.Exception ex)
                            {
                                var currentMethod = MethodBase.GetCurrentMethod();
                                Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
                            }

                            // The page is opened with ACTION_VIEW, so the device chooses the app
                            // that shows it.
                            Android.Net.Uri url = Android.Net.Uri.Parse(musescoreURI);
                            Intent musescoreIntent = new Intent(Intent.ActionView, url);
                            _activity.StartActivity(musescoreIntent);
                            break;
                        case 2:

                            // From API level 29 the system document picker is used; older versions
                            // fall back to the app's own file browser.
                            if ((int)Build.VERSION.SdkInt >= 29)
                            {
                                Intent openIntent = new Intent(Intent.ActionOpenDocument);
                                openIntent.AddCategory(Intent.CategoryOpenable);
                                // Multiple selection is allowed, so the result may carry several
                                // files rather than a single URI.
                                openIntent.PutExtra(Intent.ExtraAllowMultiple, true);
                                openIntent.SetType("application/musicxml");
                                // SetType gives one primary type while EXTRA_MIME_TYPES widens the
                                // filter to the MusicXML, compressed, MIDI, plain text and generic
                                // binary types listed, so files saved with a vague type can still
                                // be chosen.
                                var mimeTypes = new[] { "application/musicxml", "application/xml", "application/mxl", "application/zip", "application/x-zip", "text/xml", "application/vnd.recordare.musicxml", "application/vnd.recordare.musicxml+xml", "audio/midi", "audio/mid", "application/x-midi", "application/x-mid", "application/midi", "application/mid", "text/plain", "application/octet-stream" };
                                openIntent.PutExtra(Intent.ExtraMimeTypes, mimeTypes);
                                // The result returns to the activity with PICK_MUSIC_SCORE_FILE as
                                // its request code.
                                _activity.StartActivityForResult(openIntent, PICK_MUSIC_SCORE_FILE);
                            }
                            else
                            {
                                // Older devices use SimpleFileBrowser inside the app instead of
                                // the system picker.
                                Intent browser = new Intent(_activity, typeof(SimpleFileBrowser));
                                // This path reports back with request code 111, not
                                // PICK_MUSIC_SCORE_FILE, so the activity has to tell the two
                                // result paths apart by code.
                                _activity.StartActivityForResult(browser, 111);
                            }

                            break;
                    }

                    // Dismisses after starting the chosen activity, including for rows this switch
                    // does not handle.
                    dialog.Dismiss();
                }
                catch (System.Exception ex)
                {
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", ex);
                }
            }
        }
    }
}
