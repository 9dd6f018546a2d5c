/*
 * Runs the contextual action bar for picking several sheets in the library grid.
 * OnCreateActionMode fills the bar from the selection menu, and OnActionItemClicked sends each
 * button to delete, select all or deselect all. The grid's own checked positions are the only
 * record of the selection: the select methods write them and deleteSelectedItems reads them.
 * Deletion waits for a confirm dialog, then removes each sheet through the library manager,
 * refreshes the adapter and closes the action mode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.App;
using Android.Views;
using Android.Widget;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Library;
using TelvaLia.Dialogs;

namespace TelvaLia.Library {
    /// <summary>
    /// Extends Java.Lang.Object so the instance can be passed to the Java-side grid as its
    /// multi-choice listener.
    /// </summary>
    public class LibraryMultiChoiceModeListener : Java.Lang.Object, AbsListView.IMultiChoiceModeListener {

        private Activity _activity;
        private GridView _gridView;
        private LibraryManager _libraryManager;
        private MusicSheetGridViewListAdapter _adapter;

        public LibraryMultiChoiceModeListener(Activity activity, GridView gridView, LibraryManager libraryManager, MusicSheetGridViewListAdapter adapter) {
            this._activity = activity;
            this._gridView = gridView;
            this._libraryManager = libraryManager;
            this._adapter = adapter;
            Logger.DefaultLogger.log(LogLevel.Error, "MainActivity", "initialized modellistener");
        }

        /// <summary>
        /// Walks every position from 0 to Count - 1, so an empty grid leaves nothing checked.
        /// </summary>
        public void SelectAllItems() {
            for (int x = 0; x < _gridView.Count; x++) {
                _gridView.SetItemChecked(x, true);
            }
        }

        public void DeselectAllItems() {
            for (int x = 0; x < _gridView.Count; x++) {
                _gridView.SetItemChecked(x, false);
            }
        }

        public void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool isChecked) {
            Logger.DefaultLogger.log(LogLevel.Error, "MainActivity", position.ToString() + isChecked.ToString());
        }

        /// <summary>
        /// Returns true only for the three known menu ids; any other id, or an exception that is
        /// caught and logged, returns false.
        /// </summary>
        public bool OnActionItemClicked(ActionMode mode, IMenuItem item) {
            try {

                //handle when each item is clicked here 
                if (item.ItemId == Resource.Id.CABDeleteButton) {
                    deleteSelectedItems(mode);
                    return true;
                } else if (item.ItemId == Resource.Id.CABSelectAllButton) {
                    SelectAllItems();
                    // Redraws the grid so the new checked states show at once.
                    _gridView.Invalidate();
                    return true;
                } else if (item.ItemId == Resource.Id.CABDeselectAllButton) {
                    DeselectAllItems();
                    _gridView.Invalidate();
                    return true;
                }
            } catch (Exception ex) {
                var mb = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
            }
            return false;
        }

        /// <summary>
        /// Builds the list of checked sheets by position through the adapter, then asks the user to
        /// confirm before anything is deleted.
        /// </summary>
        private void deleteSelectedItems(ActionMode mode) {

            var selectedSheets = new List<LibrarySheet>();

            for (int x = 0; x < _gridView.Count; x++) {
                if (_gridView.IsItemChecked(x)) {
                    var sheet = _adapter.GetMusicSheetParameterObject(x);
                    selectedSheets.Add(sheet);
                }
            }

            string textMessage = "";

            // Picks the message form: with 3 checked sheets the plural text is formatted with 3;
            // with exactly one, the single text is formatted with that sheet's title.
            if (selectedSheets.Count > 1) {
                textMessage = Java.Lang.String.Format(_activity.GetString(Resource.String.library_deletesheetmessage_plural), selectedSheets.Count);
            } else {
                textMessage = Java.Lang.String.Format(_activity.GetString(Resource.String.library_deletesheetmessage), selectedSheets[0].Title);
            }

            MessageDialog.ShowConfirmDialog(_activity, _activity.GetString(Resource.String.library_deletesheetssheettitle), textMessage, () => {

                foreach (var sheet in selectedSheets) {
                    // Each sheet has its own try, so one failed delete is logged and the remaining
                    // sheets are still deleted.
                    try {

                        Logger.DefaultLogger.log(LogLevel.Error, "Deleting ", sheet.Filename ?? "");
                        _libraryManager.deleteSheet(sheet);

                    } catch (Exception ex) {
                        var mb = MethodBase.GetCurrentMethod();
                        Logger.DefaultLogger.logError(LogLevel.Error, $"{mb.DeclaringType.Name}: {mb.Name}", ex);
                    }
                }

                // Runs once after the whole loop: the adapter is told the collection changed, then
                // the action mode is finished and the grid redrawn.
                _adapter.libraryCollectionChanged(LibraryCollectionEnum.Silent, null);
                mode.Finish();
                _gridView.Invalidate();

            }, "Ok", "Cancel");

        }
        
        /// <summary>
        /// Returning true lets the action mode start with the inflated menu.
        /// </summary>
        public bool OnCreateActionMode(ActionMode mode, IMenu menu) {
            MenuInflater inflater = mode.MenuInflater;
            inflater.Inflate(Resource.Menu.LibrarySelection, menu);
            return true;
        }

        public void OnDestroyActionMode(ActionMode mode) {

        }

        public bool OnPrepareActionMode(ActionMode mode, IMenu menu) {
            return true;
        }
    }
}
