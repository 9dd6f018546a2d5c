// Stand-in for the catalogues behind the sheet-music store and MuseScore: the scores are the MusicXML
// files of one folder; title, composer, instruments and parts are read from each file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace WebServices
{
    public class CatalogueScore
    {
        public int Id;
        public string Secret;
        public string Path;
        public string Title;
        /// <summary>As the file writes it, and as "Last, First", the store's form.</summary>
        public string ComposerName;
        public string Composer;
        public string Opus;
        public string Encoder;
        public string[] Instruments;
        /// <summary>General MIDI programs of the parts, counted from 0.</summary>
        public int[] Programs;
        public DateTime Added;
        /// <summary>Times of the counted downloads (store) and of the file fetches (MuseScore views).</summary>
        public readonly List<DateTime> Downloads = new List<DateTime>();
        public readonly List<DateTime> Views = new List<DateTime>();

        public string Text => (Title + " " + Composer + " " + string.Join(" ", Instruments)).ToLowerInvariant();

        /// <summary>True when every word of the search text is in the title, composer or instruments.</summary>
        public bool Matches(string search) =>
            (search ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).All(Text.Contains);
    }

    public static class Catalogue
    {
        /// <summary>
        /// Reads the *.xml and *.musicxml files of a folder, numbered 1, 2, ... in file name order.
        /// </summary>
        public static List<CatalogueScore> Read(string folder)
        {
            var files = Directory.GetFiles(folder).Where(f => f.EndsWith(".xml") || f.EndsWith(".musicxml")).OrderBy(f => f, StringComparer.Ordinal);
            var scores = new List<CatalogueScore>();
            foreach (string file in files)
            {
                XDocument doc;
                using (var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                    doc = XDocument.Load(reader);
                XElement root = doc.Root;
                var parts = root.Element("part-list")?.Elements("score-part").ToList() ?? new List<XElement>();
                scores.Add(new CatalogueScore
                {
                    Id = scores.Count + 1,
                    Secret = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)), 0, 5).ToLowerInvariant(),
                    Path = file,
                    Title = root.Element("work")?.Element("work-title")?.Value ?? root.Element("movement-title")?.Value ?? System.IO.Path.GetFileNameWithoutExtension(file),
                    ComposerName = root.Element("identification")?.Elements("creator").FirstOrDefault(c => (string)c.Attribute("type") == "composer")?.Value?.Trim() ?? "",
                    Opus = root.Element("work")?.Element("work-number")?.Value ?? "",
                    Encoder = root.Element("identification")?.Element("encoding")?.Element("encoder")?.Value ?? "",
                    Instruments = parts.Select(p => p.Element("part-name")?.Value ?? "").ToArray(),
                    Programs = parts.Select(p => (int?)p.Element("midi-instrument")?.Element("midi-program") - 1 ?? 0).ToArray(),
                    Added = File.GetLastWriteTimeUtc(file),
                });
                scores[^1].Composer = LastFirst(scores[^1].ComposerName);
            }
            return scores;
        }

        /// <summary>
        /// "Johann Sebastian Bach" becomes "Bach, Johann Sebastian"; a name with a comma stays as it is;
        /// no composer gives "Unknown, unknown".
        /// </summary>
        private static string LastFirst(string name)
        {
            if (name == "")
                return "Unknown, unknown";
            if (name.Contains(','))
                return name;
            int space = name.LastIndexOf(' ');
            return space < 0 ? name + ", " : name.Substring(space + 1) + ", " + name.Substring(0, space);
        }
    }
}
