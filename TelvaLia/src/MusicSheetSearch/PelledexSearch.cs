/*
 * Searches an online sheet-music catalogue and lists the results, with download and open buttons
 * for each one. The activity hooks into the shared core's events when it is created and starts a
 * search with an empty query. Each submitted query runs searchAsync on a worker thread, and the
 * adapter then replaces its list on the UI thread. MusicsheetListItemAdapter builds one
 * MusicSheetSearchListItem for each result and fetches the next page once the user scrolls past
 * 90% of the list. Each item follows its button through the states Download, Loading, Open and
 * Opening, saves a finished download to the library and asks the core to open it. The core's
 * MusicSheetChanged event then starts SheetViewer.
 */
using Android.OS;
using TelvaLia.Dialogs;
using AndroidX.AppCompat.App;
using SolnoLor.Common;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.DataObjects;
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.Content;
using Android.Graphics;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;
using Android.Views;
using Android.Widget;
using System.Threading.Tasks;
using SolnoLor.Common.SheetMusicWebSearch;
using System.Net;
using System.IO;
using AndroidCommons.Core;
using SolnoLor.MusicalScore.Library;
using Android.App;
using SolnoLor.Common.Interfaces;

namespace TelvaLia.MusicSheetSearch {
    /// <summary>
    /// Implements the search view's query listener, so text submitted in the toolbar comes back to
    /// this activity.
    /// </summary>
    [Activity(Theme = "@style/PsMainTheme", HardwareAccelerated = true)]
    public class PelledexSearch : AppCompatActivity, AndroidX.AppCompat.Widget.SearchView.IOnQueryTextListener {

        private MusicsheetListItemAdapter listAdapter;
        private ListView listView;
        private FrameLayout progressBar;

        /// <summary>
        /// The logger, styles and core are set up only if still missing, before anything below uses
        /// them. The three core event handlers added here are removed in OnDestroy.
        /// </summary>
        protected override void OnCreate(Bundle bundle) {
            base.OnCreate(bundle);
            if (Logger.DefaultLogger == null) {
                Logger.DefaultLogger = new AndroidCommons.Logging.AndroidLogger("SolnoLor");
            }
            StyleManager.initializeIfNeeded(Resources);
            AndroidCore.InitializeAndroidCoreIfNeeded(ApplicationContext);
            AppCompatDelegate.CompatVectorFromResourcesEnabled = true;

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);

            SetContentView(Resource.Layout.PelledexSearch);
            progressBar = FindViewById<FrameLayout>(Resource.Id.progressBar);
            listView = FindViewById<ListView>(Resource.Id.listView1);
            // The adapter's constructor attaches itself to the list view, so no separate
            // assignment is needed.
            listAdapter = new MusicsheetListItemAdapter(this, listView, PelledexSearchManager.Instance);

            try {
                AndroidCore.Core.BusyChanged += coreBusyChanged;
                AndroidCore.Core.MessageOccurred += messageOccurred;
                AndroidCore.Core.MusicSheetChanged += musicSheetChanged;
            } catch (Exception ex) {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
            }

            searchAsync(""); // search for all results
        }

        /// <summary>
        /// When the user comes back, for example after the viewer opened a sheet, items left in
        /// Opening go back to Open. Items in other states are left as they are.
        /// </summary>
        protected override void OnRestart() {
            base.OnRestart();
            // reset opening buttons to open button state according to opened sheet
            foreach (MusicSheetSearchListItem item in listAdapter.ResultList) {
                item.resetOpeningButtonState();
            }
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            // Removes exactly the handlers added in OnCreate, so the core no longer calls into a
            // destroyed activity.
            AndroidCore.Core.BusyChanged -= coreBusyChanged;
            AndroidCore.Core.MessageOccurred -= messageOccurred;
            AndroidCore.Core.MusicSheetChanged -= musicSheetChanged;

        }

        /// <summary>
        /// If the menu has no search item, no listener is attached. Otherwise the search field is
        /// kept expanded and reports queries to this activity.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu) {
            MenuInflater.Inflate(Resource.Menu.searchable_list_activity_menu, menu);
            var searchItem = menu.FindItem(Resource.Id.action_search);
            var searchManager = (SearchManager)GetSystemService(SearchService);
            AndroidX.AppCompat.Widget.SearchView searchView = null;
            if (searchItem != null) {
                searchView = (AndroidX.AppCompat.Widget.SearchView)searchItem.ActionView;
                searchView.SetOnQueryTextListener(this);
                searchView.QueryHint = GetString(Resource.String.search);
                searchView.SetIconifiedByDefault(false);
            }

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Returns false, so typing alone never starts a search; only a submitted query does.
        /// </summary>
        public bool OnQueryTextChange(string newText) {
            return false;
        }

