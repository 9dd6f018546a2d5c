/*
 * Holds parsed XML settings documents keyed by their file path, loaded eagerly at creation. Only
 * entries whose key is an existing file are written back to disk.
 */
using SolnoLor.Common.FileIO;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace GalmeTix.FileIO
{
    public class XmlSettingsWindows : AbstractXmlSettings
    {
        private int readonlyDocsCount = 0;

        private XmlSettingsWindows(SortedDictionary<string, XDocument> xmlDocDict, string defaultDocKey)
            : base(xmlDocDict, defaultDocKey)
        {
        }

        /// <summary>
        /// Loads every path in order, and the first path becomes the default key. A duplicate path
        /// throws on Add, and an empty list throws when element zero is read.
        /// </summary>
        public static XmlSettingsWindows Create(List<string> xDocPaths)
        {
            SortedDictionary<string, XDocument> xmlDocDict = new SortedDictionary<string, XDocument>();
            foreach (string xDocPath in xDocPaths)
            {
                XDocument xParsedFile = XDocument.Load(xDocPath);
                xmlDocDict.Add(xDocPath, xParsedFile);
            }
            XmlSettingsWindows settings = new XmlSettingsWindows(xmlDocDict, xDocPaths[0]);
            return settings;
        }

        public static XmlSettingsWindows Create(string xDocPath)
        {
            return Create(new List<string>() { xDocPath });
        }

        public override bool save()
        {
            foreach (KeyValuePair<string, XDocument> pair in xmlDocDict)
            {
                // Check if path exists since read only files are empty documents
                if (File.Exists(pair.Key))
                {
                    pair.Value.Save(pair.Key);
                }
            }
            return true;
        }

        public void AddXmlDocToSettings(string filepath)
        {
            XDocument xDoc = XDocument.Load(filepath);
            addXmlDocToSettings(filepath, xDoc);
        }

        /// <summary>
        /// Read-only documents get keys "&amp;0", "&amp;1" and so on from a per-instance counter,
        /// so save skips them as long as no file with that name exists.
        /// </summary>
        public void AddReadOnlyXmlDocToSettings(XDocument readOnlyXDoc)
        {
            string filepath = "&" + readonlyDocsCount.ToString();
            readonlyDocsCount++;
            xmlDocDict.Add(filepath, readOnlyXDoc);
        }
    }
}
