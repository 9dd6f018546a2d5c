// Stand-in for Android.Content.Res (Resources, AssetManager, AssetFileDescriptor, ColorStateList) and
// Android.Content.PM (Permission, LaunchMode) of Mono.Android. Strings and colours come from the app's
// resources (ResourceTable); assets are the files of the app's Assets folder: setting ANDROID_ASSETS, default
// the folder TelvaLia/Assets found upwards from the program's folder.
using System;
using System.IO;
using System.Linq;

namespace Android.Content.Res
{
    public partial class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public string GetString(int id) => ResourceTable.GetString(id);

        /// <summary>
        /// The pattern is filled by .NET's string.Format, so it takes {0} placeholders, unlike
        /// Android, which formats with Java's formatter and its %1$s and %d placeholders.
        /// </summary>
        public string GetString(int id, params Java.Lang.Object[] formatArgs) => string.Format(ResourceTable.GetString(id), formatArgs);

        public string[] GetStringArray(int id) => ResourceTable.GetStringArray(id);

        public int GetColor(int id) => ResourceTable.GetColor(id);
    }

    public class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(string path) { FilePath = path; Length = new FileInfo(path).Length; }
        internal string FilePath { get; }
        public long Length { get; }
        /// <summary>
        /// Close and Dispose do nothing in this stub, whereas Android's close the underlying file
        /// descriptor.
        /// </summary>
        public void Close() { }
        public override void Dispose() { }
    }

    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        private string _folder;

        public string Folder
        {
            get
            {
                if (_folder != null)
                    return _folder;
                string setting = Environment.GetEnvironmentVariable("ANDROID_ASSETS");
                if (!string.IsNullOrEmpty(setting))
                    return _folder = setting;
                for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "TelvaLia", "Assets");
                    if (Directory.Exists(candidate))
                        return _folder = candidate;
                }
                throw new DirectoryNotFoundException("No assets folder: set ANDROID_ASSETS");
            }
        }

        private string PathOf(string fileName)
        {
            string path = Path.Combine(Folder, fileName.Replace('\\', '/'));
            if (!File.Exists(path))
                throw new Java.IO.FileNotFoundException(fileName);
            return path;
        }

        public Stream Open(string fileName) => File.OpenRead(PathOf(fileName));

        public AssetFileDescriptor OpenFd(string fileName) => new AssetFileDescriptor(PathOf(fileName));

        public string[] List(string path) => Directory.Exists(Path.Combine(Folder, path))
            ? Directory.EnumerateFileSystemEntries(Path.Combine(Folder, path)).Select(Path.GetFileName).ToArray()
            : new string[0];
    }

    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int color) { DefaultColor = color; }
        public int DefaultColor { get; }
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color.ToArgb());
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
}
