// Stand-in for the Xamarin.Essentials package (whose members throw on plain .NET): only the members that
// the project calls, doing plain work on this machine. Preferences are kept in a file, the platform is Android,
// FileSystem's folders lie under one data folder (setting TELVALIA_DATA, default: the user's local data folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum DevicePlatform { Unknown, Android }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
        /// <summary>
        /// This is the host machine's own OS version from Environment.OSVersion, not the Android
        /// release that Xamarin.Essentials reports on a device.
        /// </summary>
        public static Version Version => Environment.OSVersion.Version;
    }

    public static class FileSystem
    {
        public static string AppDataDirectory => Folder("files");
        public static string CacheDirectory => Folder("cache");

        internal static string Folder(string name)
        {
            string root = Environment.GetEnvironmentVariable("TELVALIA_DATA");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TelvaLia");
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }
    }

    public static class Preferences
    {
        private static readonly object sync = new object();
        private static string FilePath => Path.Combine(FileSystem.Folder("shared_prefs"), "preferences.txt");

        private static Dictionary<string, string> Load()
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            return File.ReadAllLines(FilePath).Where(l => l.Contains('=')).ToDictionary(l => Uri.UnescapeDataString(l.Substring(0, l.IndexOf('='))), l => Uri.UnescapeDataString(l.Substring(l.IndexOf('=') + 1)));
        }

        private static T Get<T>(string key, T defaultValue, Func<string, T> parse)
        {
            lock (sync)
                return Load().TryGetValue(key, out string text) ? parse(text) : defaultValue;
        }

        private static void Put(string key, string value)
        {
            lock (sync)
            {
                Dictionary<string, string> all = Load();
                all[key] = value;
                File.WriteAllLines(FilePath, all.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            }
        }

        public static string Get(string key, string defaultValue) => Get(key, defaultValue, s => s);
        public static bool Get(string key, bool defaultValue) => Get(key, defaultValue, bool.Parse);
        public static int Get(string key, int defaultValue) => Get(key, defaultValue, s => int.Parse(s, CultureInfo.InvariantCulture));
        public static float Get(string key, float defaultValue) => Get(key, defaultValue, s => float.Parse(s, CultureInfo.InvariantCulture));
        /// <summary>
        /// A null string is stored as "", so a later Get returns "" instead of its default;
        /// Xamarin.Essentials removes the key when null is set.
        /// </summary>
        public static void Set(string key, string value) => Put(key, value ?? "");
        public static void Set(string key, bool value) => Put(key, value.ToString());
        public static void Set(string key, int value) => Put(key, value.ToString(CultureInfo.InvariantCulture));
        public static void Set(string key, float value) => Put(key, value.ToString(CultureInfo.InvariantCulture));
    }

    public static class Clipboard
    {
        /// <summary>
        /// The text is kept only in this static field, inside this process, and starts as "";
        /// Xamarin.Essentials uses the system clipboard, which other apps share.
        /// </summary>
        private static string text = "";
        public static Task<string> GetTextAsync() => Task.FromResult(text);
        public static Task SetTextAsync(string value) { text = value ?? ""; return Task.CompletedTask; }
    }
}
