// Stand-in for Android.Content.Context, ContextWrapper, ContentResolver and Android.App.Application
// (Mono.Android): one application on this machine. Its files lie under the data folder of the
// Xamarin.Essentials stand-in (setting TELVALIA_DATA), its assets in the app's Assets folder (AssetManager),
// its strings in the app's resources; broadcasts go to the receivers registered in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.Res;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0, Append = 32768 }

    public partial class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";
        public const string NotificationService = "notification";
        public const string SearchService = "search";
        public const string AudioService = "audio";

        private static readonly object sync = new object();
        private static readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        private static readonly Dictionary<string, Intent> stickyIntents = new Dictionary<string, Intent>();
        private static readonly ContentResolver contentResolver = new ContentResolver();

        static Context()
        {
            Android.Media.SoundCard.Install();
            // The app runs many endless and sleeping tasks on the thread pool (input, pipeline,
            // playback and painting loops): the pool gets threads for them at once instead of
            // adding them slowly while the app's work waits.
            System.Threading.ThreadPool.GetMinThreads(out int workers, out int io);
            System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, 128), io);
        }

        public virtual AssetManager Assets => AssetManager.Instance;
        public virtual Resources Resources => Resources.System;
        public virtual Context ApplicationContext => Android.App.Application.Context;
        public virtual ContentResolver ContentResolver => contentResolver;
        public virtual string PackageName => Android.App.Application.PackageNameSetting;

        public virtual Java.IO.File FilesDir => new Java.IO.File(Xamarin.Essentials.FileSystem.AppDataDirectory);

        /// <summary>The app's folder on "external" storage: a sibling of FilesDir, with the type as subfolder.</summary>
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            string path = Path.Combine(Path.GetDirectoryName(Xamarin.Essentials.FileSystem.AppDataDirectory), "external", type ?? "");
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public virtual Stream OpenFileOutput(string name, FileCreationMode mode)
        {
            return new FileStream(Path.Combine(FilesDir.Path, name), mode == FileCreationMode.Append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }

        public string GetString(int resId) => Resources.GetString(resId);

        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);

        /// <summary>Registers the receiver; returns the last sticky broadcast that matches, which is also delivered.</summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Intent sticky;
            lock (sync)
            {
                receivers.Add((receiver, filter));
                sticky = filter.Actions.Select(a => stickyIntents.TryGetValue(a, out Intent i) ? i : null).FirstOrDefault(i => i != null);
            }
            if (sticky != null)
                Android.OS.Handler.Main.Post(() => receiver.OnReceive(this, sticky));
            return sticky;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (sync)
                receivers.RemoveAll(r => r.receiver == receiver);
        }

        /// <summary>Delivers the intent to each registered receiver whose filter names its action, on the UI thread.</summary>
        public virtual void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> matching;
            lock (sync)
                matching = receivers.Where(r => r.filter.Actions.Contains(intent.Action)).Select(r => r.receiver).ToList();
            foreach (BroadcastReceiver receiver in matching)
                Android.OS.Handler.Main.Post(() => receiver.OnReceive(this, intent));
        }

        /// <summary>As SendBroadcast, and kept for receivers that register later (HEADSET_PLUG is such a broadcast).</summary>
        public virtual void SendStickyBroadcast(Intent intent)
        {
            lock (sync)
                stickyIntents[intent.Action] = intent;
            SendBroadcast(intent);
        }
    }

    public partial class ContextWrapper : Context
    {
        public ContextWrapper() { }
        public ContextWrapper(Context baseContext) { BaseContext = baseContext; }
        public Context BaseContext { get; private set; }
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>Opens a file:// uri, or a content:// uri of a file provider (content://authority/root/absolute/path).</summary>
        public System.IO.Stream OpenInputStream(Android.Net.Uri uri)
        {
            string path = uri.Path;
            if (uri.Scheme == "content")
                path = path.Substring(path.IndexOf("/root/", StringComparison.Ordinal) + "/root".Length);
            return File.OpenRead(path);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public IntentFilter() { }
        public IntentFilter(string action) { Actions.Add(action); }
        public void AddAction(string action) => Actions.Add(action);
    }
}

namespace Android.App
{
    public partial class Application : Android.Content.ContextWrapper
    {
        private static Android.Content.Context context;

        /// <summary>The package name: setting ANDROID_PACKAGE_NAME, default com.example.app.</summary>
        internal static string PackageNameSetting => System.Environment.GetEnvironmentVariable("ANDROID_PACKAGE_NAME") is string name && name.Length > 0 ? name : "com.example.app";

        /// <summary>The application's context; made on first use.</summary>
        public static Android.Content.Context Context
        {
            get => context ??= new Application();
            set => context = value;
        }
    }
}

namespace Android.Content
{
    /// <summary>Declares a broadcast receiver to the system (here: no effect; receivers register at run time).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
    }
}
