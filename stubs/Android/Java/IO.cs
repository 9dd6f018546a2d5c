// Stand-in for Java.IO.File and IFileFilter (Mono.Android's Java binding) over System.IO: a path that may or
// may not exist, listed, created and tested on this machine's file system; the phone's /sdcard is the folder
// of Android.OS.Environment.ExternalStorageDirectory.
using System.IO;
using System.Linq;

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    public interface IFileFilter
    {
        bool Accept(File pathname);
    }

    public partial class File : Java.Lang.Object
    {
        public static readonly string Separator = "/";

        private readonly string _path;

        /// <summary>The phone's internal storage, /sdcard, is the folder Environment.ExternalStorageDirectory names.</summary>
        public File(string path)
        {
            if (path == "/sdcard" || path.StartsWith("/sdcard/"))
                path = Android.OS.Environment.ExternalStorageDirectory.Path + path.Substring(7);
            _path = path.Length > 1 ? path.TrimEnd('/') : path;
        }

        public File(File parent, string child) : this(System.IO.Path.Combine(parent.Path, child)) { }

        public string Path => _path;
        public string AbsolutePath => System.IO.Path.GetFullPath(_path);
        public string Name => System.IO.Path.GetFileName(_path);
        public bool IsDirectory => Directory.Exists(_path);
        public bool IsFile => System.IO.File.Exists(_path);
        public bool Exists() => IsDirectory || IsFile;
        /// <summary>
        /// Only checks existence; Java's canRead also checks read permission.
        /// </summary>
        public bool CanRead() => Exists();
        public long Length() => IsFile ? new FileInfo(_path).Length : 0;

        public File ParentFile
        {
            get
            {
                string parent = System.IO.Path.GetDirectoryName(AbsolutePath);
                return parent == null ? null : new File(parent);
            }
        }

        public bool Mkdirs()
        {
            if (Exists())
                return false;
            // Throws if the folder can't be made, where Java's mkdirs returns false.
            Directory.CreateDirectory(_path);
            return true;
        }

        public bool Delete()
        {
            // Directory.Delete throws for a non-empty folder, where Java's delete returns false.
            if (IsFile) System.IO.File.Delete(_path);
            else if (IsDirectory) Directory.Delete(_path);
            else return false;
            return true;
        }

        /// <summary>Null when this is not a readable directory, as on Android.</summary>
        public File[] ListFiles(IFileFilter filter = null)
        {
            if (!IsDirectory)
                return null;
            try
            {
                return Directory.EnumerateFileSystemEntries(_path).Select(p => new File(p))
                    .Where(f => filter == null || filter.Accept(f)).ToArray();
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }

        public override string ToString() => _path;
        public override bool Equals(object obj) => obj is File other && other.AbsolutePath == AbsolutePath;
        public override int GetHashCode() => AbsolutePath.GetHashCode();
    }
}
