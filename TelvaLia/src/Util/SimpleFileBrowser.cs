/*
 * Activity for browsing the file system and multi-selecting files that pass an extension filter,
 * returning their absolute paths. OnCreate looks for a removable storage volume, picks a start
 * directory from saved state or the stored "Android.FileBrowser.Path" preference, falls back to
 * the system root, and lists it with getDir. getDir rebuilds _files and refills one shared
 * adapter, and stores each directory it opens in the preference. Selection lives in the ListView's
 * checked positions, which index into _files; across recreation only the file names are saved and
 * matched again. The Add button returns the paths as the "AddSheets" extra with Result.Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

using Android;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;

using Java.IO;
using Java.Lang;

using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

using Xamarin.Essentials;

using EXC = System.Exception;
using FILE = Java.IO.File;
using LOG = SolnoLor.Common.Logging.Logger;

namespace TelvaLia.Util
{
	[Activity(Theme = "@style/PsMainTheme", HardwareAccelerated = true)]
	public class SimpleFileBrowser : AppCompatActivity
	{
		const int REQUEST_READ_PERMISSION_ID = 2;
		const int REQUEST_MANAGE_PERMISSION_ID = 3;

		#region private member variables
		Button button_add;
		Button button_selectAll;
		Button button_deselectAll;
		ListView listView_files;

		/// <summary>
		/// _root is the start path chosen in OnCreate; _currentDirectory is the directory getDir
		/// last listed, and it is what OnSaveInstanceState stores.
		/// </summary>
		string _root;
		FILE _currentDirectory;
		/// <summary>
		/// Rows in display order; ListView checked positions index into this list, so it must match
		/// the adapter's contents.
		/// </summary>
		List<FileListAdapterFileObject> _files;
		FileListAdapter _fileAdapter;

		FileFilter _fileFilter = new FileFilter();
		string _bundleProp_SelectedItems = "SelectedItems";
		string _bundleProp_CurrentDirectory = "CurrentDirectory";

		/// <summary>
		/// Volume name found in OnCreate; empty means none was found, and the top-level listing
		/// then shows only internal storage.
		/// </summary>
		string ext_sdCard = "";
		#endregion

		public SimpleFileBrowser()
		{
			_fileFilter.FilterList.Add(".musicxml");
			_fileFilter.FilterList.Add(".xml");
			_fileFilter.FilterList.Add(".mxl");
			_fileFilter.FilterList.Add(".mid");
			_fileFilter.FilterList.Add(".midi");
			_fileFilter.FilterList.Add(".DIR");
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			this.SupportActionBar.SetDisplayShowTitleEnabled(false);

			FileListAdapterFileObject.ParentFolderString = string.Format(GetString(Resource.String.path_parentfolder));

			SetContentView(Resource.Layout.layout_simple_file_chooser);

			listView_files = FindViewById<ListView>(Resource.Id.listView_files);

			listView_files.ItemClick += listView_files_ItemClick;
			listView_files.ItemSelected += listView_files_ItemSelected;
			listView_files.NothingSelected += listView_files_handleNothingSelected;

			button_add = FindViewById<Button>(Resource.Id.button_add);
			button_selectAll = FindViewById<Button>(Resource.Id.button_selectAll);
			button_deselectAll = FindViewById<Button>(Resource.Id.button_deselectAll);

			button_add.Click += button_add_clicked;
			button_deselectAll.Click += button_deselectAll_clicked;
			button_selectAll.Click += button_selectAll_clicked;

			bool dirIsSet = false;
			// GetExternalFilesDirs gives one app-specific directory per storage volume.
			var externalDirs = ContextCompat.GetExternalFilesDirs(this, null);
			List<string> listSd = new();

			foreach (var dir in externalDirs)
			{
				string actualPath = dir.AbsolutePath;
				// For "/storage/emulated/0/Android" the split gives "", "storage", "emulated",
				// "0", "Android", so index 2 is the volume name.
				string[] splitString = actualPath.Split('/');

				if (splitString.Length > 2)
				{
					if (!listSd.Contains(splitString[2]))
					{
						string path = splitString[2];

						// The first volume not named "emulated" is taken, and the loop stops
						// there.
						if (!listSd.Contains(path) && path != "emulated")
						{
							ext_sdCard = path;
							break;
						}
					}
				}
			}
			
			// On a fresh start the path last stored by getDir is tried; after recreation the saved
			// current directory is used instead.
			if (bundle == null)
			{
				_root = Preferences.Get("Android.FileBrowser.Path", null);

				if (_root != null)
				{
					dirIsSet = getDir(_root);
				}
			}

			if (bundle != null)
			{
				if (bundle.ContainsKey(_bundleProp_CurrentDirectory))
				{
					_root = bundle.GetString(_bundleProp_CurrentDirectory);
					dirIsSet = getDir(_root);
				}
			}

			// If neither path could be listed, the browser starts at the system root, which getDir
			// shows as the top-level entries.
			if (!dirIsSet)
			{
				_root = Android.OS.Environment.RootDirectory.AbsolutePath;
			}

			getDir(_root); // Restore path to the folder that is initial root as if the directory could not be set it will be changed on the way to the root

			if (bundle != null)
			{
				// restore final selection for multichoice mode
				if (bundle.ContainsKey(_bundleProp_SelectedItems))
				{
					string[] selectedList = bundle.GetStringArray(_bundleProp_SelectedItems);

					// Checks are restored by name against the freshly built _files, so a file
					// whose name was saved is checked again; directories are skipped.
					for (int i = 0; i < _files.Count; ++i)
					{
						if (!_files[i].File.IsDirectory)
						{
							foreach (var item in selectedList)
							{
								if (_files[i].File.Name == item)
								{
									listView_files.SetItemChecked(i, true);
								}
							}
						}
					}
				}
			}

			// requestStorageReadPermission is handed to the dialog as its action rather than being
			// called here.
			TelvaLia.Dialogs.MessageDialog.ShowDontShowAgainDialog
			(
				this,
				GetString(Resource.String.file_browser_info_title),
				GetString(Resource.String.file_browser_info_text),
				"Ok",
 				"filechooser_info_dsa",
				GetString(Resource.String.dontShowAgain),
				new System.Action(() => { requestStorageReadPermission(); })
			);
		}

		private void requestStorageReadPermission()
		{
			// From BuildVersionCodes.R on, the all-files-access settings screen is opened; on
			// earlier versions the READ_EXTERNAL_STORAGE runtime permission is requested.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
			{
				if (!Android.OS.Environment.IsExternalStorageManager)
				{
					try
					{
						// The package URI aims the settings screen at this app; if starting it
						// throws, the catch opens the same action without a URI.
						Android.Net.Uri uri = Android.Net.Uri.Parse("package:" + Android.App.Application.Context.ApplicationInfo.PackageName);
						Android.Content.Intent intent = new Android.Content.Intent(Android.Provider.Settings.ActionManageAppAllFilesAccessPermission.ToString(), uri);
						StartActivity(intent);
					}
#pragma warning disable CS0168
#pragma warning disable CS0219
					catch (EXC e)
					{
						Intent intent = new Intent();
						intent.SetAction(Android.Provider.Settings.ActionManageAppAllFilesAccessPermission);
						StartActivity(intent);
					}
#pragma warning restore CS0168
#pragma warning restore CS0219
				}
			}
			else
			{
				bool permissionIsAlreadyGiven = (int)ContextCompat.CheckSelfPermission(this, Manifest.Permission.ReadExternalStorage) == (int)Android.Content.PM.Permission.Granted;

				if (!permissionIsAlreadyGiven)
				{
					ActivityCompat.RequestPermissions(this, new string[] { Manifest.Permission.ReadExternalStorage }, REQUEST_READ_PERMISSION_ID);
				}
			}
		}

		#region handling file system
		/// <summary>
		/// Any exception from building the File or listing it is logged and reported as false, so
		/// OnCreate falls back to another directory.
		/// </summary>
		private bool getDir(string path)
		{
			try
			{
				var mPath = new FILE(path);

				return getDir(mPath);
			}
			catch (EXC e)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", e);
			}

			return false;
		}

		private bool getDir(FILE dir)
		{
			// The system root, "/storage" and "/" count as top level; these are shown as fixed
			// entries for internal storage and the SD card instead of being listed.
			bool isDefaultDir = (dir.AbsolutePath == Android.OS.Environment.RootDirectory.AbsolutePath) || (dir.AbsolutePath == "/storage") || (dir.AbsolutePath) == "/";
			// Java's File.listFiles returns null when the directory can't be read; at top level
			// that null is accepted, because dirList is not used there.
			var dirList = dir.ListFiles(_fileFilter);

			if (!isDefaultDir && dirList == null)
			{
				RunOnUiThread(() =>
				{
					var toast = Toast.MakeText(this, string.Format(GetString(Resource.String.path_emptyfolder)), ToastLength.Short);
					toast.Show();
				});
				// Returning here leaves the previous listing and the stored path unchanged.
				return false;
			}

			// Stored before the list is built, so the next fresh start reopens this directory even
			// if building the rows then fails.
			Preferences.Set("Android.FileBrowser.Path", dir.AbsolutePath);

			try
			{
				List<FileListAdapterFileObject> tempList = new();

				if (isDefaultDir)
				{
					tempList.Add(new(new FILE("/sdcard"), false, string.Format(GetString(Resource.String.path_internalstorage))));

					if (!string.IsNullOrEmpty(ext_sdCard))
					{
						tempList.Add(new(new FILE("/storage/" + ext_sdCard), false, string.Format(GetString(Resource.String.path_sdcard))));
					}
				}
				else
				{
					foreach (FILE f in dirList)
					{
						// Entries named "self" or "emulated" are hidden from ordinary listings.
						if (f.Name == "self" || f.Name == "emulated") continue;

						tempList.Add(new(f, false, null));
					}

					tempList.Sort(new FileSorter()); // Sort by isDir and Name

					if (dir.ParentFile != null)
					{
						// Inserted after sorting so that it stays first; it is the only entry
						// created with true as the second argument.
						tempList.Insert(0, new(dir.ParentFile, true, null));
					}
				}

				_files = tempList;
				_currentDirectory = dir;

				// The adapter is created once; later listings refill it with Clear and AddAll, so
				// the ListView keeps the same adapter instance.
				if (_fileAdapter == null)
				{
					_fileAdapter = new FileListAdapter(this, _files, listView_files);
				}
				else
				{
					_fileAdapter.Clear();
					_fileAdapter.AddAll(_files);
				}
			}
			catch (EXC e)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", e);
			}

			RunOnUiThread(() =>
			{
				try
				{
					listView_files.Adapter = _fileAdapter;
				}
				catch (EXC e)
				{
					var me = MethodBase.GetCurrentMethod();
					LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", e);
				}
			});

			// Returns true even when building the rows threw, because that exception is only
			// logged.
			return true;
		}

		List<FILE> getSelectedSheetsList()
		{
			// Only checked rows that are readable files are returned. Example: with rows 0 (the
			// parent folder) and 3 checked, only row 3's file is added, and only if CanRead is
			// true.
			SparseBooleanArray selected = listView_files.CheckedItemPositions;

			var selectedSheets = new List<FILE>();

			for (int i = 0; i < _files.Count; i++)
			{
				if (selected.Get(i))
				{
					var f = _files[i].File;

					if (!f.IsDirectory && f.CanRead())
					{
						selectedSheets.Add(f);
					}
				}
			}

			return selectedSheets;
		}
		#endregion handling file system
		#region ListView events

		void listView_files_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			try
			{
				var f = _files[e.Position].File;

				// Tapping a directory opens it; tapping a file writes the row's current checked
				// state back and redraws the rows.
				if (f.IsDirectory)
				{
					getDir(f);
				}
				else
				{
					bool isChecked = listView_files.IsItemChecked(e.Position);
					listView_files.SetItemChecked(e.Position, isChecked);
					listView_files.InvalidateViews();
				}
			}
			catch (EXC exc)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", exc);
			}
		}

		void listView_files_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
		}

		void listView_files_handleNothingSelected(object sender, AdapterView.NothingSelectedEventArgs e)
		{
		}

		#endregion ListView events
		#region button clicks
		void button_add_clicked(object sender, System.EventArgs e)
		{
			try
			{
				List<FILE> list = getSelectedSheetsList();

				var pathList = new string[list.Count];

				for (int i = 0; i < list.Count; ++i)
				{
					pathList[i] = list[i].AbsolutePath;
				}

				// The paths go under the AddSheets extra; when nothing readable is selected, an
				// empty array is returned with Result.Ok.
				Intent returnIntentData = new Intent(this, typeof(PracticeBird));
				returnIntentData.PutExtra("AddSheets", pathList);

				this.SetResult(Result.Ok, returnIntentData);
				this.Finish();
			}
			catch (EXC exc)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", exc);
			}
		}

		void button_cancel_clicked(object sender, System.EventArgs e)
		{
			try
			{
				SetResult(Android.App.Result.Canceled);
				this.Finish();
			}
			catch (EXC exc)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", exc);
			}
		}

		void button_selectAll_clicked(object sender, System.EventArgs e)
		{
			try
			{
				for (int i = 0; i < _files.Count; ++i)
				{
					var f = _files[i].File;

					// Directories, including the parent-folder row, are never checked.
					if (!f.IsDirectory)
					{
						listView_files.SetItemChecked(i, true);
					}
				}

				listView_files.InvalidateViews();
			}
			catch (EXC exc)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", exc);
			}
		}

		void button_deselectAll_clicked(object sender, System.EventArgs e)
		{
			try
			{
				for (int i = 0; i < _files.Count; ++i)
				{
					// Every row is unchecked, directories included.
					listView_files.SetItemChecked(i, false);
				}

				listView_files.InvalidateViews();
			}
			catch (EXC exc)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", exc);
			}
		}
		#endregion button clicks
		#region Activity state changing

		protected override void OnSaveInstanceState(Bundle outState)
		{
			try
			{
				// Only file names are saved, not full paths; OnCreate matches them against the
				// listing of this directory.
				outState.PutString(_bundleProp_CurrentDirectory, _currentDirectory.AbsolutePath);

				List<FILE> list = getSelectedSheetsList();
				if (list.Count > 0)
				{
					var selectedFiles = new string[list.Count];

					for (int i = 0; i < list.Count; ++i)
					{
						selectedFiles[i] = list[i].Name;
					}

					outState.PutStringArray(_bundleProp_SelectedItems, selectedFiles);
				}

				base.OnSaveInstanceState(outState);
			}
			catch (EXC exc)
			{
				var me = MethodBase.GetCurrentMethod();
				LOG.DefaultLogger.logError(LogLevel.LVL__IMPORTANT, $"{me.DeclaringType.Name}: {me.Name}", exc);
			}
		}

		public override bool OnSupportNavigateUp()
		{
			// Finishing without SetResult leaves the caller with Android's default canceled
			// result, the same as OnBackPressed.
			this.Finish();
			return true;
		}

		public override void OnBackPressed()
		{
			this.Finish();
		}
		#endregion Activity state changing
	}
}
