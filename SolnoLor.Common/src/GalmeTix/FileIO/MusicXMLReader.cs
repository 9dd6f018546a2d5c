using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalmeTix.FileIO
{
    public static class MusicXMLReader
    {
        #region private fields
        private static readonly string _dtdString = "<!DOCTYPE";
        private static readonly string _tagOpener = "<";
        private static readonly string _tagCloser = ">";
        #endregion

        public static XDocument extractSheetFromMxl(Stream filestream)
        {
            XDocument filexml = null;
            using (ZipArchive mxl = new ZipArchive
                (filestream, ZipArchiveMode.Read, true))
            {
            foreach (ZipArchiveEntry entry in mxl.Entries)
            {
                string filename = entry.FullName;
                if (filename.Contains("META-INF/container.xml"))
                {
                    continue;
                }
                string extension = Path.GetExtension(filename);
                if (extension == null
                    || (extension != ".xml" && extension != ".musicxml"))
                {
                    continue;
                }
                MemoryStream memory = new MemoryStream();
                using (Stream stream = entry.Open())
                {
                    stream.CopyTo(memory);
                }
                filexml = loadXDocument(memory);
                break;
            }
            }
            return filexml;
        }

        /// <summary>
        /// Loads the musicxml data from a stream as XDocument.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static XDocument loadXDocument(Stream stream)
        {
            stream = removeDocTypeTag(stream);
            XDocument doc = XDocument.Load(stream);
            return doc;
        }
        /// <summary>
        /// This is necessary because it is possible to remove characters like & and #
        /// from the xml as specified by the DTD.
        /// A standard Xml parser won't say anything about missing characters unless
        /// using a dtd (or xsd)
        /// 
        /// At least in some cases the xml says the DTD should be validated, but the DTD
        /// is missing, so for the sake of not having an exception and saving imports, we
        /// remove the doctype tag.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static MemoryStream removeDocTypeTag(Stream stream)
        {
            // Ignore all lines until the '>' closing tag of the '<!DOCTPYE' opening tag is reached.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream, detectDeclaredEncoding(stream));
            MemoryStream readerMem = new MemoryStream();
            StreamWriter sw = new StreamWriter(readerMem);
            bool changedEncoding = false;
            // Regex to replace the encoding setting of the xml declaration tag
            string encodingRexexStr = " encoding=[\"'](.+?['\"])";
            string replaceString = "";
            Regex encodingRegex = new Regex(encodingRexexStr);
            bool hasReachedClosingTag = false;
            int tagOpenerCount = 0;
            int tagCloserCount = 0;
            while (!(sr.Peek() < 0))
            {
                string line = sr.ReadLine();
                if (!changedEncoding)
                {
                    string replacedLine = encodingRegex.Replace(line, replaceString);
                    if (replacedLine.Length < line.Length)
                    {
                        changedEncoding = true;
                        line = replacedLine;
                    }
                }
                if (!hasReachedClosingTag)
                {
                    if (line.Contains(_dtdString))
                    {
                        line = line.Remove(line.IndexOf(_dtdString), _dtdString.Length);
                        tagOpenerCount = 1;
                    }
                    if (tagOpenerCount > 0)
                    {
                        for (int i = 0; i < line.Length; i++)
                        {
                            if (line[i].ToString().Equals(_tagOpener))
                            {
                                tagOpenerCount++;
                            }
                            else if (line[i].ToString().Equals(_tagCloser))
                            {
                                tagCloserCount++;
                                if (tagCloserCount == tagOpenerCount)
                                {
                                    line = line.Remove(0, i + 1);
                                    tagCloserCount = tagOpenerCount = 0;
                                    hasReachedClosingTag = true;
                                    break;
                                }
                            }
                        }
                        if (tagOpenerCount != tagCloserCount)
                        {
                            line = string.Empty;
                        }
                    }
                }
                if (!line.Equals(string.Empty))
                {
                    sw.WriteLine(line);
                }
            }
            sr.Close();
            sr.Dispose();
            sw.Flush();
            readerMem.Position = 0;
            return readerMem;
        }

        private static Encoding detectDeclaredEncoding(Stream stream)
        {
            byte[] head = new byte[256];
            int read = stream.Read(head, 0, head.Length);
            stream.Position = 0;
            string text = Encoding.ASCII.GetString(head, 0, read);
            Match match = Regex.Match(text, "encoding=[\"']([A-Za-z0-9._:-]+)[\"']");
            if (match.Success)
            {
                try
                {
                    return Encoding.GetEncoding(match.Groups[1].Value);
                }
                catch (ArgumentException)
                {
                }
            }
            return Encoding.UTF8;
        }
    }
}
