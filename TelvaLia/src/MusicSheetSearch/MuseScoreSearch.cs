/*
 * Runs a music sheet search screen. OnCreate sets up the logger, the shared AndroidCore and a
 * MuseScoreSearchManager built on it, binds the list to a MusicsheetListItemAdapter and starts a
 * search with an empty query. Each search runs on a worker task that calls searchManager.Search
 * and passes the result to the adapter's collectionChanged, showing and hiding a progress overlay
 * through RunOnUiThread. The core's BusyChanged event drives the same overlay, core messages
 * become dialogs, and a new non-null music sheet opens SheetViewer. Core event handlers are
 * attached in OnCreate and detached in OnDestroy, so both must name the same methods.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidCommons.Core;
using AndroidCommons.Logging;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using SolnoLor.Common;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.SheetMusicWebSearch.MuseScore;
using TelvaLia.Dialogs;
using System;
using System.Threading.Tasks;

namespace TelvaLia.MusicSheetSearch
{
    [Activity(Theme = "@style/PsMainTheme", HardwareAccelerated = true)]
    public class MuseScoreSearch : AppCompatActivity, AndroidX.AppCompat.Widget.SearchView.IOnQueryTextListener
    {
        /// <summary>
        /// searchAsync fills this adapter, and OnRestart walks its ResultList to reset each item.
        /// </summary>
        private MusicsheetListItemAdapter listAdapter;
        private Android.Widget.ListView listView;
        private FrameLayout progressBar;

        /// <summary>
        /// Built in OnCreate from AndroidCore.Core, so it exists only after the core has been
        /// initialized there.
        /// </summary>
        private MuseScoreSearchManager searchManager;

        public MuseScoreSearch()
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // The logger is set before anything below can log, including the catch blocks in this
            // class; an existing logger is kept.
            if (SolnoLor.Common.Logging.Logger.DefaultLogger == null)
            {
                SolnoLor.Common.Logging.Logger.DefaultLogger = new AndroidLogger("SolnoLor");
            }

            StyleManager.initializeIfNeeded(Resources);
            // This must run before the next line, which reads AndroidCore.Core.
            AndroidCore.InitializeAndroidCoreIfNeeded(this.ApplicationContext, PsComponentsFactory.CreateAudioProcessingPipeline());
            searchManager = new MuseScoreSearchManager(AndroidCore.Core);

            AndroidX.AppCompat.App.AppCompatDelegate.CompatVectorFromResourcesEnabled = true;

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);

            // The layout has to be set before the FindViewById calls below, or they would find no
            // views.
            SetContentView(Resource.Layout.musicsheetsearch_sheetfinder);

            progressBar = FindViewById<FrameLayout>(Resource.Id.musicsheetsearch_sheetfinder_selectiondialog_listview_progressbar);
            listView = FindViewById<Android.Widget.ListView>(Resource.Id.musicsheetsearch_sheetfinder_selectiondialog_listview);
            listAdapter = new MusicsheetListItemAdapter(this, listView, searchManager);
            listView.Adapter = listAdapter;

            // OnDestroy undoes these subscriptions; if one throws, the error is logged and
            // OnCreate still goes on to the first search.
            try
            {
                AndroidCore core = AndroidCore.Core;
                core.BusyChanged += coreBusyChanged;
                core.MessageOccurred += messageOccurred;
                core.MusicSheetChanged += musicSheetChanged;
            }
            catch (Exception ex)
            {
                var methodInformation = System.Reflection.MethodInfo.GetCurrentMethod();
                // Logs under a "Type: Method" prefix, for example "MuseScoreSearch: OnCreate".
                SolnoLor.Common.Logging.Logger.DefaultLogger.logError(SolnoLor.Common.Enums.LogLevel.Error, string.Format("{0}: {1}", methodInformation.DeclaringType.Name, methodInformation.Name), ex);
            }

            // The first search uses the default empty query, so the list is filled before the user
            // types anything.
            searchAsync();
        }

        protected override void OnRestart()
        {
            base.OnRestart();

            // activity gets restarted after returning from activity started for result
            // reset opening button states
            foreach (MusicSheetSearchListItem listItem in listAdapter.ResultList)
            {
                listItem.resetOpeningButtonState();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Detaches the same method groups added in OnCreate, so the core stops calling into
            // this activity once it is destroyed.
            AndroidCore core = AndroidCore.Core;
            core.BusyChanged -= coreBusyChanged;
            core.MessageOccurred -= messageOccurred;
            core.MusicSheetChanged -= musicSheetChanged;
        }

        #region options menu support
        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            MenuInflater inflater = MenuInflater;
            inflater.Inflate(Resource.Menu.musicsheetsearch_menu, menu);

            // search support
            var searchItem = menu.FindItem(Resource.Id.search);
            var searchManager = (SearchManager)GetSystemService(Context.SearchService); // unused

            AndroidX.AppCompat.Widget.SearchView variableSearchView = null;
            // If the menu has no search item, no SearchView is set up and no query can be
            // submitted.
            if (searchItem != null)
            {
                variableSearchView = (AndroidX.AppCompat.Widget.SearchView)searchItem.ActionView;
                variableSearchView.SetOnQueryTextListener(this);
                variableSearchView.QueryHint = GetString(Resource.String.musicsheetsearch_search_hint);
                // Shows the text field expanded at once instead of as a search icon.
                variableSearchView.SetIconifiedByDefault(false);
            }

            return base.OnCreateOptionsMenu(menu);
        }

        public bool OnQueryTextChange(string newText)
        {
            // Returning false leaves text changes to the SearchView's own handling; no search runs
            // while the user types.
            return false;
        }

        public bool OnQueryTextSubmit(string query)
        {
            // Each submit starts a new background search; a search that is still running keeps
            // running.
            searchAsync(query);
            return false;
        }
        #endregion

        private void musicSheetChanged(ISolnoLorPlaybackClient client, IMusicSheet currentMusicSheet)
        {
            // A null sheet is ignored, so only a newly set sheet opens the viewer.
            if(currentMusicSheet == null)
            {
                return;
            }

            var intent = new Intent(this, typeof(SheetViewer));

            StartActivity(intent);
        }

        private void messageOccurred(MessageBoxType type, string text, MessageBoxTopic topic, object data)
        {
            string title = "";
            // Any type other than these three leaves the title empty.
            switch (type)
            {
                case MessageBoxType.Error:
                    {
                        title = "Error";
                        break;
                    }
                case MessageBoxType.Info:
                    {
                        title = "Info";
                        break;
                    }
                case MessageBoxType.Warning:
                    {
                        title = "Warning";
                        break;
                    }
            }

            // The event may arrive off the UI thread, so the dialog goes through RunOnUiThread;
            // every type uses the error dialog and only the title differs.
            RunOnUiThread(() => DialogFactory.ShowErrorDialog(this, title, text));
        }

        private void coreBusyChanged(ISolnoLorPlaybackClient client, bool isBusy)
        {
            // The visibility is worked out before the lambda, so only that value is captured for
            // the UI thread.
            ViewStates progressBarVisibility = isBusy ? ViewStates.Visible : ViewStates.Gone;
            RunOnUiThread(() => {
                progressBar.Visibility = progressBarVisibility;
            });
        }

        private void searchAsync(string searchString = "")
        {
            // The search runs on a thread-pool task so searchManager.Search does not block the UI
            // thread; every view change goes through RunOnUiThread.
            Task.Run(()=>{
                try
                {
                    RunOnUiThread(() => {
                        progressBar.Visibility = ViewStates.Visible;
                    });

                    var searchResult = searchManager.Search(searchString);
                    // A null result counts as a failure and is reported with the file selector
                    // error string; the list keeps its old contents.
                    if (searchResult == null)
                    {
                        string errorText = GetString(Resource.String.settings_fileselector_error);
                        DialogFactory.ShowErrorDialog(this, "Error", errorText);
                    }
                    else
                    {
                        listAdapter.collectionChanged(searchResult);
                    }
                }
                catch (Exception ex)
                {
                    var methodInformation = System.Reflection.MethodInfo.GetCurrentMethod();
                    SolnoLor.Common.Logging.Logger.DefaultLogger.logError(SolnoLor.Common.Enums.LogLevel.Error, string.Format("{0}: {1}", methodInformation.DeclaringType.Name, methodInformation.Name), ex);
                }

                // This runs after the try/catch, so the overlay is hidden whether the search
                // succeeded, returned null or threw.
                RunOnUiThread(() => {
                    progressBar.Visibility = ViewStates.Gone;
                });
            });
        }

        private void button_cancel_clicked(object sender, EventArgs e)
        {
            try
            {
                // Reports Canceled to the caller before closing.
                SetResult(Result.Canceled);
                Finish();
            }
            catch (Exception ex)
            {
                var methodInformation = System.Reflection.MethodInfo.GetCurrentMethod();
                SolnoLor.Common.Logging.Logger.DefaultLogger.logError(SolnoLor.Common.Enums.LogLevel.Error, string.Format("{0}: {1}", methodInformation.DeclaringType.Name, methodInformation.Name), ex);
            }
        }

        public override bool OnSupportNavigateUp()
        {
            // Both Up navigation and Back only finish the activity; no result is set on these
            // paths.
            Finish();
            return true;
        }

        public override void OnBackPressed()
        {
            Finish();
        }
    }
}
