// Stand-in for Android.Net.Uri and Android.Provider.Settings (Mono.Android): a parsed URI string; the device
// id Settings.Secure.AndroidId is a stable 16-hex-digit id kept in the app's data folder.
using System;
using System.IO;
using System.Linq;

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _text;
        private Uri(string text) { _text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        public string Scheme => _text.Contains(":") ? _text.Substring(0, _text.IndexOf(':')) : null;

        /// <summary>The decoded path, e.g. the file path of a file URI.</summary>
        public string Path => System.Uri.TryCreate(_text, UriKind.Absolute, out System.Uri uri) ? System.Uri.UnescapeDataString(uri.AbsolutePath) : _text;

        public string LastPathSegment => Path.TrimEnd('/').Split('/').Last();

        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageAppAllFilesAccessPermission = "android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION";

        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>Only AndroidId is known: made randomly once, then read from its file.</summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                if (name != AndroidId)
                    return null;
                string path = System.IO.Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "..", "android_id");
                if (!File.Exists(path))
                    File.WriteAllText(path, Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 8).ToLowerInvariant());
                return File.ReadAllText(path).Trim();
            }
        }
    }
}
