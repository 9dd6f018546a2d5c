using System;
using System.IO;
using System.Reflection;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;

using AndroidCommons.Core;
using AndroidCommons.Logging;

using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;

using TelvaLia.Dialogs;
using TelvaLia.Library;

namespace TelvaLia
{
    /// <summary>
    /// The launcher: starts the core as the unpaid edition, shows the library as grid or list, opens
    /// a tapped sheet in SheetViewer, and adds sheets from the add-source dialog's file pickers and
    /// from a file the host hands in with "open with".
    /// </summary>
    [Activity(Theme = "@style/PsMainTheme", HardwareAccelerated = true, LaunchMode = LaunchMode.SingleTask, Name = "com.solnolor.PracticeBird")]
    public class PracticeBird : AppCompatActivity
    {
        /// <summary>
        /// Request code under which DialogFactory starts SimpleFileBrowser.
        /// </summary>
        private const int FILE_BROWSER_REQUEST = 111;

        private GridView _gridView;
        private MusicSheetGridViewListAdapter _adapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (Logger.DefaultLogger == null)
            {
                Logger.DefaultLogger = new AndroidLogger("SolnoLor");
            }
            StyleManager.initializeIfNeeded(Resources);
            SolnoLor.Common.Strings.TextTranslation.DefaultTextTranslation = new AndroidTextTranslation(this);

            // The edition is set before the core starts, because the core reads the flags while
            // starting. This app is the unpaid edition.
            AvailableComponents.enablePreset(AvailableComponents.AvailableComponentsPreset.PracticeBirdFree);
            AndroidCore.InitializeAndroidCoreIfNeeded(ApplicationContext, PsComponentsFactory.CreateAudioProcessingPipeline());

            // The store's membership is checked once per start; its result comes as a core message.
            PelledexSearchManager.createInstance(AndroidCore.Core);
            PelledexSearchManager.Instance.checkForAndHandleExpiredMembershipAsync();

            var lib = AndroidCore.LibraryManager;
            // Thumbnails keep the proportions of an A4 page.
            lib.SetThumbnailImageSize(new SizeF_2D(210, 297));
            // The display's renderers measure the layout of a sheet, so they exist before the first
            // sheet opens; SheetViewer then finds them.
            if (AndroidCore.Core.MusicSheetDisplay == null)
            {
                AndroidCore.Core.CreateMusicSheetDisplayComponents();
            }

            SetContentView(Resource.Layout.PracticeBird);
            _gridView = FindViewById<GridView>(Resource.Id.library_gridview);
            _adapter = new MusicSheetGridViewListAdapter(this, this, lib);
            _gridView.Adapter = _adapter;
            showLibraryAsList(lib.ShowLibraryAsList);
            _gridView.SetMultiChoiceModeListener(new LibraryMultiChoiceModeListener(this, _gridView, lib, _adapter));
            _gridView.ItemClick += (sender, e) => AndroidCore.Core.openLibrarySheet(_adapter.GetMusicSheetParameterObject(e.Position));

            lib.LibraryCollectionChanged += _adapter.libraryCollectionChanged;

            // A score handed in with "open with" is added first and opened once the screen is
            // started.
            if (Intent != null && Intent.Action == Intent.ActionView && Intent.Data != null)
            {
                AndroidCore.startupIntentFilePath = Intent.Data.Path;
            }
        }

        /// <summary>
        /// Core messages and opened sheets are taken only while this screen is in front, so the
        /// screens above it get them alone.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            AndroidCore.Core.MusicSheetChanged += musicSheetChanged;
            AndroidCore.Core.MessageOccurred += messageOccurred;

