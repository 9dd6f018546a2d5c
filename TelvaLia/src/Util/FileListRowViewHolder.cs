using Android.Widget;

namespace TelvaLia.Util
{
    /// <summary>
    /// Keeps the two views of a file browser row, stored in the row's Tag so a recycled row is
    /// filled again without looking its views up.
    /// </summary>
    public class FileListRowViewHolder : Java.Lang.Object
    {
        private TextView _textView;
        private ImageView _imageView;

        public FileListRowViewHolder(TextView textView, ImageView imageView)
        {
            _textView = textView;
            _imageView = imageView;
        }

        /// <summary>
        /// Shows the entry's text and its folder or file icon.
        /// </summary>
        public void Update(string text, int drawableId)
        {
            _textView.Text = text;
            _imageView.SetImageResource(drawableId);
        }
    }
}
