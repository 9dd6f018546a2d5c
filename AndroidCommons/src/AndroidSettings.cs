/*
 * Keeps application settings as XML documents in the app's private files directory.
 * RetrieveAndroidSettingsFile loads settings.xml from there. On first run it instead copies the
 * bundled asset of the same name into place and returns that document. The constructor takes a
 * dictionary of documents keyed by file name, and save writes each one back and reports whether
 * all writes succeeded.
 */
using System;
using System.Xml.Linq;
using SolnoLor.Common.Enums;
using SolnoLor.Common.FileIO;
using SolnoLor.Common.Logging;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Android.Content;
using System.Xml;

namespace AndroidCommons
{
    public class AndroidSettings : AbstractXmlSettings
    {
        private const string _settingsFileName = "settings.xml";

        private readonly Context _context;
        public AndroidSettings(SortedDictionary<string, XDocument> xmlSettingsDocs, string defaultSettingsFileKey, 
            Context context) :
            base(xmlSettingsDocs, defaultSettingsFileKey)
        {
            _context = context;
        }


        /// <summary>
        /// Any failure, whether in reading the stored file or in copying the asset, is logged and
        /// rethrown as FileNotFoundException with the original as its inner exception.
        /// </summary>
        public static XDocument RetrieveAndroidSettingsFile(Context context)
        {
            try
            {
                // FilesDir is the directory OpenFileOutput writes to, so files written by save are
                // found here on the next start.
                string settingsFilePath = context.FilesDir.AbsolutePath + Path.DirectorySeparatorChar + _settingsFileName;

                if (File.Exists(settingsFilePath))
                {
                    XDocument xDoc;
                    using (FileStream inStream = File.OpenRead(settingsFilePath))
                    {
                        xDoc = XDocument.Load(inStream);
                    }

                    Logger.DefaultLogger.log(LogLevel.Info, "AndroidSettings.RetrieveAndroidSettingsFile",
                        "Successfully read settings xml");

                    return xDoc;
                }

                // The asset is parsed and written out before being returned, so the next call
                // reads the copy instead of the asset.
                Stream outStream = File.OpenWrite(settingsFilePath);
                XmlWriter writer = new XmlTextWriter(outStream, Encoding.UTF8);
                Stream assetStream = context.Assets.Open(_settingsFileName);
                XDocument defaultDoc = XDocument.Load(assetStream);
                defaultDoc.Save(writer);
                writer.Close();
                outStream.Close();
                assetStream.Close();

                Logger.DefaultLogger.log(LogLevel.Error, "AndroidSettings.RetrieveAndroidSettingsFile",
                    "Settings xml not found. Created new default");

                return defaultDoc;
            }
            catch (Exception e)
            {
                Logger.DefaultLogger.logError(LogLevel.Error, "AndroidSettings.RetrieveAndroidSettingsFile",
                    "Error reading settings xml", e);
                throw new FileNotFoundException("A settings file could not be retrieved.", e);
            }

        }

        /// <summary>
        /// Returns false instead of throwing when the file cannot be opened or written.
        /// </summary>
        private bool saveSingleXMLFile(XDocument xDoc, string fileName)
        {
            Stream outStream; 
            XmlTextWriter writer; 

            try
            {
                // Private mode replaces any existing file of that name.
                outStream = _context.OpenFileOutput(fileName, FileCreationMode.Private);
                writer = new XmlTextWriter(outStream, Encoding.UTF8);
                writer.Formatting = System.Xml.Formatting.Indented;
            }
            catch (Exception exc)
            {
                Logger.DefaultLogger.logError(LogLevel.Error, "AndroidSettings.Save",
                    "Error opening settings xml for writing.", exc);
                return false;
            }

            try
            {
                xDoc.Save(writer);
                writer.Close();
                outStream.Close();
                return true;
            }
            catch
            {
                // A first failed write is retried once with the same writer and stream before
                // giving up.
                try
                {
                    xDoc.Save(writer);
                    writer.Close();
                    outStream.Close();
                    return true;
                }
                catch (Exception exc)
                {
                    Logger.DefaultLogger.logError(LogLevel.Error, "AndroidSettings.Save",
                        "Error writing out settings xml.", exc);
                    writer.Close();
                    outStream.Close();
                    return false;
                }
            }
        }

        public override bool save()
        {
            bool allSuccessful = true;
            // The dictionary's keys are used as file names.
            foreach (var kvPair in xmlDocDict)
            {
                // Every file is saved, even after an earlier failure.
                allSuccessful = saveSingleXMLFile(kvPair.Value, kvPair.Key) && allSuccessful;
            }

            return allSuccessful;
        }
    }

    public class Localize
    {

        /// <summary>
        /// Returns a culture for the device's two-letter language code, or English when that code
        /// cannot be read.
        /// </summary>
        public static System.Globalization.CultureInfo GetCurrentCultureInfo()
        {
            //An error has been observed on some devices in rare cases. If
            //device language is not set in regional settings, 'Default'
            //may cause a NullReferenceException. As workaround, we catch
            //the exception and use English language.
            string language = "en";
            try
            {
                // Takes the first two characters of the locale string, e.g. "de" from "de_DE"; a
                // shorter string throws and leaves "en".
                language = Java.Util.Locale.Default.ToString().Substring(0, 2);
            }
            catch (Exception)
            {
            }
            return new System.Globalization.CultureInfo(language);
        }
    }
}
