// Stand-in for Android.OS (Mono.Android): Build.VERSION.SdkInt (setting ANDROID_SDK_INT, default 28), the
// storage Environment (external storage mounted, in the folder of setting ANDROID_EXTERNAL_STORAGE, default
// the user's home folder), Bundle, Binder, and Looper/Handler running posted work in order on one UI thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The Android version this host plays: setting ANDROID_SDK_INT, default 28.</summary>
            public static BuildVersionCodes SdkInt =>
                (BuildVersionCodes)(int.TryParse(System.Environment.GetEnvironmentVariable("ANDROID_SDK_INT"), out int sdk) ? sdk : 28);
        }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";
        public static string ExternalStorageState => MediaMounted;
        public static Java.IO.File RootDirectory => new Java.IO.File("/");
        /// <summary>The phone's internal storage (/sdcard): setting ANDROID_EXTERNAL_STORAGE, default the user's home folder.</summary>
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(System.Environment.GetEnvironmentVariable("ANDROID_EXTERNAL_STORAGE") is string dir && dir.Length > 0
            ? dir : System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));
        public static bool IsExternalStorageManager => true;
    }

    public partial class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool ContainsKey(string key) => _values.ContainsKey(key);
        public void PutString(string key, string value) => _values[key] = value;
        public void PutStringArray(string key, string[] value) => _values[key] = value;
        public void PutInt(string key, int value) => _values[key] = value;
        public void PutBoolean(string key, bool value) => _values[key] = value;
        public string GetString(string key) => _values.TryGetValue(key, out object v) ? v as string : null;
        public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public string[] GetStringArray(string key) => _values.TryGetValue(key, out object v) ? v as string[] : null;
        public int GetInt(string key) => GetInt(key, 0);
        public int GetInt(string key, int defaultValue) => _values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public bool GetBoolean(string key, bool defaultValue = false) => _values.TryGetValue(key, out object v) && v is bool b ? b : defaultValue;
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    /// <summary>A thread that runs the work posted to it, one item after the other.</summary>
    public sealed class Looper
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        private Looper(string name)
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = name };
            _thread.Start();
        }

        public static Looper MainLooper { get; } = new Looper("main");

        public Thread Thread => _thread;

        public bool IsCurrentThread => Thread.CurrentThread == _thread;

        internal void Enqueue(Action action) => _queue.Add(action);

        private void Loop()
        {
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception on Android's UI thread ends the app; here it is reported and the loop goes on.
                    Android.Util.Log.Error("Looper", e.ToString());
                }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper _looper;

        public Handler(Looper looper) { _looper = looper; }

        /// <summary>The handler of the UI thread.</summary>
        public static Handler Main { get; } = new Handler(Looper.MainLooper);

        public bool Post(Action action)
        {
            _looper.Enqueue(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => _looper.Enqueue(action));
            return true;
        }

        /// <summary>Returns once the work posted before has run (at once on this handler's own thread).</summary>
        public void WaitIdle() => RunAndWait(() => { });

        /// <summary>Runs the action on this handler's thread and waits for it (inline when already there).</summary>
        public void RunAndWait(Action action)
        {
            if (_looper.IsCurrentThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _looper.Enqueue(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