            if (AndroidCore.startupIntentFilePath != null)
            {
                var sheet = addSheetFromFile(AndroidCore.startupIntentFilePath);
                AndroidCore.startupIntentFilePath = null;
                if (sheet != null)
                {
                    AndroidCore.Core.openLibrarySheet(sheet);
                }
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            AndroidCore.Core.MusicSheetChanged -= musicSheetChanged;
            AndroidCore.Core.MessageOccurred -= messageOccurred;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            AndroidCore.LibraryManager.LibraryCollectionChanged -= _adapter.libraryCollectionChanged;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.library_menu, menu);
            return true;
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            menu.FindItem(Resource.Id.action_show_as_list)?.SetChecked(AndroidCore.LibraryManager.ShowLibraryAsList);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_add_source:
                    DialogFactory.ShowAddSourceDialog(this);
                    return true;
                case Resource.Id.action_sorting:
                    DialogFactory.ShowSortingDialog(this);
                    return true;
                case Resource.Id.action_titlemode:
                    DialogFactory.ShowTitleModeDialog(this);
                    return true;
                case Resource.Id.action_show_as_list:
                    var asList = !AndroidCore.LibraryManager.ShowLibraryAsList;
                    AndroidCore.LibraryManager.ShowLibraryAsList = asList;
                    item.SetChecked(asList);
                    showLibraryAsList(asList);
                    return true;
                case Resource.Id.action_choose_mode:
                    DialogFactory.ShowModeDialog(this);
                    return true;
                case Resource.Id.action_about:
                    DialogFactory.ShowAboutDialog(this);
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Adds the files picked in the add-source dialog: paths from SimpleFileBrowser, or
        /// document uris from the system picker (one in Data, several in ClipData).
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (resultCode != Result.Ok || data == null)
            {
                return;
            }

            if (requestCode == FILE_BROWSER_REQUEST)
            {
                foreach (var path in data.GetStringArrayExtra("AddSheets") ?? new string[0])
                {
                    addSheetFromFile(path);
                }
            }
            else if (requestCode == DialogFactory.PICK_MUSIC_SCORE_FILE)
            {
                if (data.ClipData != null)
                {
                    for (int i = 0; i < data.ClipData.ItemCount; i++)
                    {
                        addSheetFromUri(data.ClipData.GetItemAt(i).Uri);
                    }
                }
                else if (data.Data != null)
                {
                    addSheetFromUri(data.Data);
                }
            }
        }

        /// <summary>
        /// Shows the membership-expired text of the store, for a store sheet whose membership has
        /// run out.
        /// </summary>
        public static void showPelledexExpiredDialog(AppCompatActivity activity)
        {
            DialogFactory.ShowErrorDialog(activity, activity.GetString(Resource.String.pelledex_expired_title), PelledexSearchManager.Instance.MembershipExpiredMessage);
        }

        private void showLibraryAsList(bool asList)
        {
            _gridView.NumColumns = asList ? 1 : GridView.AutoFit;
            _adapter.NotifyDataSetChanged();
        }

        private LibrarySheet addSheetFromFile(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return AndroidCore.LibraryManager.addExternalSheet(stream, path);
                }
            }
            catch (Exception ex)
            {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
                DialogFactory.ShowErrorDialog(this, ex, null);
                return null;
            }
        }

        /// <summary>
        /// A document stream cannot seek, so it is copied first; the uri's last segment is the
        /// file name whose extension picks the reader.
        /// </summary>
        private void addSheetFromUri(Android.Net.Uri uri)
        {
            try
            {
                using (var input = ContentResolver.OpenInputStream(uri))
                using (var stream = new MemoryStream())
                {
                    input.CopyTo(stream);
                    stream.Position = 0;
                    AndroidCore.LibraryManager.addExternalSheet(stream, uri.LastPathSegment);
                }
            }
            catch (Exception ex)
            {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
                DialogFactory.ShowErrorDialog(this, ex, null);
            }
        }

        private void musicSheetChanged(ISolnoLorPlaybackClient client, IMusicSheet currentMusicSheet)
        {
            if (currentMusicSheet == null)
            {
                return;
            }
            RunOnUiThread(() => StartActivity(new Intent(this, typeof(SheetViewer))));
        }

        private void messageOccurred(MessageBoxType type, string text, MessageBoxTopic topic, object data)
        {
            RunOnUiThread(() => DialogFactory.ShowErrorDialog(this, type.ToString(), text));
        }
    }
}
