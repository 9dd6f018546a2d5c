// Stand-in for Android's compiled resource table (resources.arsc): the app's resource ids come from its
// Resource class (TelvaLia.Resource, const ints) and their values are read at run time from the app's
// Resources folder (values/*.xml, layout/*.xml, menu/*.xml), as Android reads them from the APK.
// Setting: TELVALIA_RESOURCES = the Resources folder; default: the first TelvaLia/Resources found walking up
// from the program's folder. Framework ids (android.R, 0x01......) are answered from a small built-in table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.Res
{
    public static class ResourceTable
    {
        private static readonly object sync = new object();
        private static Type resourceClass;
        private static string folder;
        private static Dictionary<int, (string Kind, string Name)> names;
        private static Dictionary<string, int> ids;
        private static Dictionary<string, XElement> values;

        // android.R values as the framework numbers them
        private static readonly Dictionary<int, (string Kind, string Name, string Text)> framework = new Dictionary<int, (string, string, string)>
        {
            { Android.Resource.String.Ok, ("string", "ok", "OK") },
            { Android.Resource.String.Cancel, ("string", "cancel", "Cancel") },
            { Android.Resource.String.DialogAlertTitle, ("string", "dialog_alert_title", "Alert") },
        };

        /// <summary>The app's Resource class; default TelvaLia.Resource from the loaded TelvaLia assembly.</summary>
        public static Type ResourceClass
        {
            get { return resourceClass ?? (resourceClass = Type.GetType("TelvaLia.Resource, TelvaLia")); }
            set { lock (sync) { resourceClass = value; names = null; } }
        }

        public static string Folder
        {
            get
            {
                if (folder != null) return folder;
                string dir = Environment.GetEnvironmentVariable("TELVALIA_RESOURCES");
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); string.IsNullOrEmpty(dir) && d != null; d = d.Parent)
                {
                    if (Directory.Exists(Path.Combine(d.FullName, "TelvaLia", "Resources")))
                        dir = Path.Combine(d.FullName, "TelvaLia", "Resources");
                }
                return folder = dir ?? "Resources";
            }
            set { lock (sync) { folder = value; values = null; } }
        }

        private static void Load()
        {
            lock (sync)
            {
                if (names == null)
                {
                    var n = new Dictionary<int, (string, string)>();
                    var i = new Dictionary<string, int>();
                    foreach (Type nested in ResourceClass?.GetNestedTypes() ?? new Type[0])
                    {
                        foreach (FieldInfo f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                        {
                            int id = (int)f.GetValue(null);
                            string kind = nested.Name.ToLowerInvariant();
                            n[id] = (kind, f.Name);
                            i[kind + "/" + f.Name] = id;
                        }
                    }
                    ids = i;
                    names = n;
                }
                if (values == null)
                {
                    var v = new Dictionary<string, XElement>();
                    string dir = Path.Combine(Folder, "values");
                    if (Directory.Exists(dir))
                    {
                        foreach (string file in Directory.GetFiles(dir, "*.xml"))
                        {
                            foreach (XElement e in XDocument.Load(file).Root.Elements())
                            {
                                string kind = e.Name.LocalName == "string-array" || e.Name.LocalName == "integer-array" ? "array" : e.Name.LocalName;
                                v[kind + "/" + (string)e.Attribute("name")] = e;
                            }
                        }
                    }
                    values = v;
                }
            }
        }

        /// <summary>"kind/name" of an id, e.g. "id/fab_play_pause"; null when unknown.</summary>
        public static string NameOf(int id)
        {
            Load();
            if (framework.TryGetValue(id, out var fw)) return "android:" + fw.Kind + "/" + fw.Name;
            return names.TryGetValue(id, out var n) ? n.Kind + "/" + n.Name : null;
        }

        public static int IdOf(string kind, string name)
        {
            Load();
            if (ids.TryGetValue(kind + "/" + name, out int id)) return id;
            var fw = framework.FirstOrDefault(p => p.Value.Kind == kind && p.Value.Name == name);
            if (fw.Value.Name != null) return fw.Key;
            throw new Resources.NotFoundException("Resource " + kind + "/" + name + " not found");
        }

        /// <summary>The id of a reference such as "@+id/x", "@string/y" or "@android:string/ok"; 0 for no reference.</summary>
        public static int IdOfReference(string reference)
        {
            if (string.IsNullOrEmpty(reference) || reference[0] != '@') return 0;
            string r = reference.Substring(1).TrimStart('+').Replace("android:", "");
            int slash = r.IndexOf('/');
            return IdOf(r.Substring(0, slash), r.Substring(slash + 1));
        }

        /// <summary>A literal attribute value, or the text a "@string/x" reference names.</summary>
        public static string Text(string value)
        {
            return value != null && value.StartsWith("@") ? GetString(IdOfReference(value)) : value;
        }

        private static XElement Value(int id, string kind)
        {
            string name = NameOf(id);
            Load();
            if (name == null || !values.TryGetValue(name, out XElement e) || !name.StartsWith(kind + "/"))
                throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            return e;
        }

        private static string Unescape(string text)
        {
            text = text.Trim();
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2);
            return text.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\t", "\t");
        }

        public static string GetString(int id)
        {
            if (framework.TryGetValue(id, out var fw)) return fw.Text;
            return Text(Unescape(Value(id, "string").Value));
        }

        public static string[] GetStringArray(int id)
        {
            return Value(id, "array").Elements("item").Select(e => Text(Unescape(e.Value))).ToArray();
        }

        /// <summary>The colour as ARGB (#RGB, #ARGB, #RRGGBB and #AARRGGBB are read as Android reads them).</summary>
        public static int GetColor(int id)
        {
            string text = Value(id, "color").Value.Trim();
            if (text.StartsWith("@")) return GetColor(IdOfReference(text));
            string hex = text.TrimStart('#');
            if (hex.Length <= 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            uint argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length == 6) argb |= 0xff000000;
            return unchecked((int)argb);
        }

        /// <summary>The root element of a layout or menu file named by its id.</summary>
        public static XElement GetXml(int id)
        {
            string name = NameOf(id);
            if (name == null) throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            string path = Path.Combine(Folder, name + ".xml");
            if (!File.Exists(path)) throw new Resources.NotFoundException("File " + path + " from resource ID #0x" + id.ToString("x"));
            return XDocument.Load(path).Root;
        }
    }
}

namespace Android
{
    /// <summary>The framework's permission names (Manifest.permission) that the app asks for.</summary>
    public static class Manifest
    {
        public static class Permission
        {
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }

    /// <summary>Stand-in for the framework's android.R ids that the app uses.</summary>
    public static class Resource
    {
        public static class String
        {
            public const int Cancel = 0x01040000;
            public const int Ok = 0x0104000a;
            public const int DialogAlertTitle = 0x01040014;
        }

        public static class Attribute
        {
            public const int StateChecked = 0x010100a0;
        }
    }
}
