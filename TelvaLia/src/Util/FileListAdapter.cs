/*
 * Supplies rows for a file-browser ListView, each showing an entry's browser text with a folder or
 * file icon. A row is highlighted when its position is checked in the given ListView. Rows are
 * reused through a holder kept in the view's Tag.
 */
using System.Collections.Generic;
using Java.Lang;
using Android.Widget;
using Android.App;
using Android.Views;

namespace TelvaLia.Util
{
    public class FileListAdapter : ArrayAdapter
    {

        private Activity _context;

        private ListView _listView = null;
        /// <summary>
        /// Pass the ListView this adapter feeds, because GetView reads that list's checked
        /// positions to colour each row.
        /// </summary>
        public FileListAdapter(Activity context, List<FileListAdapterFileObject> fileList, ListView listView) :
            base(context, Resource.Id.filebrowserrow_TextView, fileList)
        {
            this._context = context;
            this._listView = listView;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            FileListAdapterFileObject fileobject = this.GetItem(position) as FileListAdapterFileObject;

            FileListRowViewHolder holder;

            View rowView = null;
            if (convertView == null)
            {
                rowView = this._context.LayoutInflater.Inflate(Resource.Layout.filebrowserrow, parent, false);
                holder = new FileListRowViewHolder(rowView.FindViewById<TextView>(Resource.Id.filebrowserrow_TextView),
                    rowView.FindViewById<ImageView>(Resource.Id.filebrowserrow_ImageView));
                rowView.Tag = holder;



            }
            else
            {
                rowView = convertView;
                // A recycled row is assumed to carry the holder stored when it was inflated in the
                // branch above.
                holder = (FileListRowViewHolder)rowView.Tag;

            }

            holder.Update(fileobject.StringForFileBrowser, fileobject.File.IsDirectory ? Resource.Drawable.folder : Resource.Drawable.file);

            // Both branches set a colour because a reused row would otherwise keep the background
            // from its previous position.
            if (this._listView.CheckedItemPositions.Get(position) == true)
            {
                rowView.SetBackgroundColor(Android.Graphics.Color.DeepSkyBlue);
            }
            else
            {
                rowView.SetBackgroundColor(Android.Graphics.Color.White);
            }
            return rowView;
        }
    }
}