        /// <summary>
        /// Returns false so the search view still carries out its default submit handling after the
        /// search starts.
        /// </summary>
        public bool OnQueryTextSubmit(string query) {
            searchAsync(query);
            return false;
        }

        /// <summary>
        /// Only a non-null current sheet starts SheetViewer; a null sheet is ignored.
        /// </summary>
        private void musicSheetChanged(ISolnoLorPlaybackClient client, IMusicSheet currentMusicSheet) {
            if (currentMusicSheet == null) {
                return;
            }
            var intent = new Intent(this, typeof(SheetViewer));
            StartActivity(intent);
        }

        /// <summary>
        /// Maps the message type to a dialog title, and any other type leaves the title empty. The
        /// dialog is shown through RunOnUiThread, so the event can be raised from any thread.
        /// </summary>
        private void messageOccurred(MessageBoxType type, string text, MessageBoxTopic topic, object data) {
            string title = "";
            switch (type) {
                case MessageBoxType.Error:
                    title = "Error";
                    break;
                case MessageBoxType.Info:
                    title = "Info";
                    break;
                case MessageBoxType.Warning:
                    title = "Warning";
                    break;
            }
            RunOnUiThread(() => DialogFactory.ShowErrorDialog(this, title, text, null));
        }

        /// <summary>
        /// Shows the progress overlay while the core is busy and hides it (Gone) when it is not.
        /// </summary>
        private void coreBusyChanged(ISolnoLorPlaybackClient client, bool isBusy) {
            var progressBarVisibility = isBusy ? ViewStates.Visible : ViewStates.Gone;
            RunOnUiThread(() => progressBar.Visibility = progressBarVisibility);
        }

        /// <summary>
        /// Runs on the thread pool and asks for page 1 with 50 English results sorted by downloads.
        /// A null result keeps the current list. The progress overlay is hidden after the
        /// try/catch, so it disappears whether the search succeeded or threw.
        /// </summary>
        private void searchAsync(string searchString = "") {
            Task.Run(() => {
                try {
                    RunOnUiThread(() => progressBar.Visibility = ViewStates.Visible);
                    var searchResultList = PelledexSearchManager.Instance.search(searchString, PelledexSearchManager.Language.en, PelledexSearchManager.SortType.downloads, PelledexSearchManager.SortDirection.none, 1, 50);

                    if (searchResultList != null) {
                        listAdapter.collectionChanged(searchResultList);
                    }
                } catch (Exception ex) {
                    var mb = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
                }
                RunOnUiThread(() => progressBar.Visibility = ViewStates.Gone);
            });
        }

        /// <summary>
        /// Sets the Canceled result and closes the activity; any exception is logged.
        /// </summary>
        private void button_cancel_clicked(object sender, EventArgs e) {
            try {
                SetResult(Result.Canceled);
                Finish();
                return;
            } catch (Exception ex) {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
            }
        }

        /// <summary>
        /// The toolbar up arrow and the back key both just close the activity.
        /// </summary>
        public override bool OnSupportNavigateUp() {
            Finish();
            return true;
        }

