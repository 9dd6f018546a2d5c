using System;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

using Java.Lang;

namespace TelvaLia.Library
{
	/// <summary>
	/// Serves as a model for the MusicSheets.
	/// </summary>
	public class MusicSheetGridViewListAdapter : BaseAdapter
	{
		/// <summary>
		/// Current context of the application.
		/// </summary>
		private Context _context;
		private Activity _activity;

		private global::SolnoLor.MusicalScore.Library.LibraryManager _libraryManager;

		private LayoutInflater _inflater;

		#region Constructor
		/// <summary>
		/// Creates a new instance of <see cref="MusicSheetGridViewListAdapter"/>
		/// </summary>
		/// <param name="c">Current context</param>
		public MusicSheetGridViewListAdapter(Context c, Activity a,  global::SolnoLor.MusicalScore.Library.LibraryManager manager)
		{
			_context = c;
			_activity = a;
			this._libraryManager = manager;
			_inflater = LayoutInflater.FromContext(_context);
		}
		#endregion

		#region Overridden Methods
		/// <summary>
		/// Returns item for position
		/// </summary>
		/// <param name="position">Position of item</param>
		/// <returns>Item at position</returns>
		public override Java.Lang.Object GetItem(int position)
		{
			return null;
		}

		/// <summary>
		/// Returns the library sheet on current position
		/// </summary>
		/// <param name="position">Position of item</param>
		/// <returns>Returns the library sheet of current position</returns>
		public global::SolnoLor.Common.DataObjects.LibrarySheet GetMusicSheetParameterObject(int position)
		{
			// Positions index into the list returned by getSheets(false, false), the same call
			// used by Count and GetPosition, so all three must keep the same arguments.
			return this._libraryManager.getSheets(false, false)[position];
		}

		/// <summary>
		/// Returns Id of the item on current position
		/// </summary>
		/// <param name="position">Position of item</param>
		/// <returns>Id of the item on current position</returns>
		public override long GetItemId(int position)
		{
			// The position doubles as the id, so ids follow row order rather than the sheet
			// itself.
			return position;
		}

		/// <summary>
		/// Returns initialized view for current position
		/// </summary>
		/// <param name="position">Current position</param>
		/// <param name="view">Item to initialize</param>
		/// <param name="parent">Parent of the view</param>
		/// <returns>Initialized view for current position</returns>
		public override View GetView(int position, View view, ViewGroup parent)
		{
			// Two row layouts share one recycler, so each branch re-inflates when the recycled
			// view lacks a view unique to its own layout.
			if (global::AndroidCommons.Core.AndroidCore.LibraryManager.ShowLibraryAsList)
			{
				// A grid tile has no title view, so after switching from grid to list a recycled
				// tile is replaced rather than reused.
				if ( (view == null) || (view.FindViewById<TextView>(TelvaLia.Resource.Id.library_grid_text_title) == null))
				{
					view = _inflater.Inflate(TelvaLia.Resource.Layout.MusicSheetLayout, parent, false);
				}

				global::SolnoLor.Common.DataObjects.LibrarySheet musicSheetObject = this.GetMusicSheetParameterObject(position);
				TextView title = view.FindViewById<TextView>(TelvaLia.Resource.Id.library_grid_text_title);
				TextView composer = view.FindViewById<TextView>(TelvaLia.Resource.Id.library_grid_text_composer);

				string titleText = musicSheetObject.Title;

				// The title mode is read from the global library manager, not from the manager
				// passed to this adapter.
				if (((global::SolnoLor.MusicalScore.Library.LibraryManager)global::AndroidCommons.Core.AndroidCore.LibraryManager).ActiveTitleMode == SolnoLor.Common.Enums.TitleMode.Filename)
				{
					titleText = musicSheetObject.Filename;
				}

				title.Text = titleText;
				composer.Text = musicSheetObject.Composer;
			}
			else
			{
				// A list row has no image view, so it is re-inflated as a tile after switching
				// from list to grid.
				if ((view == null) ||
					(view.FindViewById<ImageView>(TelvaLia.Resource.Id.library_grid_image_view) == null))
				{
					view = _inflater.Inflate(TelvaLia.Resource.Layout.MusicSheetLayoutGrid, parent, false);
				}

				ImageView imageView = view.FindViewById<ImageView>(TelvaLia.Resource.Id.library_grid_image_view);
				TextView textView = view.FindViewById<TextView>(TelvaLia.Resource.Id.library_grid_text);

				global::SolnoLor.Common.DataObjects.LibrarySheet musicSheetObject = this.GetMusicSheetParameterObject(position);
				// Set image or default image, if no image was given
				Android.Graphics.Bitmap bitmap = musicSheetObject.Image as Android.Graphics.Bitmap;

				if (bitmap == null)
				{
					bitmap = global::AndroidCommons.Core.AndroidCore.DefaultPreviewImage;
				}

				imageView.SetImageBitmap(bitmap);

				string titleText = musicSheetObject.Title;

				if (((global::SolnoLor.MusicalScore.Library.LibraryManager)global::AndroidCommons.Core.AndroidCore.LibraryManager).ActiveTitleMode == SolnoLor.Common.Enums.TitleMode.Filename)
				{
					titleText = musicSheetObject.Filename;
				}

				// Title and composer are escaped before being joined into HTML, so characters such as
				// "<" or "&" in them are shown as text.
				textView.TextFormatted = Android.Text.Html.FromHtml("<b>" + Android.Text.TextUtils.HtmlEncode(titleText ?? "") + "</b><br /><br /><i>" +
					Android.Text.TextUtils.HtmlEncode(musicSheetObject.Composer ?? "") + "</i>");
			}
			
			return view;
		}

		/// <summary>
		/// Gets the number of items
		/// </summary>
		public override int Count
		{
			get
			{
				return this._libraryManager.getSheets(false, false).Count;
			}
		}
		#endregion
		/// <summary>
		/// Returns -1 when the sheet is not in the current list, as List.IndexOf does.
		/// </summary>
		public int GetPosition(global::SolnoLor.Common.DataObjects.LibrarySheet sheet)
		{
			return this._libraryManager.getSheets(false, false).IndexOf(sheet);
		}
		#region LibraryManager Events
		/// <summary>
		/// This can be raised off the UI thread, and NotifyDataSetChanged must run on it, hence the
		/// marshalling through the activity.
		/// </summary>
		public void libraryCollectionChanged(global::SolnoLor.MusicalScore.Library.LibraryCollectionEnum changedCollections, global::SolnoLor.Common.DataObjects.LibrarySheet sheet)
		{
			_activity.RunOnUiThread(() => {
				this.NotifyDataSetChanged();
			});
		}
		#endregion
	}
}
