// Stand-in for Android.Util (Mono.Android): Log writes "level/tag: message" to standard error; DisplayMetrics
// describes the screen this host plays (setting ANDROID_DISPLAY as WIDTHxHEIGHT, default 1080x1920, 420 dpi);
// IAttributeSet is what layouts pass to view constructors; SparseBooleanArray is a sparse int -> bool map.
using System;
using System.Collections.Generic;

namespace Android.Util
{
    public static class Log
    {
        private static readonly object sync = new object();

        private static int Write(string level, string tag, string format, object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (sync)
                Console.Error.WriteLine(level + "/" + tag + ": " + text);
            return text.Length;
        }

        public static int Verbose(string tag, string msg, params object[] args) => Write("V", tag, msg, args);
        public static int Debug(string tag, string msg, params object[] args) => Write("D", tag, msg, args);
        public static int Info(string tag, string msg, params object[] args) => Write("I", tag, msg, args);
        public static int Warn(string tag, string msg, params object[] args) => Write("W", tag, msg, args);
        public static int Error(string tag, string msg, params object[] args) => Write("E", tag, msg, args);
    }

    public interface IAttributeSet
    {
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// A new Android DisplayMetrics holds zeros until it is filled from a display; this stub
        /// starts with a screen size instead.
        /// </summary>
        public DisplayMetrics()
        {
            string[] size = (Environment.GetEnvironmentVariable("ANDROID_DISPLAY") ?? "").Split('x');
            WidthPixels = size.Length == 2 && int.TryParse(size[0], out int w) ? w : 1080;
            HeightPixels = size.Length == 2 && int.TryParse(size[1], out int h) ? h : 1920;
        }

        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Xdpi { get; set; } = 420;
        public float Ydpi { get; set; } = 420;
        /// <summary>
        /// Here Density is derived from Ydpi and cannot be set; on Android it is a field of its
        /// own.
        /// </summary>
        public float Density => Ydpi / 160f;
    }

    public class SparseBooleanArray : Java.Lang.Object
    {
        private readonly SortedDictionary<int, bool> _values = new SortedDictionary<int, bool>();
        public bool Get(int key) => _values.TryGetValue(key, out bool v) && v;
        public void Put(int key, bool value) => _values[key] = value;
        public void Delete(int key) => _values.Remove(key);
        public int Size() => _values.Count;
        public void Clear() => _values.Clear();
    }
}