        public override void OnBackPressed() {
            Finish();
        }
    }

    /// <summary>
    /// ResultList backs Count and the indexer, and each item's id is simply its position.
    /// </summary>
    public class MusicsheetListItemAdapter : BaseAdapter<MusicSheetSearchListItem> {

        public List<MusicSheetSearchListItem> ResultList { get; private set; } = new List<MusicSheetSearchListItem>();

        private Activity activity;
        private ListView listView;
        private SheetMusicSearchManager searchManager;

        /// <summary>
        /// Set on the UI thread in GetView before a next-page fetch starts and cleared on the UI
        /// thread when it ends, so only one page fetch runs at a time.
        /// </summary>
        private bool fetching;

        public MusicsheetListItemAdapter(Activity activity, ListView listView, SheetMusicSearchManager searchManager) {
            this.activity = activity;
            this.listView = listView;
            this.searchManager = searchManager;

            if (this.listView != null) {
                this.listView.Adapter = this;
            }
        }

        public override long GetItemId(int position) {
            return position;
        }

        public override MusicSheetSearchListItem this[int position] {
            get { return ResultList[position]; }
        }

        public override int Count {
            get { return ResultList.Count; }
        }

        /// <summary>
        /// If at 90% of its way through the current result list, a new search for the next page will be made
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent) {
            // add progress footer view when reaching end of list
            var progressFooter = activity.LayoutInflater.Inflate(Resource.Layout.FooterView, null);
            // Example: with 50 results the limit is 45.0, so drawing position 46 or later starts a
            // fetch, but only if none is already running and the manager still has pages left.
            if (position > Count * 0.9 && !fetching && !searchManager.allPagesFetched()) {
                fetching = true;
                listView.AddFooterView(progressFooter);
                // The page is fetched and its items are built on a worker thread. Only the append
                // and the change notice run on the UI thread, where the list view reads
                // ResultList.
                Task.Run(() => {
                    MethodBase mb = MethodBase.GetCurrentMethod();
                    try {
                        var newFetchedPage = searchManager.getNextPage();
                        if (newFetchedPage != null) {

                            // New items get indices that continue from the current list length:
                            // with 50 items shown, the new page is numbered 50, 51, and so on.
                            var newList = createSearchEntryViews(newFetchedPage);
                            activity.RunOnUiThread(() => {
                                try {
                                    ResultList.AddRange(newList);
                                    NotifyDataSetChanged();
                                } catch (Exception ex1) {
                                    Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", "Failed adding new results.", ex1);
                                } finally {
                                    // Runs whether the append worked or threw, so the flag is
                                    // cleared and the footer removed either way.
                                    fetching = false;
                                    listView.RemoveFooterView(progressFooter);
                                }
                            });
                        }
                    } catch (Exception ex) {
                        // This path hands the list change to the UI thread.
                        activity.RunOnUiThread(() => {
                            fetching = false;
                            listView.RemoveFooterView(progressFooter);
                        });
                        Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", "Failed adding next results page.", ex);
                    }
                });
            }


            var searchEntry = ResultList[position];
            var view = activity.LayoutInflater.Inflate(Resource.Layout.MusicsheetListItem, null);
            var title = view.FindViewById<TextView>(Resource.Id.MusicSheetTitle);
            var composer = view.FindViewById<TextView>(Resource.Id.MusicSheetComposer);
            var instrumentation = view.FindViewById<TextView>(Resource.Id.MusicSheetInstrumentation);
            var imageView = view.FindViewById<ImageView>(Resource.Id.MusicSheetImageView);
            var downloadButton = view.FindViewById<Button>(Resource.Id.MusicSheetDownloadButton);
            // The click goes to the item's own handler, which decides what to do from its button
            // state.
            downloadButton.Click += searchEntry.buttonDownloadClicked;

            title.Text = searchEntry.SearchEntry.Title;
            composer.Text = searchEntry.SearchEntry.Composer;
            // Instruments are joined with commas: ["Piano", "Violin"] gives "Piano, Violin". A
            // null or empty array gives a single space.
            instrumentation.Text = (searchEntry.SearchEntry.Instruments != null && searchEntry.SearchEntry.Instruments.Length > 0)
                ? String.Join(", ", searchEntry.SearchEntry.Instruments)
                : " ";
            downloadButton.Text = searchEntry.DownloadButtonText;

            // Uses the downloaded thumbnail first. Without one, a logo is picked by entry type,
            // and other types keep the layout's default image.
            if (searchEntry.ThumbnailImage != null) {
                imageView.SetImageBitmap(searchEntry.ThumbnailImage);
            } else {
                if (searchEntry.SearchEntry is PelledexSearchEntry) {
                    imageView.SetImageResource(Resource.Drawable.pelledex_logo);
                } else if (searchEntry.SearchEntry is SolnoLor.Common.SheetMusicWebSearch.MuseScore.MuseScoreSearchEntry) {
                    imageView.SetImageResource(Resource.Drawable.musescore_logo);
                }
            }

            // Allows two lines for the title and one each for composer and instrumentation, cut
            // with an ellipsis at the end.
            title.SetMaxLines(2);
            composer.SetMaxLines(1);
            instrumentation.SetMaxLines(1);
            title.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
            composer.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
            instrumentation.Ellipsize = Android.Text.TextUtils.TruncateAt.End;
            return view;
        }

        /// <summary>
        /// Everything runs on the UI thread. ResultList is cleared before the new items are built,
        /// so their indices start at 0, because createSearchEntryViews numbers items from the
        /// current list length. The list then scrolls back to its first row.
        /// </summary>
        public void collectionChanged(List<SheetMusicSearchEntry> newSearchResultList) {
            activity.RunOnUiThread(() => {
                ResultList.Clear();
                var newList = createSearchEntryViews(newSearchResultList);
                this.ResultList = newList;
                NotifyDataSetChanged();
                listView.SetSelectionAfterHeaderView();
            });
        }

        /// <summary>
        /// Each item's index is ResultList.Count + i, which matches its later position only if the
        /// items are then appended to, or replace, that same list.
        /// </summary>
        private List<MusicSheetSearchListItem> createSearchEntryViews(List<SheetMusicSearchEntry> newSearchResultList) {
            var newList = new List<MusicSheetSearchListItem>();
            for (int i = 0; i < newSearchResultList.Count; i++) {
                SheetMusicSearchEntry entry = newSearchResultList[i];
                newList.Add(new MusicSheetSearchListItem(activity, listView, entry, ResultList.Count + i));
            }
            return newList;
        }
    }

    /**
     * Container class being adapted to list view
     */
    public class MusicSheetSearchListItem {

        /// <summary>
        /// Downloaded sheet that will be saved and opened
        /// </summary>
        private LibrarySheet sheet;

        /// <summary>
        /// The activity and list view are used to look up this item's row on screen and to post UI
        /// changes.
        /// </summary>
        private Activity activity;
        private ListView listView;

        /// <summary>
        /// Index of the item in the result list
        /// </summary>
        private int itemIndex;

        /// <summary>
        /// Starts as Download, the enum's first value, unless the constructor finds the sheet
        /// already in the library.
        /// </summary>
        private DownloadButtonState downloadButtonState;

        enum DownloadButtonState {
            Download,
            Loading,
            Open,
            Opening
        }

        /// <summary>
        /// Starts the thumbnail download right away. The text "Download" is set directly because
        /// the state already is Download, and changeButtonState would return early and set no text.
        /// </summary>
        public MusicSheetSearchListItem(Activity activity, ListView listView, SheetMusicSearchEntry searchEntry, int itemIndex) {
            this.activity = activity;
            this.listView = listView;
            this.SearchEntry = searchEntry;
            this.itemIndex = itemIndex;
            SearchEntry.downloadThumbnailAsync(null, thumbnailImageDownloadCompleted);

            DownloadButtonText = "Download";
            // Looks for a library sheet whose file name is contained in this entry's file name. If
            // one is found, the item keeps that sheet and starts in Open.
            var openedSheet = AndroidCore.LibraryManager.getSheets(false, true).Find((sheet) => {
                return SearchEntry.FileName.Contains(sheet.Filename);
            });
            if (openedSheet != null) {
                this.sheet = openedSheet;
                changeButtonState(DownloadButtonState.Open);
            }
        }

        public string DownloadButtonText { get; set; }

        public SheetMusicSearchEntry SearchEntry { get; private set; }

        public Bitmap ThumbnailImage { get; private set; }

        /// <summary>
        /// Only Opening is reset, to Open; items downloading or not yet downloaded keep their
        /// state.
        /// </summary>
        public void resetOpeningButtonState() {
            if (downloadButtonState == DownloadButtonState.Opening) {
                changeButtonState(DownloadButtonState.Open);
            }
        }

        /// <summary>
        /// Download starts a download, and Open switches to Opening and asks the core to open the
        /// stored sheet. Clicks while Loading or Opening do nothing, so repeated taps never start a
        /// second download or open.
        /// </summary>
        public void buttonDownloadClicked(object sender, EventArgs e) {
            try {
                switch (downloadButtonState) {
                    case DownloadButtonState.Download:
                        startDownload();
                        break;
                    case DownloadButtonState.Open:
                        changeButtonState(DownloadButtonState.Opening);
                        AndroidCore.Core.openLibrarySheet(sheet);
                        break;
                }
            } catch (Exception ex) {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
            }
        }

        public void startDownload() {
            SearchEntry.downloadScoreAsMxlAsync(scoreDownloadProgressChanged, scoreDownloadCompleted);
            changeButtonState(DownloadButtonState.Loading);
        }

        /// <summary>
        /// Setting the current state again is ignored and leaves the text as it is. Loading starts
        /// at 0%. Every real change sends the new text to the visible row.
        /// </summary>
        private void changeButtonState(DownloadButtonState newState) {
            if (downloadButtonState == newState) {
                return;
            }
            downloadButtonState = newState;
            switch (downloadButtonState) {
                case DownloadButtonState.Download:
                    DownloadButtonText = activity.GetString(Resource.String.Download);
                    break;
                case DownloadButtonState.Loading:
                    setButtonLoadingString(0);
                    break;
                case DownloadButtonState.Open:
                    DownloadButtonText = activity.GetString(Resource.String.Open);
                    break;
                case DownloadButtonState.Opening:
                    DownloadButtonText = activity.GetString(Resource.String.Opening);
                    break;
            }
            setTextOnButton();
        }

        /// <summary>
        /// Manages only one loading state
        /// </summary>
        /// <param name="progress">number from 0 - 100</param>
        private void setButtonLoadingString(int progress) {
            // With progress 45 the text becomes the localized loading word followed by " 45%".
            DownloadButtonText = String.Format(activity.GetString(Resource.String.Loading) + " {0}%", progress);
        }

        /// <summary>
        /// Sets thumbnail Image and updates the View
        /// </summary>
        private void thumbnailImageDownloadCompleted(object sender, DownloadDataCompletedEventArgs e) {
            try {
                var downloadedData = e.Result;
                ThumbnailImage = BitmapFactory.DecodeByteArray(downloadedData, 0, downloadedData.Length);

                activity.RunOnUiThread(() => {
                    var itemView = getItemView();
                    if (itemView == null) {
                        return;
                    }
                    var imageView = itemView.FindViewById<ImageView>(Resource.Id.MusicSheetImageView);
                    if (imageView != null) {
                        imageView.SetImageBitmap(ThumbnailImage);
                    }
                });
            } catch (Exception ex) {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
            }
        }

        /// <summary>
        /// Stores the new percentage in the button text and sends it to the row if the row is
        /// visible.
        /// </summary>
        private void scoreDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
            setButtonLoadingString(e.ProgressPercentage);
            setTextOnButton();
        }

        /// <summary>
        /// Called when the download is completed or was interrupted
        /// </summary>
        private void scoreDownloadCompleted(object sender, DownloadDataCompletedEventArgs e) {
            // Reading Result throws if the download failed or was cancelled. Both that case and a
            // null sheet from the library manager put the button back to Download. On success the
            // button becomes Open, and the sheet takes its title and composer from the search
            // entry.
            try {
                var downloadedData = e.Result;

                var saveToDatabase = false;
                var deviceId = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

                using (var inputStream = new MemoryStream(downloadedData)) {
                    // The data goes into the library under the entry's file name; a null result
                    // counts as a failed download. A store entry is an encrypted, temporary store
                    // preview; any other entry (MuseScore) is added as an ordinary sheet.
                    bool store = SearchEntry is PelledexSearchEntry;
                    sheet = AndroidCore.LibraryManager.addExternalSheet(inputStream, SearchEntry.FileName, false, store && !saveToDatabase, store, SheetMusicPackage.Web_MXL, SearchEntry.MxlUrl, store ? FileSource.Pelledex : FileSource.File);
                }
                if (sheet != null) {
                    changeButtonState(DownloadButtonState.Open);
                    if (saveToDatabase && ThumbnailImage != null) { // some thumbnails are set to fixed resource and no image
                        AndroidCore.LibraryManager.setThumbnailImage(sheet, ThumbnailImage);
                    }

                    sheet.Title = SearchEntry.Title;
                    sheet.Composer = SearchEntry.Composer;

                } else {
                    changeButtonState(DownloadButtonState.Download);
                }
            } catch (Exception ex) {
                var method = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{method.DeclaringType.Name}: {method.Name}", ex);
                // Resetting the button can throw too, so it has its own try and the completion
                // handler never rethrows.
                try {
                    changeButtonState(DownloadButtonState.Download);
                } catch (Exception ex1) {
                    var mb = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex1);
                }
            }
        }

        /// <summary>
        /// The row is looked up on the calling thread and the text is set on the UI thread. If the
        /// row is off screen nothing is drawn, but DownloadButtonText still holds the text, so
        /// GetView shows it when the row is built again.
        /// </summary>
        private void setTextOnButton() {
            View view;
            try {
                view = getItemView();
                if (view == null) {
                    return;
                }

                activity.RunOnUiThread(() => {
                    var button = view.FindViewById<Button>(Resource.Id.MusicSheetDownloadButton);
                    button.Text = DownloadButtonText;
                });
            } catch (Exception ex) {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
            }
        }

        /// <summary>
        /// The list view keeps child views only for visible rows, counted from the first visible
        /// position. For example, item 12 with first visible row 10 is child 2. A row that is off
        /// screen gives null.
        /// </summary>
        private View getItemView() {
            var firstItemIndex = listView.FirstVisiblePosition;
            return listView.GetChildAt(itemIndex - firstItemIndex);
        }

    }
}
