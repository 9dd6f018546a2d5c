/*
 * Shows the shared AndroidCore's current music sheet and drives practice playback from it.
 * OnCreate initializes the shared services, hands the sheet view to the core's display, subscribes
 * to the core's events, and then calls several handlers once so the buttons match the core's
 * current state. OnDestroy removes the same handlers. Core callbacks route view work through
 * RunOnUiThread. A one-shot timer fades out the playback controls and system bars after six
 * seconds, and most user actions restart it. For Pelledex sheets that are temporary, lack a token
 * or are past the grace period, menu actions are replaced by dialogs. Turning on following or
 * pitch monitoring asks for the record-audio permission, and the answer is handled in
 * OnRequestPermissionsResult.
 */
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;

using AndroidCommons;
using AndroidCommons.Core;
using AndroidCommons.Logging;

using Google.Android.Material.Snackbar;
using Google.Android.Material.FloatingActionButton;

using SolnoLor.Common.Parametrization;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;

using TelvaLia.Util;
using TelvaLia.Gui.Util;
using TelvaLia.Dialogs;


namespace TelvaLia
{
    /// <summary>
    /// SingleTask launch mode reuses an existing instance of this activity instead of stacking a
    /// new one. The fixed Name gives the Java class a stable name that manifests and intents can
    /// refer to.
    /// </summary>
    [Activity ( Theme = "@style/PsMainTheme", HardwareAccelerated=true, LaunchMode = LaunchMode.SingleTask, Name = "com.solnolor.SheetViewer")]
    public class SheetViewer : AppCompatActivity
        , AndroidX.AppCompat.App.ActionBar.IOnMenuVisibilityListener
    {

        /// <summary>
        /// Tag passed to Android.Util.Log.Debug calls in this class.
        /// </summary>
        private String _tag = "SheetViewer";
        /// <summary>
        /// Request code sent with the record-audio permission request and checked in
        /// OnRequestPermissionsResult. The rationale dialog's cancel button also passes it, so that
        /// a cancel takes the same denied path.
        /// </summary>
        private const int REQUEST_RECORD_AUDIO_PERMISSION_ID = 3;

        /// <summary>
        /// Spinner that busyChanged shows while the core is busy and hides afterwards.
        /// </summary>
        private ProgressBar _progressRing;
        /// <summary>
        /// Bar that counts down a loop pause; loopValueChanged shows it only while a pause
        /// animation runs.
        /// </summary>
        private ProgressBar loopPauseIndicator;
        /// <summary>
        /// The running pause animation, or null when none runs; kept so a new pause can cancel the
        /// previous one.
        /// </summary>
        private TelvaLia.Gui.Util.ProgressBarAnimation loopPauseAnim = null;
        /// <summary>
        /// Overlay over the sheet; busyChanged tints it half-transparent white while busy and
        /// clears it otherwise.
        /// </summary>
        private LinearLayout _colorableOverlay;
        /// <summary>
        /// Container of the play and reset buttons; showControls and hideControls fade its alpha.
        /// </summary>
        private FrameLayout _playControls;
        private FloatingActionButton _fab_play_pause;
        private Button _button_back_to_cursor;
        /// <summary>
        /// Set by hideControls and cleared by notesAreaTouch; it starts false, so a new activity
        /// instance shows its controls in OnCreate.
        /// </summary>
        private bool controlsHidden = false;
        /// <summary>
        /// One-shot timer that hides the controls; each restart disposes the old one and creates a
        /// new one.
        /// </summary>
        private Timer controlsVisibilityTimer;
        /// <summary>
        /// Pitch-monitor and following menu items, cached by OnPrepareOptionsMenu. They stay null
        /// until the menu has been prepared, which is why RefreshMenuModeButtons checks them first.
        /// </summary>
        private IMenuItem ipmActionButton;
        private IMenuItem aptActionButton;

        /// <summary>
        /// Last loop-marker toast, kept so the next marker message can cancel it before showing its
        /// own.
        /// </summary>
        private Toast loopMarkerToast = null;

        /// <summary>
        /// Delay in milliseconds after the last interaction before the controls hide.
        /// </summary>
        private const int controls_fade_time_ms = 6000;

        /// <summary>
        /// Shows loop tempo as a percentage and in bpm; visible only while a loop with different
        /// start and end values is active.
        /// </summary>
        private TextView label_currentTempo;
        /// <summary>
        /// Visible only for temporary sheets; lets the user keep a Pelledex preview in the library.
        /// </summary>
        private Button btnAddToLibrary;


        /// <summary>
        /// Order matters here: logging, styles, translation and the core are set up before anything
        /// uses them. SetContentView runs before the view lookups, and the display components exist
        /// before the canvas is attached. Only Java.Lang.Exception is caught; the catch shows an
        /// error dialog and logs the failure.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try 
            {
                // The logger is created only once per process; later activity instances keep the
                // existing one.
                if (SolnoLor.Common.Logging.Logger.DefaultLogger == null)
                {
                    SolnoLor.Common.Logging.Logger.DefaultLogger = new AndroidLogger("SolnoLor");
                }

                StyleManager.initializeIfNeeded(Resources);

                // Replaced on every creation, so translations resolve through the newest activity.
                SolnoLor.Common.Strings.TextTranslation.DefaultTextTranslation = new AndroidTextTranslation(this);

                // Builds the core with an audio pipeline only if it doesn't exist yet; later calls
                // reuse the same core.
                AndroidCore.InitializeAndroidCoreIfNeeded(ApplicationContext, PsComponentsFactory.CreateAudioProcessingPipeline());

                AndroidX.AppCompat.App.AppCompatDelegate.CompatVectorFromResourcesEnabled = true;

                // The up arrow leads to OnSupportNavigateUp. The title is hidden, and the menu
                // listener lets OnMenuVisibilityChanged pause the hide timer while the overflow
                // menu is open.
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.AddOnMenuVisibilityListener(this);

                var core = AndroidCore.Core;
                // After a rotation the core already holds display components, so they are created
                // only the first time.
                if (core.MusicSheetDisplay == null)
                {
                    core.CreateMusicSheetDisplayComponents();
                }

                // Must come before the FindViewById calls below; before it the activity has no
                // views to find.
                SetContentView(Resource.Layout.SheetViewer);

                // find all required views
                _progressRing = FindViewById<ProgressBar>(Resource.Id.refreshViewIndicatorProgressBar);
                _colorableOverlay = FindViewById<LinearLayout>(Resource.Id.colorableRefreshViewOverlay);

                _fab_play_pause = FindViewById<FloatingActionButton>(Resource.Id.fab_play_pause);
                _playControls = FindViewById<FrameLayout>(Resource.Id.playControls);
                label_currentTempo = FindViewById<TextView>(Resource.Id.label_currentTempo);
                loopPauseIndicator = FindViewById<ProgressBar>(Resource.Id.loopPauseIndicator);
                // Hidden until loopValueChanged reports a positive pause.
                loopPauseIndicator.Visibility = ViewStates.Gone;

                // On a fresh instance controlsHidden is false, so this always takes the show
                // branch and also restores the system bars and action bar.
                if (controlsHidden)
                {
                    hideControls();
                }
                else
                {
                    showControls();
                }

                var fab_reset = FindViewById<FloatingActionButton>(Resource.Id.fab_reset);

                // Custom canvas view from the layout; passing it to the core's display lets the
                // core draw the sheet into this activity's view.
                var notesArea = FindViewById<AndroidMusicSheetCanvasManager>(Resource.Id.notesArea);
                core.MusicSheetDisplay.SetCanvasManager(notesArea);

                // Touches on the sheet bring back hidden controls and restart the hide timer.
                notesArea.Touch += notesAreaTouch;

                // The core may raise these events from worker threads. Handlers that touch views
                // move that work onto the UI thread.
                core.MessageOccurred += messageOccurred;
                core.StateChanged += stateChanged;
                core.ModeChanged += modeChanged;
                core.PitchMonitorChanged += pitchMonitorChanged;
                core.PitchMonitorResultChanged += pitchMonitorResultChanged;

                core.LockDisplayToCursorChanged += lockDisplayToCursorChanged;
                core.LoopStateChanged += loopStateChanged;
                core.SpeedTrainerParameterChangedDelegate += loopValueChanged;
                core.BusyChanged += busyChanged;
                core.QueryRequested += queryRequested;
                core.Metronome.InstrumentParameterChanged += metronomeParameterChanged;

                // immediately sync our states with core (also need this on toggle orientation)
                busyChanged(core, core.IsBusy);
                // The same state is passed as current and previous because stateChanged uses only
                // the current one to redraw the play button.
                stateChanged(core, core.RunningState, core.RunningState);
                modeChanged(core, core.Mode, core.Mode);
                
                // When stopped, starts the core and the foreground playback service with the
                // sheet's title and composer. When running, stops both. Any other state changes
                // nothing but still restarts the hide timer.
                _fab_play_pause.Click += delegate
                {
                    switch (core.RunningState)
                    {
                        case PsState.Stopped:
                            core.start();
                            startPlaybackService(core.CurrentMusicSheet);

                            break;
                        case PsState.Running:
                            core.stop();
                            stopPlaybackService();

                            break;
                    }

                    startHideControlsTimer();
                };

                // Resets the core and keeps the controls visible for another full delay.
                fab_reset.Click += delegate
                {
                    core.reset();
                    startHideControlsTimer();
                };

                // The close icon is placed on the button's left side.
                // setButtonBackToCursorVisibility decides whether the button shows.
                _button_back_to_cursor = FindViewById<Button>(Resource.Id.button_back_to_cursor);
                Drawable crossImage = ContextCompat.GetDrawable(this, Resource.Drawable.ic_close);
                _button_back_to_cursor.SetCompoundDrawablesWithIntrinsicBounds(crossImage, null, null, null);
                _button_back_to_cursor.Click += button_back_to_cursor_Click;
                
                btnAddToLibrary = FindViewById<Button>(Resource.Id.button_add_to_library);
                // Temporary sheets get the add-to-library button plus a notice that can be
                // suppressed under the DSA_Pelledex_Preview_Mode key; saved sheets hide the
                // button.
                if (core.CurrentMusicSheet.LibrarySheet.IsTemporary) {
                    btnAddToLibrary.Visibility = ViewStates.Visible;
                    btnAddToLibrary.Click += btnAddToLibrary_Click;
                    MessageDialog.ShowDontShowAgainDialog(this,
                                                      GetString(Resource.String.DSA_Pelledex_Preview_MSG_Title),
                                                      GetString(Resource.String.DSA_Pelledex_Preview_MSG_Text),
                                                      "Ok", DontShowAgainPrefKeys.DSA_Pelledex_Preview_Mode,
                                                      GetString(Resource.String.DSA_Button_Text)
                                                      );
                }
                else
                {
                    btnAddToLibrary.Visibility = ViewStates.Gone;
                }

                // When playback instruments aren't available, a notice appears that can be
                // suppressed under its own key.
                if(!AvailableComponents.PLAYBACK_INSTRUMENTS_AVAILABLE){
                    MessageDialog.ShowDontShowAgainDialog(this,
                                                      GetString(Resource.String.DSA_Free_Version_Playback_MSG_Title),
                                                      GetString(Resource.String.DSA_Free_Version_Playback_MSG_Text),
                                                      "Ok", DontShowAgainPrefKeys.DSA_Playback_Piano_Only,
                                                      GetString(Resource.String.DSA_Button_Text)
                                                      );
                }

                // Applies the core's current lock and loop state. loopStateChanged also rebuilds
                // the menu and sets the tempo label's visibility.
                lockDisplayToCursorChanged(core, core.LockDisplayToCursor);
                loopStateChanged(core, core.Loop);

                // A saved Pelledex sheet opened with an expired membership or without a token
                // shows the expired dialog right away; the sheet still opens.
                if (
                        AndroidCore.Core.CurrentMusicSheet.LibrarySheet.Source == FileSource.Pelledex 
                        && !AndroidCore.Core.CurrentMusicSheet.LibrarySheet.IsTemporary
                    ) {
                        if(
                            PelledexSearchManager.Instance.MembershipStatus == PelledexMembershipStatus.Expired
                            || !PelledexSearchManager.Instance.hasToken()
                        ) {
                            PracticeBird.showPelledexExpiredDialog(this);
                        }

                }

            }
            catch (Java.Lang.Exception e)
            {
                // Shown to the user with the exception, then logged under the class and method
                // name taken via reflection.
                String message = "Error visualizing music sheet";
                DialogFactory.ShowErrorDialog(this, e, null, message);
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, String.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), message, e);
            }
        }

        /// <summary>
        /// Checks run in this order: past the grace period leads to the expired dialog; no token
        /// leads to the token dialog. Otherwise the button text changes, the download is counted
        /// against the sheet's URL, and the sheet limit is checked only if counting succeeded,
        /// because &amp;&amp; stops early. On success the sheet is marked permanent and saved, the
        /// button is hidden and a toast confirms it. Otherwise the button shows the failure text.
        /// </summary>
        async void btnAddToLibrary_Click(object sender, EventArgs e)
        {
            if (PelledexSearchManager.Instance.GracePeriodOver)
            {
                PracticeBird.showPelledexExpiredDialog(this);

            }
            else
            {

                if (PelledexSearchManager.Instance.hasToken())
                {
                    FindViewById<TextView>(Resource.Id.button_add_to_library).Text = GetString(Resource.String.PelledexLibAdd_As_Session);
                    var countSucceed = PelledexSearchManager.Instance.countDownload(AndroidCore.Core.CurrentMusicSheet.LibrarySheet.DownloadUrl);
                    if (countSucceed && !AndroidCore.LibraryManager.checkSheetLimitReached())
                    {
                        // Clearing IsTemporary here is what later lets OnOptionsItemSelected allow
                        // the menu actions for this sheet, provided a token is present and the
                        // grace period isn't over.
                        AndroidCore.Core.CurrentLibrarySheet.IsTemporary = false;
                        AndroidCore.LibraryManager.updateAndSaveSheetParameterInLib(AndroidCore.Core.CurrentLibrarySheet);

                        FindViewById<Button>(Resource.Id.button_add_to_library).Visibility = ViewStates.Gone;
                        Toast.MakeText(this, GetString(Resource.String.PelledexLibAdd_Success), ToastLength.Long).Show();
                        FindViewById<TextView>(Resource.Id.button_add_to_library).Text = GetString(Resource.String.PelledexLibAdd_As_Session_Failed);
                    }
                    else
                    {
                        FindViewById<TextView>(Resource.Id.button_add_to_library).Text = GetString(Resource.String.PelledexLibAdd_As_Session_Failed);
                    }
                }
                else
                {
                    DialogFactory.showPelledexTokenDialog(this);
                }
            }
        }

        /// <summary>
        /// Asks the core to follow the cursor again; lockDisplayToCursorChanged then recomputes the
        /// button's visibility.
        /// </summary>
        void button_back_to_cursor_Click(object sender, EventArgs e)
        {
            AndroidCore.Core.requestLockDisplayToCursor(true);
            startHideControlsTimer();
        }

        /// <summary>
        /// Only finger-down events count. Each one restarts the hide timer. If the controls were
        /// hidden, the touch reveals them and is marked handled, so that tap only uncovers the
        /// controls. If they were visible, single and double touch are re-enabled in the core after
        /// hideControls disabled them.
        /// </summary>
        void notesAreaTouch(object sender, View.TouchEventArgs e)
        {
            if (e.Event.Action == MotionEventActions.Down)
            {
                startHideControlsTimer();

                if (controlsHidden)
                {
                    controlsHidden = false;
                    showControls();
                    e.Handled = true;
                }
                else
                {
                    AndroidCore.Core.singleTouchDisable(false);
                    AndroidCore.Core.doubleTouchDisable(false);
                }
            }
        }

        /// <summary>
        /// Keeps the screen on while the activity is visible; OnStop clears the flag. The hide
        /// timer restarts each time the activity comes back into view.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            try
            {
                if (Window != null)
                {
                    Window.AddFlags(WindowManagerFlags.KeepScreenOn);
                }

                startHideControlsTimer();
            }
            catch (Java.Lang.Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, String.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), "Failed SheetViewer.OnCreate window commands", e);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// Runs off the UI thread: waits up to 100 ms on a handle that nothing signals, which works
        /// as a short delay, then asks the core to redraw the sheet with false.
        /// </summary>
        protected override void OnRestart()
        {
            base.OnRestart();
            var t = new Task(() => { EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.AutoReset); handle.WaitOne(100); AndroidCore.Core.redrawGraphicalMusicSheet(false); });
            t.Start();
        }

        protected override void OnStop()
        {
            base.OnStop();
            try
            {
                if (Window != null)
                {
                    // Removes the keep-screen-on flag that OnStart set, so the screen can turn off
                    // once the activity is hidden.
                    Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                }
            }
            catch (System.Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, String.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), e);
            }
        }

        /// <summary>
        /// On a rotation IsChangingConfigurations is true, so the service keeps running and the
        /// sheet stays open for the new instance. On a real exit the service is stopped if running
        /// and the sheet is closed. Every handler added in OnCreate is removed, so the longer-lived
        /// core no longer calls into this destroyed instance.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            try
            {
                var core = AndroidCore.Core;
                if (!IsChangingConfigurations)
                {
                    if (PlaybackService.isRunning)
                    {
                        stopPlaybackService();
                    }
                    core.closeLibrarySheet();
                }

                // This list must stay in step with the subscriptions in OnCreate; a missed line
                // leaves the core calling handlers on a dead activity.
                core.MessageOccurred -= messageOccurred;
                core.StateChanged -= stateChanged;
                core.ModeChanged -= modeChanged;
                core.PitchMonitorChanged -= pitchMonitorChanged;
                core.PitchMonitorResultChanged -= pitchMonitorResultChanged;

                core.LockDisplayToCursorChanged -= lockDisplayToCursorChanged;
                core.LoopStateChanged -= loopStateChanged;
                core.SpeedTrainerParameterChangedDelegate -= loopValueChanged;
                core.BusyChanged -= busyChanged;
                core.QueryRequested -= queryRequested;
                core.Metronome.InstrumentParameterChanged -= metronomeParameterChanged;

                // Matches the AddOnMenuVisibilityListener call in OnCreate.
                SupportActionBar.RemoveOnMenuVisibilityListener(this);
            }
            catch (Java.Lang.Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, String.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), e);
            }
        }


        /*
         * Menu Actions
         */ 

        /** Handle visibility of overflow menu on/off to stop/restart control hide timer **/
        public void OnMenuVisibilityChanged(bool isVisible)
        {
            // While the overflow menu is open the timer is disposed, so the controls can't fade
            // under the menu. Closing the menu starts a fresh full delay.
            if (isVisible)
            {
                if (controlsVisibilityTimer!=null)
                {
                    controlsVisibilityTimer.Dispose();
                }
            }
            else
            {
                startHideControlsTimer();
            }
        }


        /// <summary>
        /// Builds the menu from the sheet_viewer_menu resource; OnPrepareOptionsMenu sets its
        /// checked and tint states.
        /// </summary>
        public override bool OnCreateOptionsMenu (IMenu menu)
        {
            MenuInflater inflater = MenuInflater;
            inflater.Inflate (Resource.Menu.sheet_viewer_menu, menu);
            return true;
        }

        /// <summary>
        /// Runs before the menu shows and again after each InvalidateOptionsMenu. Returning false
        /// when the metronome or loop item is missing keeps the menu from being shown. It also
        /// caches the following and pitch-monitor items for RefreshMenuModeButtons and tints all
        /// four items from the core's state.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            var metronomeButton = menu.FindItem(Resource.Id.action_toggle_metronome);
            var loopButton = menu.FindItem(Resource.Id.action_toggle_loop);
            if (metronomeButton == null || loopButton == null)
            {
                return false;
            }

            aptActionButton = menu.FindItem(Resource.Id.action_toggle_apt);
            ipmActionButton = menu.FindItem(Resource.Id.action_toggle_ipm);

            var core = AndroidCore.Core;
            setIconActiveState(metronomeButton, core.Metronome.Audible);
            setIconActiveState(loopButton, core.Loop);

            RefreshMenuModeButtons(core.Mode);
            return true;
        }
        /// <summary>
        /// Reads pitch-monitor state on the calling thread and treats following as active only in
        /// PsMode.Following. The tinting is posted to the UI thread because modeChanged can arrive
        /// from a worker thread. Before the menu has been prepared it logs and returns without
        /// doing anything.
        /// </summary>
        private void RefreshMenuModeButtons(PsMode currentmode) {
            var core = AndroidCore.Core;
            var pitchMonitorEnabled = core.PitchMonitorEnabled;

            if (ipmActionButton == null || aptActionButton == null)
            {
                Android.Util.Log.Debug(_tag, "MenuAction buttons ipm and apt are still null, this happens during creation");
                return;
            }

            var aptEnabled = currentmode == PsMode.Following;

            RunOnUiThread(() =>
            {
                setIconActiveState(ipmActionButton, pitchMonitorEnabled);
                setIconActiveState(aptActionButton, aptEnabled);
            });
        }

        /// <summary>
        /// Disposing the timer after Finish keeps its callback from hiding controls on a finishing
        /// activity.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            Finish();
            if (controlsVisibilityTimer != null)
            {
                controlsVisibilityTimer.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Finishes directly instead of calling the base back handling, and disposes the timer for
        /// the same reason as the up button.
        /// </summary>
        public override void OnBackPressed()
        {
            Finish();
            if (controlsVisibilityTimer != null)
            {
                controlsVisibilityTimer.Dispose();
            }
        }


        /// <summary>
        /// All Menu Actions
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            startHideControlsTimer(); //every action restarts the hide controls timer
            var core = AndroidCore.Core;
            // Gate for Pelledex sheets: if there is no token, the sheet is temporary or the grace
            // period is over, every listed action is consumed. The dialog is chosen in this order:
            // expired dialog first, then token dialog, then an info message. Example: a temporary
            // sheet with a token inside the grace period gets the PelledexLibAdd_Alert text.
            if (AndroidCore.Core.CurrentMusicSheet.LibrarySheet.Source == FileSource.Pelledex)
            {
                if (
                    !PelledexSearchManager.Instance.hasToken() ||
                    core.CurrentMusicSheet.LibrarySheet.IsTemporary || 
                    PelledexSearchManager.Instance.GracePeriodOver
                ) {
                    switch (item.ItemId)
                    {
                        case Resource.Id.action_toggle_apt:
                        case Resource.Id.action_toggle_ipm:
                        case Resource.Id.action_toggle_loop:
                        case Resource.Id.action_toggle_metronome:
                        case Resource.Id.action_apt_settings:
                        case Resource.Id.action_ipm_settings:
                        case Resource.Id.action_choose_mode:
                        case Resource.Id.action_modify_instument:
                        case Resource.Id.action_modify_playback:
                        case Resource.Id.action_modify_layout:
                        case Resource.Id.action_modify_tempo:
                        case Resource.Id.action_modify_tune:
                        case Resource.Id.action_modify_transpose:
                        case Resource.Id.action_goto:
                        case Resource.Id.action_set_loops:
                            if (PelledexSearchManager.Instance.GracePeriodOver)
                            {
                                PracticeBird.showPelledexExpiredDialog(this);
                            }
                            else if (!PelledexSearchManager.Instance.hasToken())
                            {
                                DialogFactory.showPelledexTokenDialog(this);
                            }
                            else
                            {
                                // Raised through the core's MessageOccurred with the Default
                                // topic, so this activity's messageOccurred handler shows it as an
                                // "Info" dialog.
                                core.MessageOccurred(MessageBoxType.Info, GetString(Resource.String.PelledexLibAdd_Alert), MessageBoxTopic.Default, null);
                            }
                            return true;
                    }
                }
            }
            if (item.ItemId == Resource.Id.action_choose_mode)
            {
                // RequestRecordPermission goes to the dialog as a callback, so a mode that needs
                // the microphone can ask for permission.
                DialogFactory.ShowModeDialog(this, RequestRecordPermission);

                return true;
            }

            else if (item.ItemId == Resource.Id.action_modify_playback)
            {
                DialogFactory.ShowPlaybackSettingsDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_modify_layout)
            {
                DialogFactory.ShowLayoutSettingsDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_apt_settings)
            {
                DialogFactory.ShowAptSettingsDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_ipm_settings)
            {
                DialogFactory.ShowIpmSettingsDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_modify_instument)
            {
                DialogFactory.ShowInstrumentSettingsDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_toggle_metronome)
            {
                // The new value is the inverse of the current Audible flag. It goes to the
                // metronome and to the icon tint, and metronomeParameterChanged then rebuilds the
                // menu.
                var muted = !core.Metronome.Audible;
                core.Metronome.setInstrumentParameter(InstrumentParameters.Audible, muted);
                setIconActiveState(item, muted);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_toggle_loop)
            {
                // Requests the opposite of the current loop flag and tints the icon right away.
                // loopStateChanged later rebuilds the menu from the core's actual state.
                var loop = !core.Loop;
                core.requestLoop(loop);
                setIconActiveState(item, loop);

                if (loop)
                {
                    // Shown only when looping is turned on; it can be suppressed under the
                    // DSA_LOOP key.
                    MessageDialog.ShowDontShowAgainDialog(this,
                                                      GetString(Resource.String.DSA_Pocket_Conductor_Limits_Title),
                                                      GetString(Resource.String.DSA_Pocket_Conductor_Limits_Text),
                                                      "Ok", DontShowAgainPrefKeys.DSA_LOOP,
                                                      GetString(Resource.String.DSA_Pocket_Conductor_Button_Text)
                                                      );
                }

                return true;
            }

            else if (item.ItemId == Resource.Id.action_toggle_apt)
            {
                PerformSetModeApt();
                return true;
            }

            else if (item.ItemId == Resource.Id.action_toggle_ipm)
            {
                PerformSetModeIpm();
                return true;
            }

            else if (item.ItemId == Resource.Id.action_modify_tempo)
            {
                DialogFactory.ShowTempoDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_modify_tune)
            {
                DialogFactory.ShowTuneDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_modify_transpose)
            {
                DialogFactory.ShowTransposeDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_goto)
            {
                DialogFactory.ShowGoToMeasureDialog(this, core.CurrentMusicSheet);
                return true;
            }

            else if (item.ItemId == Resource.Id.action_set_loops)
            {
                DialogFactory.ShowLoopDialog(this, core.CurrentMusicSheet);
                return true;
            }

            // Ids not handled above, such as the home arrow, fall through to the base
            // implementation.
            return base.OnOptionsItemSelected(item);
        }


        /// <summary>
        /// Flips pitch monitoring. Turning it on shows a notice whose button requests the
        /// microphone permission and switches the core to Midi mode, the opposite of what
        /// PerformSetModeApt does to pitch monitoring. Pitch monitoring and recording are then set
        /// to the same new value, so turning it off also stops recording.
        /// </summary>
        private void PerformSetModeIpm()
        {
            var core = AndroidCore.Core;

            //Get new state of IPM
            var pitchMonitorEnabled = !core.PitchMonitorEnabled;
            //Get current state of mode
            var currentmode = core.Mode;

            if (pitchMonitorEnabled)
            {
                MessageDialog.ShowDontShowAgainDialog(this,
                                                      GetString(Resource.String.DSA_IPM_Permission_MSG_Title),
                                                      GetString(Resource.String.DSA_IPM_Permission_MSG_Text),
                                                      "Ok", DontShowAgainPrefKeys.DSA_IPM,
                                                      GetString(Resource.String.DSA_Button_Text),
                                                      () => RequestRecordPermission()
                                                      );
                core.requestMode(PsMode.Midi);
            }

            core.requestPitchMonitor(pitchMonitorEnabled);
            core.requestRecordingState(pitchMonitorEnabled);
        }

        /// <summary>
        /// Following switches back to Midi. Any other mode switches to Following, turns off pitch
        /// monitoring and recording, and shows a notice whose button requests the microphone
        /// permission.
        /// </summary>
        private void PerformSetModeApt()
        {
            var core = AndroidCore.Core;
            var currentmode = core.Mode;

            if (currentmode == PsMode.Following)
            {
                core.requestMode (PsMode.Midi);
            }
            else
            {
                core.requestMode (PsMode.Following);

                core.requestPitchMonitor(false);
                core.requestRecordingState (false);

                MessageDialog.ShowDontShowAgainDialog(this,
                                                      GetString(Resource.String.DSA_APT_Permission_MSG_Title),
                                                      GetString(Resource.String.DSA_APT_Permission_MSG_Text),
                                                      "Ok", DontShowAgainPrefKeys.DSA_APT,
                                                      GetString(Resource.String.DSA_Button_Text),
                                                      () => RequestRecordPermission()
                                                      );
            }
        }

        /// <summary>
        /// Called after user clicked on allow/disallow record_audio permission
        /// In case result is positive request audio input from core
        /// </summary>
        /// <param name="requestCode"></param>
        /// <param name="permissions"></param>
        /// <param name="grantResults"></param>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // Refactored from https://developer.android.com/training/permissions/requesting.html#java
            if (requestCode == REQUEST_RECORD_AUDIO_PERMISSION_ID)
            {
                // Check if the only required permission has been granted
                if (grantResults.Length == 1 && grantResults[0] == Permission.Granted)
                {
                    //Start recording
                    AndroidCore.Core.requestAudioInput("");
                }
                else
                {
                    // Denied or dismissed: a snackbar on sayHelloLayout explains it, then pitch
                    // monitoring is turned off and the core returns to Midi. The rationale
                    // dialog's cancel button passes an empty grant array, which fails the length
                    // check and lands here.
                    Android.Views.View view = FindViewById(Resource.Id.sayHelloLayout);
                    Snackbar.Make(view, Resource.String.warning_permission_denied, Snackbar.LengthLong).Show();

                    AndroidCore.Core.requestPitchMonitor(false);
                    AndroidCore.Core.requestMode(PsMode.Midi);
                }
            }
            else
            {
                // Request codes other than the audio one are left to the base class.
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }

        /// <summary>
        /// Visualize activation/deactivation for menu entries that serve as toggles or radio selections 
        /// </summary>
        /// <param name="item"></param>
        /// <param name="isActive"></param>
        private void setIconActiveState(IMenuItem item, bool isActive)
        {
            // Sets the checked state, then tints the icon with the accent color when active and
            // material_blue when not. ContextCompat.GetColor turns the resource id into a color
            // value. Items without an icon keep only the checked state.
            item.SetChecked(isActive);
            var iconDrawable = item.Icon;

            if (iconDrawable != null) //happens sometimes in countdown mode
            {
                var accentColor = Resource.Color.material_blue;
                if (isActive)
                {
                    accentColor = Resource.Color.accent;
                }
                DrawableCompat.SetTint(iconDrawable, ContextCompat.GetColor(this, accentColor));
            }
        }
        
        /// <summary>
        /// Callback when IPM changes. Refreshes IPM menu button
        /// </summary>
        /// <param name="client"></param>
        /// <param name="pitchMonitorActive"></param>
        private void pitchMonitorChanged(ISolnoLorPlaybackClient client, bool pitchMonitorActive)
        {
            //Need to inform core
            stateChanged(AndroidCore.Core, AndroidCore.Core.RunningState, AndroidCore.Core.RunningState);

            //Update toggle of ipm
            RunOnUiThread(() =>
            {
                // Posted to the UI thread; earlier in this method, stateChanged redraws the play
                // button, because listening depends on pitch monitoring.
                setIconActiveState(ipmActionButton, pitchMonitorActive);
            });
        }

        /// <summary>
        /// Callback when a new IPM result
        /// We open a dialog for immediate user feedback
        /// </summary>
        private void pitchMonitorResultChanged(PsIpmResult currentEntry)
        {
            // Each new pitch-monitor result opens a dialog on the UI thread.
            RunOnUiThread(() =>
            {
                DialogFactory.ShowIpmResultDialog(this, currentEntry);
            });
        }

        /// <summary>
        /// Callback when mode changes. Refreshes display and settings menu button
        /// </summary>
        /// <param name="client"></param>
        /// <param name="currentmode"></param>
        /// <param name="previousmode"></param>
        private void modeChanged(ISolnoLorPlaybackClient client, PsMode currentmode, PsMode previousmode)
        {
            //Need to inform core
            stateChanged(AndroidCore.Core, AndroidCore.Core.RunningState, AndroidCore.Core.RunningState);
            // After stateChanged has refreshed the play button, the following and pitch-monitor
            // menu icons are updated for the new mode.
            RefreshMenuModeButtons(currentmode);
        }


        /// <summary>
        /// Callback for loop tag position changes, informs user in Android Toast.
        /// Used instead of MessageBox in SheetViewer
        /// </summary>
        /// <param name="tag"></param>
        private void loopTagPositionChanged(LoopTagType tag)
        {
            RunOnUiThread(() =>
            {
                // A new marker message first cancels the previous toast. StartTag shows the
                // relocation toast and keeps it for later cancelling. EndTag only drops the
                // reference. Any other tag just cancels.
                if (loopMarkerToast != null)
                {
                    loopMarkerToast.Cancel();
                }
                if (tag == LoopTagType.StartTag)
                {
                    loopMarkerToast = Toast.MakeText(this, Resource.String.msg_warning_tagsRelocated, ToastLength.Long);
                    loopMarkerToast.Show();
                }
                if(tag==LoopTagType.EndTag){
                    loopMarkerToast = null;
                }
            });
        }

        /// <summary>
        /// Callback when state changes. Refreshes state of play/pause button.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="currentPlaybackState"></param>
        /// <param name="previousPlaybackState"></param>
        private void stateChanged(ISolnoLorPlaybackClient client, PsState currentPlaybackState, PsState previousPlaybackState)
        {
            // Listening means following mode or pitch monitoring, read on the calling thread.
            // Example: Stopped while following shows the listen icon with accent tint; Running
            // while following shows the pause icon with orange tint. Running while not listening
            // shows the pause icon and leaves the tint as it was. States other than Stopped and
            // Running leave the button unchanged but still update the back-to-cursor button.
            var isListening = AndroidCore.Core.Mode == PsMode.Following || AndroidCore.Core.PitchMonitorEnabled;
            RunOnUiThread(() =>
            {
                switch (currentPlaybackState)
                {
                    case PsState.Stopped:
                        int notactive = Resource.Drawable.ic_play_arrow_white_48dp;

                        if (isListening)
                        {
                            notactive = Resource.Drawable.ic_listen_white_48dp;
                        }

                        _fab_play_pause.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(StyleManager.Accent);
                        _fab_play_pause.SetImageDrawable(ContextCompat.GetDrawable(this, notactive));
                        break;
                    case PsState.Running:
                        if (isListening)
                        {
                            _fab_play_pause.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(StyleManager.Orange);
                        }
                        _fab_play_pause.SetImageDrawable(ContextCompat.GetDrawable(this, Resource.Drawable.ic_pause_white_48dp));
                        break;
                }

                // Runs for every state, because the back-to-cursor button is shown only while
                // running.
                setButtonBackToCursorVisibility();
            });
        }


        /// <summary>
        /// Callback for changes in lockDisplayToCursor. Refreshes the visibility of the back-to-cursor button
        /// </summary>
        /// <param name="client"></param>
        /// <param name="locked"></param>
        void lockDisplayToCursorChanged(ISolnoLorPlaybackClient client, bool locked)
        {
            RunOnUiThread(() =>
            {
                
                // Lock changes affect only the back-to-cursor button, so that is all this handler
                // updates.
                setButtonBackToCursorVisibility();
                
            });
        }

        void setButtonBackToCursorVisibility()
        {
            // Visible only while the core is running and the display isn't locked to the cursor,
            // for example after the user scrolled away during playback. The null check matters
            // because OnCreate calls stateChanged on the UI thread, where RunOnUiThread runs at
            // once, before this button has been looked up.
            var visible = !AndroidCore.Core.LockDisplayToCursor && AndroidCore.Core.RunningState == PsState.Running;
            if (_button_back_to_cursor != null)
                _button_back_to_cursor.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }


        void loopStateChanged(ISolnoLorPlaybackClient client, bool loopActive)
        {
            RunOnUiThread(() =>
            {
                // update existence of loop tags in menu
                InvalidateOptionsMenu();

                // Shows or hides the tempo label together with the loop.
                updateCurrentTempoLabelVisibility(loopActive);
            });
        }


        void updateCurrentTempoLabelVisibility(Boolean loopActive)
        {
            // update current tempo display visisbility
            label_currentTempo.Visibility = (loopActive && AndroidCore.Core.LoopStartValue != AndroidCore.Core.LoopEndValue) ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Reads the loop flag again rather than relying on the parameters. pause is in seconds and
        /// becomes the animation length in milliseconds, while the bar goes from 0 to 1000.
        /// Example: orig 120, ratio 0.75 and pause 2 give a two-second bar and the label "Tempo
        /// 75%" over "90/120 bpm". Math.Round rounds halves to even.
        /// </summary>
        void loopValueChanged(float orig, float ratio, int pause)
        {
            RunOnUiThread(() =>
            {
                try /*Until Exception are handled inside AbstractCoreContainer*/
                {
                    var loop = ((SolnoLor.Common.Interfaces.ISolnoLorPlaybackClient)AndroidCore.Core).Loop;
                    updateCurrentTempoLabelVisibility(loop);

                    if (loop)
                    {
                        if(pause>0){
                            // Any running pause animation is cancelled first, so back-to-back
                            // pauses restart the bar from zero.
                            if(loopPauseAnim!=null){
                                loopPauseAnim.Cancel();
                            }
                            loopPauseIndicator.Progress = 0 ;
                            loopPauseIndicator.Visibility = ViewStates.Visible;

                            loopPauseAnim = new ProgressBarAnimation( 
                                loopPauseIndicator, 0, 1000 );
                            
                            loopPauseAnim.Duration = pause*1000;
                            // When the animation ends, the bar is hidden and the field is cleared,
                            // so the next call finds no animation to cancel.
                            loopPauseAnim.AnimationEnd += delegate
                            {
                                loopPauseIndicator.ClearAnimation();
                                loopPauseIndicator.Visibility = ViewStates.Gone;
                                loopPauseAnim = null;
                            };
                            loopPauseIndicator.StartAnimation(loopPauseAnim);
                        }
                        else
                        {
                            // A zero or negative pause hides the bar and cancels any animation
                            // still running.
                            loopPauseIndicator.Visibility = ViewStates.Gone;
                            if (loopPauseAnim != null)
                            {
                                loopPauseAnim.Cancel();
                            }
                        }

                        label_currentTempo.Text = "Tempo " + Math.Round((ratio * 100)).ToString() + "%\n"
                            + Math.Round(orig * ratio).ToString() + "/" + Math.Round(orig).ToString() + " bpm";

                        label_currentTempo.SetBackgroundColor(Color.White); // just to give the number more perceptual weight
                    }
                }
                catch (Java.Lang.Exception e)
                {
                    // Failures are logged at debug level and swallowed, so the UI callback doesn't
                    // crash the activity.
                    Logger.DefaultLogger.logError (LogLevel.Debug, "SheetViewerViewController.speedTrainerParameterChanged", e);
                    // keep calm and ignore
                }
            });
        }


        /// <summary>
        /// Callback for changed of busy state. If busy display transparent white overlay on music sheet with a spinning progress wheel in its center
        /// </summary>
        /// <param name="client"></param>
        /// <param name="isBusy"></param>
        void busyChanged(ISolnoLorPlaybackClient client, bool isBusy)
        {
            // Busy tints the overlay white at half alpha (128 of 255) and shows the spinner. Not
            // busy makes the overlay transparent and the spinner invisible; it keeps its layout
            // space rather than using Gone. Both changes are posted to the UI thread.
            if(isBusy){
                RunOnUiThread(() =>
                {
                    if (_colorableOverlay != null)
                    {
                        _colorableOverlay.SetBackgroundColor(Color.Argb(128, 255, 255, 255));
                        _progressRing.Visibility = ViewStates.Visible;
                    }
                });
            }
            else
            {
                RunOnUiThread(() =>
                {
                    if (_colorableOverlay != null)
                    {
                        _colorableOverlay.SetBackgroundColor(Color.Transparent);
                        _progressRing.Visibility = ViewStates.Invisible;
                    }
                });
            }

        }

        /// <summary>
        /// Callback for messages from core. Use MessageBoxType to visualize via Android dialog type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="text"></param>
        /// <param name="topic"></param>
        /// <param name="data"></param>
        void messageOccurred(MessageBoxType type, String text, MessageBoxTopic topic, object data)
        {
            // Debug messages are ignored. Error and Warning open a dialog with that title. Info is
            // routed by topic: a loop-marker change carrying a LoopTagType becomes a toast, a
            // sheet update becomes a toast plus a full redraw, a token request opens the token
            // dialog, and anything else opens an "Info" dialog. Types not listed here are ignored.
            RunOnUiThread(() =>
            {
                switch (type)
                {
                    case MessageBoxType.Debug:
                        break;
                    case MessageBoxType.Error:
                        DialogFactory.ShowErrorDialog(this, "Error", text, null);
                        break;
                    case MessageBoxType.Info:
                        if (topic == MessageBoxTopic.LoopMarkerChanged && data is LoopTagType)
                        {
                            loopTagPositionChanged((LoopTagType)data);
                        } 
                        else if (topic == MessageBoxTopic.SheetUpdated)
                        {
                            Toast.MakeText(this, text, ToastLength.Long).Show();
                            AndroidCore.Core.redrawGraphicalMusicSheet(true);
                        }
                        else if (topic == MessageBoxTopic.PelledexTokenRequired)
                        {
                            DialogFactory.showPelledexTokenDialog(this);
                        }
                        else
                        {
                            DialogFactory.ShowErrorDialog(this, "Info", text, null);
                        }
                        break;
                    case MessageBoxType.Warning:
                        DialogFactory.ShowErrorDialog(this, "Warning", text, null);
                        break;
                }
            });
        }

        /// <summary>
        /// Callback for queries from core. Currently only needed for clef crosscheck. On CheckIFClefsAreCorrect Core in iOS opens GUI in Android we open a Dialog. Not clear if its still working correctly
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        void queryRequested(QueryType type, object data)
        {
            // Only ClefChange queries are answered; other query types are ignored. data is cast
            // with as, so a value that isn't a GraphicalClefInstruction reaches the chooser as
            // null. Without the clef chooser component an upgrade notice is shown instead.
            if (type == QueryType.ClefChange)
            {
                if (AvailableComponents.CLEFCHOOSER_AVAILABLE)
                    RunOnUiThread(() =>
                    {
                        DialogFactory.ShowClefChooserDialog(this, data as GraphicalClefInstruction);
                    });
                else
                    RunOnUiThread(() =>
                    {
                        DialogFactory.ShowUpgradeNoticeDialog(this, Application.Context.GetString(Resource.String.UpgradeNotice_SuggestionClef));
                    });
            }
        }

        /// <summary>
        /// Callback for updates of metronome state. Just refreshes options menu if the state of some instruments have changed
        /// </summary>
        /// <param name="client"></param>
        /// <param name="instrumentId"></param>
        /// <param name="parameter"></param>
        /// <param name="currentValue"></param>
        /// <param name="previousValue"></param>
        private void metronomeParameterChanged(SolnoLor.Common.Interfaces.ISolnoLorPlaybackClient client, int instrumentId, InstrumentParameters parameter, object currentValue, object previousValue)
        {
            // Only Audible and Muted changes rebuild the menu, where OnPrepareOptionsMenu retints
            // the metronome icon from Audible; other parameters are ignored.
            switch (parameter)
            {
                case InstrumentParameters.Audible:
                case InstrumentParameters.Muted:
                    RunOnUiThread(() => { InvalidateOptionsMenu(); });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Request permission to use RECORD_AUDIO
        /// 
        /// Before Android M we don't need this as on each app install user has to accept all given permissions
        /// </summary>
        public void RequestRecordPermission()
        {
            // BEGIN_INCLUDE(record_audio_permission_request)
            if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.RecordAudio) != Permission.Granted)
            {
                // Runs only when the permission isn't already granted. The non-cancelable
                // rationale dialog forces a choice: OK sends the system request, and Cancel calls
                // OnRequestPermissionsResult directly with an empty grant array, which takes the
                // denied path. Without a rationale the system request goes out at once.
                RunOnUiThread(() =>
                {

                    // Provide an additional rationale to the user if the permission was not granted
                    // and the user would benefit from additional context for the use of the permission.
                    // For example if the user has previously denied the permission.

                    if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Manifest.Permission.RecordAudio))
                    {
                        Android.Util.Log.Debug(_tag, "Displaying permission rationale to provide additional context.");
                        AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
                        builder.SetTitle(GetString(Resource.String.permission_microphone_title));
                        builder.SetMessage(GetString(Resource.String.permission_microphone_request));
                        builder.SetPositiveButton(GetString(Resource.String.lib_alert_ok), delegate (object sender, DialogClickEventArgs args)
                        {
                            ActivityCompat.RequestPermissions(this, new String[] { Manifest.Permission.RecordAudio }, REQUEST_RECORD_AUDIO_PERMISSION_ID);
                        });
                        builder.SetNegativeButton(GetString(Resource.String.lib_alert_cancel), delegate (object sender, DialogClickEventArgs args)
                        {
                            OnRequestPermissionsResult(REQUEST_RECORD_AUDIO_PERMISSION_ID, new String[] { Manifest.Permission.RecordAudio }, new Permission[] { });
                        });
                        builder.SetCancelable(false);
                        builder.Show();
                    }
                    else
                    {
                        // Audio permission has not been granted yet. Request it directly.
                        ActivityCompat.RequestPermissions(this, new String[] { Manifest.Permission.RecordAudio }, REQUEST_RECORD_AUDIO_PERMISSION_ID);
                    }
                });
            }
            // END_INCLUDE(record_audio_permission_request)
        }


        /// <summary>
        /// Add message to timer to hide playback controls and increase visibility of touch area
        /// </summary>
        /// <param name="stateInfo"> </param>
        private void controlsVisibilityTimerCallback(object stateInfo)
        {
            // System.Threading.Timer calls back on a thread-pool thread, so the hiding is posted
            // to the UI thread.
            RunOnUiThread(() =>
            {
                hideControls();
            });
        }


        /// <summary>
        /// Restart the timer that hides playback controls and increases visibility of touch area
        /// </summary>
        private void startHideControlsTimer()
        {
            // Brings hidden controls back first, then replaces the timer. A period of 0 makes the
            // new timer fire once, after controls_fade_time_ms (6000 ms), and never repeat.
            if(controlsHidden){
                showControls();
            }
            if (controlsVisibilityTimer != null)
            {
                controlsVisibilityTimer.Dispose();
            }
            controlsVisibilityTimer = new Timer(new TimerCallback(controlsVisibilityTimerCallback), null, SheetViewer.controls_fade_time_ms, 0);
        }


        /// <summary>
        /// Show playback controls and overlay touch area
        /// </summary>
        void showControls()
        {
            // Fades the controls in over 500 ms. The flags keep the layout fullscreen and stable
            // but let the status and navigation bars show, and the action bar comes back.
            // controlsHidden is cleared by notesAreaTouch, not here.
            _playControls.Animate().Alpha(1.0f)
                .SetDuration(500)
                .SetListener(null)
                .Start();

            var flagVisible = SystemUiFlags.LayoutStable | SystemUiFlags.LayoutHideNavigation | SystemUiFlags.LayoutFullscreen;
            // Xamarin types SystemUiVisibility as StatusBarVisibility, hence the cast from the
            // flag set.
            Window.DecorView.SystemUiVisibility = ((StatusBarVisibility)flagVisible);
            SupportActionBar.Show();
        }

        /// <summary>
        /// Hide playback controls and overlay touch area
        /// </summary>
        void hideControls()
        {
            // Marks the controls hidden and fades them out over 1000 ms. Immersive and Fullscreen
            // hide the system bars, and the action bar is hidden too. Single and double touch are
            // turned off in the core, so the tap that reveals the controls isn't acted on by the
            // sheet; notesAreaTouch turns them back on.
            controlsHidden = true;

            _playControls.Animate().Alpha(0.0f)
                .SetDuration(1000)
                .SetListener(null)
                .Start();

            var flagHide = SystemUiFlags.LayoutStable | SystemUiFlags.LayoutHideNavigation | SystemUiFlags.LayoutFullscreen | SystemUiFlags.Immersive | SystemUiFlags.Fullscreen;
            Window.DecorView.SystemUiVisibility = ((StatusBarVisibility)flagHide);
            SupportActionBar.Hide();

            AndroidCore.Core.singleTouchDisable(true);
            AndroidCore.Core.doubleTouchDisable(true);
        }

        /// <summary>
        /// Starts app playback service (http://developer.android.com/guide/components/services.html)
        /// </summary>
        /// <param name="currentMusicSheet">Music sheet whose title and composer are passed to the service</param>
        public void startPlaybackService(IMusicSheet currentMusicSheet)
        {
            try
            {
                // Explicit intent to PlaybackService with an action string and the title and
                // composer as extras. ContextCompat.StartForegroundService starts a foreground
                // service on newer Android versions, and such a service must promptly call
                // startForeground. Failures are only logged at debug level.
                Intent startIntent = new Intent(this, typeof(PlaybackService));
                startIntent.SetAction("ACTION_START_FOREGROUND_SERVICE");
                startIntent.PutExtra("piece_title", currentMusicSheet.TitleString);
                startIntent.PutExtra("piece_composer", currentMusicSheet.ComposerString);
                ContextCompat.StartForegroundService(this, startIntent);
            }
            catch (Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Debug, String.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), e);
            }
        }

        /// <summary>
        /// Stops app playback service (http://developer.android.com/guide/components/services.html)
        /// </summary>
        public void stopPlaybackService()
        {
            try
            {
                // Stops PlaybackService with an explicit intent; failures are logged, not thrown.
                Intent stopIntent = new Intent(this, typeof(PlaybackService));
                StopService(stopIntent);
            }
            catch (Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, String.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), e);
            }
        }
    }
}
