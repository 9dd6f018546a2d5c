/*
 * Makes video sources from URI strings, which are stored as parsed Uri objects.
 */
using System;

namespace GalmeTix.Video
{
    public abstract class VideoSource
    {
        public static VideoSource fromUri(string uri)
        {
            return new UriVideoSource { UriString = uri };
        }
    }

    public class UriVideoSource : VideoSource
    {
        public Uri Uri { get; set; }
        /// <summary>
        /// The setter throws on null or unparsable text, and the getter fails while Uri is null.
        /// </summary>
        public string UriString { get { return Uri.ToString(); } set { Uri = new Uri(value); } }
    }
}
