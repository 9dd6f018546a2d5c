using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using Android.Content;
using AndroidCommons.Core;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// TelvaLia, the app, driven as a user drives it through the Android host stand-in: the launcher
    /// (library, add source, selection mode), SheetViewer (playback, menu, dialogs) and the store
    /// rules for an unpaid store sheet. The unpaid edition is what the launcher sets.
    /// </summary>
    [Collection("Android host")]
    public class AppTests : IDisposable
    {
        private static readonly string Folder = Directory.CreateTempSubdirectory("app-tests-").FullName;

        private readonly WebServices.WebServer server;

        /// <summary>
        /// A store of our own answers the launcher's membership check (not a member); the library
        /// starts empty and the app starts at its launcher.
        /// </summary>
        public AppTests()
        {
            TestLogger.Install();
            Android.Content.Res.ResourceTable.ResourceClass = typeof(TelvaLia.Resource);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = new WebServices.WebServer(Path.Combine(AppContext.BaseDirectory, "data", "catalogue"), port);
            server.Start();
            PelledexSearchManager.serverUrl = server.Address + "/store";
            Host.Reset();
            if (AndroidCore.LibraryManager != null)
                foreach (var sheet in AndroidCore.LibraryManager.getSheets(false, true))
                    AndroidCore.LibraryManager.deleteSheet(sheet);
        }

        /// <summary>
        /// The core outlives the app's screens, so what a test switched on it is switched back for
        /// the tests after it.
        /// </summary>
        public void Dispose()
        {
            Host.Reset();
            server.Dispose();
            var core = AndroidCore.Core;
            if (core != null)
            {
                core.requestLoop(false);
                core.requestPitchMonitor(false);
                core.requestRecordingState(false);
                core.requestMode(PsMode.Midi);
                core.RecordWhileIpm = true;
                if (!core.Metronome.Audible)
                    core.Metronome.setInstrumentParameter(InstrumentParameters.Audible, true);
                waitFor(() => !core.IsBusy);
            }
        }

        private static string score(string name)
        {
            string path = Path.Combine(Folder, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "MusicalScoreTest.musicxml"), path, true);
            return path;
        }

        private static bool waitFor(Func<bool> condition, int seconds = 20)
        {
            for (int i = 0; i < seconds * 20 && !condition(); i++)
                Thread.Sleep(50);
            Host.Idle();
            return condition();
        }

        /// <summary>The title of the dialog on top, as the screen shows it.</summary>
        private static string topDialog() =>
            Host.Describe().Split('\n').Select(l => l.TrimEnd()).LastOrDefault(l => l.StartsWith("dialog: "))?.Substring(8);

        /// <summary>Starts the launcher with a score as "open with" and waits for SheetViewer.</summary>
        private static AndroidCore openWith(string name)
        {
            Host.Start(typeof(PracticeBird), new Intent(Intent.ActionView, Android.Net.Uri.FromFile(new Java.IO.File(score(name)))));
            Assert.True(waitFor(() => Host.CurrentActivity is SheetViewer && AndroidCore.Core.CurrentMusicSheet != null && !AndroidCore.Core.IsBusy));
            Assert.DoesNotContain("dialog: Error", Host.Describe());
            // The free edition's notices.
            while (Host.TopDialog != null)
                Host.PressDialogButton("positive");
            return AndroidCore.Core;
        }

        [Fact]
        public void OpenWithAddsTheScoreToTheLibraryAndOpensIt()
        {
            var core = openWith("open-with.musicxml");

            Assert.Equal("Test Piece", core.CurrentMusicSheet.TitleString);
            Assert.Contains(AndroidCore.LibraryManager.getSheets(), s => s.Filename.StartsWith("open-with"));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void PinchOnTheSheetZoomsAndBreaksTheSystemsAnew()
        {
            var core = openWith("pinch.musicxml");
            float width = core.CurrentMusicSheet.PageWidth;

            Host.Pinch("notesArea", 1.5f);
            Assert.True(waitFor(() => core.CurrentMusicSheet.PageWidth < width / 1.4f), "page width " + width + " -> " + core.CurrentMusicSheet.PageWidth);
        }

        /// <summary>
        /// With the loop on, the start marker (x 290 on the first measure, once the sheet is scrolled
        /// to its top) dragged onto the third measure makes the loop start there.
        /// </summary>
        [Fact]
        public void DraggingTheStartMarkerMovesTheLoopStart()
        {
            var core = openWith("loop-marker.musicxml");
            Host.ChooseMenuItem("action_toggle_loop");
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => core.Loop));

            Host.Drag("notesArea", 540, 1500, 540, 100);
            Host.Drag("notesArea", 290, 350, 640, 350);
            Assert.True(waitFor(() => core.CurrentMusicSheet.SelectionStart.RealValue == 2), "start " + core.CurrentMusicSheet.SelectionStart);
        }

        [Fact]
        public void PlayStopAndResetDriveTheCoreAndThePlaybackService()
        {
            var core = openWith("play.musicxml");

            Host.Tap("fab_play_pause");
            Assert.True(waitFor(() => core.RunningState == PsState.Running));
            Assert.Contains(Host.Services, s => s is PlaybackService);

            Host.PressNotificationAction("Pause");
            Assert.True(waitFor(() => core.RunningState != PsState.Running));

            Host.Tap("fab_play_pause");
            Assert.True(waitFor(() => core.RunningState == PsState.Running));
            Host.Tap("fab_play_pause");
            Assert.True(waitFor(() => core.RunningState == PsState.Stopped));
            Assert.DoesNotContain(Host.Services, s => s is PlaybackService);

            Host.Tap("fab_reset");
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void MenuActionsAndDialogsApplyTheirSettingToTheCore()
        {
            var core = openWith("menu.musicxml");

            bool audible = core.Metronome.Audible;
            Host.ChooseMenuItem("action_toggle_metronome");
            Assert.True(waitFor(() => core.Metronome.Audible == !audible));

            Host.ChooseMenuItem("action_toggle_loop");
            Assert.True(waitFor(() => core.Loop));
            Assert.Equal("Loop", topDialog());
            Host.PressDialogButton("positive");

            Host.ChooseMenuItem("action_modify_tempo");
            Host.SetValue("tempo_bpm_picker", "90");
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => Math.Abs(core.CurrentMusicSheet.UserStartTempoInBPM - 90) < 0.01));

            // Mode 0 is practice (playback), mode 1 page turning (score following), whose notice
            // leads to the microphone request.
            Host.ChooseMenuItem("action_choose_mode");
            Host.ChooseDialogItem(0);
            Assert.True(waitFor(() => core.Mode == PsMode.Midi && !core.PitchMonitorEnabled));
            Host.ChooseMenuItem("action_choose_mode");
            Host.ChooseDialogItem(1);
            Assert.True(waitFor(() => core.Mode == PsMode.Following));
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => Host.TopDialog == null));
            Assert.Empty(Host.Errors);
        }

        [Fact]
        public void ListeningTogglesAndSettingsListsApplyTheirSettingToTheCore()
        {
            var core = openWith("settings.musicxml");
            var part = core.CurrentMusicSheet.IInstruments[0];

            // Pitch monitoring: its notice leads to the microphone request, which the host grants.
            bool monitoring = core.PitchMonitorEnabled;
            Host.ChooseMenuItem("action_toggle_ipm");
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => core.PitchMonitorEnabled == !monitoring));

            // Page turning switches pitch monitoring off; pressed again it goes back to practice.
            Host.ChooseMenuItem("action_toggle_apt");
            Assert.True(waitFor(() => core.Mode == PsMode.Following && !core.PitchMonitorEnabled));
            Host.PressDialogButton("positive");
            Host.ChooseMenuItem("action_toggle_apt");
            Assert.True(waitFor(() => core.Mode == PsMode.Midi));

            // Layout: the first part's highlight (light red) shows at once, and hiding the part
            // takes it off the sheet at once.
            var sheet = (Android.Views.SurfaceView)Host.FindView("notesArea");
            Func<int> highlighted = () =>
            {
                Android.Graphics.Bitmap frame = sheet.Surface;
                int w = frame.Width / 4, h = frame.Height / 4;
                return Enumerable.Range(0, w * h).Select(i => frame.GetPixel(i % w * 4, i / w * 4)).Count(c => (c >> 16 & 255) > 200 && (c >> 8 & 255) < 200);
            };
            Host.ChooseMenuItem("action_modify_layout");
            Host.Tap("toggleButton_toggleHighlight");
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => highlighted() > 0));
            Host.ChooseMenuItem("action_modify_layout");
            Host.Tap("toggleButton_toggleInstrumentView");
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => highlighted() == 0));

            // The mixer's mute is in the free edition (row 0 is the metronome).
            bool audible = core.Metronome.Audible;
            Host.ChooseMenuItem("action_modify_playback");
            Host.Tap("playbacksettingscontrolmute");
            Assert.True(waitFor(() => core.Metronome.Audible == !audible));
            Host.PressDialogButton("positive");

            bool following = part.Following;
            Host.ChooseMenuItem("action_apt_settings");
            Host.Tap("apt_instruments_list_item_instrument_checkbox");
            Assert.True(waitFor(() => part.Following == !following));
            Host.PressDialogButton("positive");

            bool record = core.RecordWhileIpm;
            Host.ChooseMenuItem("action_ipm_settings");
            Host.SetValue("checkBox_RecordIpm", (!record).ToString());
            Assert.Equal(!record, core.RecordWhileIpm);
            Host.PressDialogButton("positive");
            Assert.Empty(Host.Errors);
        }

        /// <summary>
        /// With pitch monitoring on, the monitored part may not sound: unmuting it as the mixer
        /// does brings the core's notice, sent from its command thread, as a dialog.
        /// </summary>
        [Fact]
        public void CoreNoticeFromItsCommandThreadShowsAsADialog()
        {
            var core = openWith("notice.musicxml");
            Host.ChooseMenuItem("action_toggle_ipm");
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => core.PitchMonitorEnabled));

            core.CurrentMusicSheet.IInstruments.First(i => i.PitchMonitor).setInstrumentParameter(InstrumentParameters.Audible, true);
            Assert.True(waitFor(() => topDialog() == "Info"));
            Assert.Empty(Host.Errors);
            core.requestPitchMonitor(false);
            Assert.True(waitFor(() => !core.PitchMonitorEnabled));
        }

        [Fact]
        public void PaidFeaturesShowTheUpgradeNoticeAndChangeNothing()
        {
            var core = openWith("paid.musicxml");
            float tuning = core.MainTuning;

            Host.ChooseMenuItem("action_modify_tune");
            Host.SetValue("tune_dialog_picker", "0");
            Host.PressDialogButton("positive");
            Assert.Equal("Full version", topDialog());
            Host.PressDialogButton("positive");
            Assert.Equal(tuning, core.MainTuning);

            Host.ChooseMenuItem("action_modify_transpose");
            Host.PressDialogButton("positive");
            Assert.Equal("Full version", topDialog());
            Host.PressDialogButton("positive");
            Assert.Equal(0, core.TransposeValue);

            // The speed trainer's presets and the mixer are not in the free edition.
            float loopStart = core.LoopStartValue;
            Host.ChooseMenuItem("action_set_loops");
            Host.Tap("loop_dialog_increasing_button");
            Assert.Equal("Full version", topDialog());
            Host.PressDialogButton("positive");
            Host.PressDialogButton("negative");
            Assert.Equal(loopStart, core.LoopStartValue);

            Host.ChooseMenuItem("action_modify_playback");
            Host.Tap("playbacksettingscontrolvolume1");
            Assert.Equal("Full version", topDialog());
        }

        [Fact]
        public void FullEditionTuneAndTransposeDialogsApplyTheirSettingToTheCore()
        {
            var core = openWith("full.musicxml");
            // Only a test switches to the full edition; the launcher set the free one.
            AvailableComponents.enablePreset(AvailableComponents.AvailableComponentsPreset.PracticeBird);
            try
            {
                // The signed pickers' rows count down from +48: row 46 shows +2, row 45 shows +3.
                Host.ChooseMenuItem("action_modify_tune");
                Host.SetValue("tune_dialog_picker", "46");
                Host.PressDialogButton("positive");
                Assert.True(waitFor(() => core.MainTuning == 442f));

                Host.ChooseMenuItem("action_modify_transpose");
                Host.SetValue("transpose_dialog_picker", "45");
                Host.PressDialogButton("positive");
                Assert.True(waitFor(() => core.TransposeValue == 3));
                Assert.Null(topDialog());
            }
            finally
            {
                core.requestMainTuning(440f);
                AvailableComponents.enablePreset(AvailableComponents.AvailableComponentsPreset.PracticeBirdFree);
            }
        }

        [Fact]
        public void LoopSpeedOfFiveHundredPercentStaysWhenTheLoopDialogIsConfirmedAgain()
        {
            var core = openWith("loop-speed.musicxml");
            float start = core.LoopStartValue, end = core.LoopEndValue;
            AvailableComponents.enablePreset(AvailableComponents.AvailableComponentsPreset.PracticeBird);
            try
            {
                Host.ChooseMenuItem("action_set_loops");
                Host.SetValue("loop_dialog_start_speed_picker", "500");
                Host.PressDialogButton("positive");
                Assert.True(waitFor(() => core.LoopStartValue == 5f));

                // The end speed is sent after the start speed, so once it is there the start is too.
                Host.ChooseMenuItem("action_set_loops");
                Host.SetValue("loop_dialog_end_speed_picker", end == 1.5f ? "160" : "150");
                Host.PressDialogButton("positive");
                Assert.True(waitFor(() => core.LoopEndValue != end));
                Assert.Equal(5f, core.LoopStartValue);
            }
            finally
            {
                core.requestLoopStartValue(start);
                core.requestLoopEndValue(end);
                AvailableComponents.enablePreset(AvailableComponents.AvailableComponentsPreset.PracticeBirdFree);
            }
        }

        /// <summary>
        /// The settings lists subscribe their rows to the parts; once a dialog is closed, none of
        /// its handlers is left on the part.
        /// </summary>
        [Fact]
        public void ClosedSettingsDialogsLeaveNoHandlerOnThePart()
        {
            var core = openWith("handlers.musicxml");
            var part = core.CurrentMusicSheet.IInstruments[0];
            int handlers = part.InstrumentParameterChanged?.GetInvocationList().Length ?? 0;

            foreach (string item in new[] { "action_apt_settings", "action_modify_layout", "action_modify_playback", "action_ipm_settings", "action_apt_settings" })
            {
                Host.ChooseMenuItem(item);
                Host.PressDialogButton("positive");
            }
            Assert.Equal(handlers, part.InstrumentParameterChanged?.GetInvocationList().Length ?? 0);
        }

        /// <summary>
        /// SheetViewer subscribes to the core's metronome when it opens; once it is left, its
        /// handler is gone, so opening and leaving the sheet again adds none.
        /// </summary>
        [Fact]
        public void LeftSheetViewerLeavesNoHandlerOnTheMetronome()
        {
            var core = openWith("metronome-handler.musicxml");
            Host.Back();
            Assert.True(waitFor(() => Host.CurrentActivity is PracticeBird));
            int handlers = core.Metronome.InstrumentParameterChanged?.GetInvocationList().Length ?? 0;

            Host.ClickRow("library_gridview", 0);
            Assert.True(waitFor(() => Host.CurrentActivity is SheetViewer && !core.IsBusy));
            while (Host.TopDialog != null)
                Host.PressDialogButton("positive");
            Host.Back();
            Assert.True(waitFor(() => Host.CurrentActivity is PracticeBird));
            Assert.Equal(handlers, core.Metronome.InstrumentParameterChanged?.GetInvocationList().Length ?? 0);
        }

        [Fact]
        public void UnpaidStoreSheetIsAPreviewThatCannotBePractisedOrKept()
        {
            // The store search lists the catalogue; Download saves the first score, Open opens it.
            Host.Start(typeof(PracticeBird));
            Host.ChooseMenuItem("action_add_source");
            Host.ChooseDialogItem(0);
            Assert.True(waitFor(() => Host.VisibleTexts().Contains("Greensleeves")));
            Host.Tap("MusicSheetDownloadButton");
            Assert.True(waitFor(() => Host.VisibleTexts().Contains("Open")));
            Host.Tap("MusicSheetDownloadButton");
            Assert.True(waitFor(() => Host.CurrentActivity is SheetViewer && AndroidCore.Core.CurrentMusicSheet != null && !AndroidCore.Core.IsBusy));
            LibrarySheet sheet = AndroidCore.Core.CurrentLibrarySheet;
            Assert.Equal(FileSource.Pelledex, sheet.Source);
            Assert.True(waitFor(() => Host.Describe().Contains("dialog: Preview")));
            while (Host.TopDialog != null)
                Host.PressDialogButton("positive");

            bool audible = AndroidCore.Core.Metronome.Audible;
            Host.ChooseMenuItem("action_toggle_metronome");
            Assert.Equal("Store token", topDialog());
            Assert.Equal(audible, AndroidCore.Core.Metronome.Audible);
            Host.Back();

            Host.Tap("button_add_to_library");
            Assert.Equal("Store token", topDialog());
            Assert.True(sheet.IsTemporary);
        }

        [Fact]
        public void KeptStoreSheetWithoutMembershipShowsTheExpiredNotice()
        {
            Host.Start(typeof(PracticeBird));
            LibrarySheet sheet;
            using (var stream = File.OpenRead(score("pelledex_2.xml")))
                sheet = AndroidCore.LibraryManager.addExternalSheet(stream, "pelledex_2.xml", false, false, true, SheetMusicPackage.Web_MXL, server.Address + "/store/files/2.xml", FileSource.Pelledex);
            AndroidCore.Core.openLibrarySheet(sheet);
            Assert.True(waitFor(() => Host.CurrentActivity is SheetViewer && !AndroidCore.Core.IsBusy));

            Assert.Equal("Membership", topDialog());
            Assert.DoesNotContain("dialog: Preview", Host.Describe());
        }

        [Fact]
        public void SelectionModeDeletesCheckedSheetsOnlyWhenConfirmed()
        {
            Host.Start(typeof(PracticeBird));
            foreach (var name in new[] { "delete-a.musicxml", "delete-b.musicxml" })
                using (var stream = File.OpenRead(score(name)))
                    AndroidCore.LibraryManager.addExternalSheet(stream, name);
            Host.Idle();

            Host.LongPressRow("library_gridview", 0);
            Host.ChooseMenuItem("CABDeleteButton");
            Host.PressDialogButton("negative");
            Assert.Equal(2, AndroidCore.LibraryManager.getSheets().Count);

            Host.ChooseMenuItem("CABDeleteButton");
            Assert.Equal("Delete", topDialog());
            Host.PressDialogButton("positive");
            Assert.True(waitFor(() => AndroidCore.LibraryManager.getSheets().Count == 1));
        }

        [Fact]
        public void FileBrowserImportsTheCheckedFilesOnly()
        {
            // The phone's internal storage holds one folder: two scores and a text file.
            string storage = Path.Combine(Folder, "storage");
            var folder = Directory.CreateDirectory(Path.Combine(storage, "browse")).FullName;
            foreach (var f in Directory.GetFiles(folder)) File.Delete(f);
            File.Copy(score("x.musicxml"), Path.Combine(folder, "one.musicxml"));
            File.Copy(score("y.musicxml"), Path.Combine(folder, "two.musicxml"));
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a score");
            Environment.SetEnvironmentVariable("ANDROID_EXTERNAL_STORAGE", storage);
            Host.Start(typeof(PracticeBird));

            Host.ChooseMenuItem("action_add_source");
            Host.ChooseDialogItem(2);
            Assert.IsType<TelvaLia.Util.SimpleFileBrowser>(Host.CurrentActivity);
            Host.PressDialogButton("positive");
            // A first use starts at the root: row 0 is Internal storage; in it the folder is row 1.
            Host.ClickRow("listView_files", 0);
            Host.ClickRow("listView_files", 1);
            // Row 0 goes to the parent folder; the text file is filtered out.
            Assert.Equal(3, ((Android.Widget.ListView)Host.FindView("listView_files")).Adapter.Count);
            Host.ClickRow("listView_files", 2);
            Host.Tap("button_add");

            Assert.True(waitFor(() => Host.CurrentActivity is PracticeBird && AndroidCore.LibraryManager.getSheets().Count == 1));
            Assert.StartsWith("two", AndroidCore.LibraryManager.getSheets()[0].Filename);
        }

        [Fact]
        public void SortingAndTitleModeDialogsSetTheLibrary()
        {
            Host.Start(typeof(PracticeBird));

            Host.ChooseMenuItem("action_sorting");
            Host.ChooseDialogItem(1);
            Assert.Equal(SortType.Composer, AndroidCore.LibraryManager.ActiveSortType);

            Host.ChooseMenuItem("action_titlemode");
            Host.ChooseDialogItem(0);
            Assert.Equal(TitleMode.Filename, AndroidCore.LibraryManager.ActiveTitleMode);
            Host.ChooseMenuItem("action_titlemode");
            Host.ChooseDialogItem(1);
            Assert.Equal(TitleMode.MusicXmlTitle, AndroidCore.LibraryManager.ActiveTitleMode);
        }
    }
}
