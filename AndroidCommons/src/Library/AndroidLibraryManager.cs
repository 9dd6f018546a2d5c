/*
 * Provides Android storage for the library manager base class. The library XML lives in the app's
 * internal files directory. Sheets and PNG thumbnails live in named directories under the app's
 * external files directory when external storage is mounted, and under internal storage otherwise.
 * Reads look in that directory, then in internal storage, then in the bundled DefaultXMLs assets,
 * so default sheets open without a stored copy. Most overrides log and return null or false on
 * failure, while readFile and copyStreamToFileLocation rethrow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Interfaces;
using System.Security.Cryptography;
using System.Xml.Linq;
using SolnoLor.Common.Enums;
using System.Xml.Schema;
using SolnoLor.MusicalScore.Library;
using SolnoLor.Midi;
using Android.Content;
using Android.Graphics;
using Xamarin.Essentials;
using Android.OS;
using System.Xml.Serialization;
using Path = System.IO.Path;

namespace AndroidCommons.Library
{
    public class AndroidLibraryManager : LibraryManager
    {
        /// <summary>
        /// Supplies the internal files directory, the external files directory and the asset
        /// manager for all file access here.
        /// </summary>
        private Context _context;

        /// <summary>
        /// the file name of the library xml file
        /// </summary>
        private string _libxml;

        /// <summary>
        /// The name of the directory in the isolated app data os storage
        /// where music sheet files are stored
        /// </summary>
        private string _sheetDirectoryName;

        /// <summary>
        /// The name of the directory in the isolated app data os storage
        /// where music sheet image files are stored
        /// </summary>
        protected readonly string _imageDirectoryName;

        /// <summary>
        /// Appended to the base name on both read and write, matching the PNG encoding used in
        /// writeImageFile.
        /// </summary>
        protected const string _thumbnailFileExtension = ".png";
        /// <summary>
        /// Set only through SetThumbnailImageSize and returned unchanged by getThumbnailImageSize.
        /// </summary>
        private SizeF_2D _size;
        /// <summary>
        /// In-memory copy of the library_showAsList preference.
        /// </summary>
        private bool _showLibraryAsList;

        public AndroidLibraryManager(Context ctx, string libraryXmlFileName, string musicXmlStorageDirectoryName, string thumbnailImageStorageDirectoryName)
            : base(new MidiReader())
        {
            // The fields are assigned first because prepareLibraryXml reads _context and _libxml.
            _context = ctx;
            _sheetDirectoryName = musicXmlStorageDirectoryName;
            _imageDirectoryName = thumbnailImageStorageDirectoryName;
            _libxml = libraryXmlFileName;

            // Passed to setLibraryXml as the namespace of the library document.
            XNamespace ps = "http://www.solnolor.com/PSLibrary.xsd";

            // prepareLibraryXml returns null when reading or seeding fails, and that null is
            // passed on to setLibraryXml as is.
            var lib = prepareLibraryXml(ps);
            setLibraryXml(lib, null, ps);

            // Preferences.Get falls back to false when the key has never been stored.
            _showLibraryAsList = Preferences.Get("library_showAsList", false);

            // Runs last and derives encryptionId from the device's Android ID.
            setEncryptionId();
        }

        /// <summary>
        /// Whether the library is shown as a list. The value is stored in the preferences.
        /// </summary>
        public bool ShowLibraryAsList
        {
            get { return _showLibraryAsList; }
            set
            {
                // Only an actual change is stored, so setting the same value again does not touch
                // preferences.
                if (_showLibraryAsList != value)
                {
                    _showLibraryAsList = value;
                    // When Xamarin.Essentials reports an unknown platform, the preference is not
                    // written and the new value lives only in this instance.
                    if (DeviceInfo.Platform != DevicePlatform.Unknown)
                    {
                        Preferences.Set("library_showAsList", _showLibraryAsList);
                    }

                };
            }
        }

        /// <summary>
        /// Returns the content of the library xml file as XDocument object
        /// </summary>
        /// <returns>XDocument of the library xml</returns>
        private XDocument prepareLibraryXml(XNamespace ps)
        {
            XDocument doc; //library xml object

            try
            {
                // The library XML is always read from FilesDir joined with _libxml, in internal
                // storage, whatever the external storage state.
                if (System.IO.File.Exists(_context.FilesDir.AbsolutePath + Java.IO.File.Separator + _libxml))
                {
                    XDocument tempDoc = XDocument.Load(_context.FilesDir.AbsolutePath + Java.IO.File.Separator + _libxml);
                    Logger.DefaultLogger.log(LogLevel.Info, "AndroidLibraryManager.prepareLibraryXml", "Successfully read library xml");
                    doc = tempDoc;
                }
                else
                {
                    //copies the default library xml file to the partitioned storage area.
                    string dest = copyFileFromAssetsToFilesDir(_libxml, _libxml);
                    // The seeded copy is parsed with DTD processing ignored. A null result from
                    // that parse becomes the result here.
                    XDocument defaultDoc = this.GetXDocumentFromFileLocation(dest);
                    Logger.DefaultLogger.log(LogLevel.Trace, "AndroidLibraryManager.prepareLibraryXml", "Library xml not found. Created new default");
                    doc = defaultDoc;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an asset copy that throws, is logged and ends in null
                // rather than an exception.
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.prepareLibraryXml", "Error reading library xml", ex);
                return null;
            }

            return doc;
        }

        /// <summary>
        /// Reads content from one asset location and write it to app data location
        /// </summary>
        /// <param name="assetFile">file asset</param>
        /// <param name="destFile">destination file data location</param>
        /// <returns>path of destination file</returns>
        public string copyFileFromAssetsToFilesDir(string assetFile, string destFile)
        {
            Stream input = null;
            Stream output = null;
            int length = 0;
            string dest;

            // destFile is joined to the internal FilesDir with the Java separator, so the copy
            // never goes to external storage.
            dest = _context.FilesDir.AbsolutePath + Java.IO.File.Separator + destFile;

            try
            {
                input = _context.Assets.Open(assetFile);
                // File.OpenWrite opens or creates the file and writes from its start.
                output = System.IO.File.OpenWrite(dest);

                byte[] buffer = new byte[1024];
                // Each pass writes only the length that Read returned, so a final partial chunk of
                // 300 bytes is written as 300, not 1024. A Read result of 0 marks the end of the
                // asset.
                while ((length = input.Read(buffer, 0, 1024)) != 0)
                {
                    output.Write(buffer, 0, length);
                }
            }
            catch (Exception)
            {
                // The rethrow hands the original exception to the caller, while the finally block
                // still closes both streams.
                throw;
            }
            finally
            {
                // Close errors are swallowed so that one failing close neither skips the other
                // stream nor masks an exception already in flight.
                if (input != null)
                {
                    try
                    {
                        input.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                if (output != null)
                {
                    try
                    {
                        output.Flush();
                        output.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return dest;
        }

        /// <summary>
        /// Checks whether an external storage (like SD memory card) is available to write files
        /// </summary>
        /// <returns>the directory available</returns>
        private string getAvailableStorageDirectory(string directoryName)
        {
            // External storage is used only in the MediaMounted state. Any other state, such as
            // read-only, falls back to internal storage.
            if (Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted))
            {
                // GetExternalFilesDir(null) is the app's own root on external storage. Mkdirs
                // creates missing parents, and its result is ignored because the directory may
                // already exist.
                Java.IO.File directory = new Java.IO.File(_context.GetExternalFilesDir(null) + Java.IO.File.Separator + directoryName);
                directory.Mkdirs();
                return directory.Path;
            }

            return getInternalStorageDirectory(directoryName);
        }

        /// <summary>
        /// Returns the internal app data os file storage location for the application
        /// </summary>
        /// <returns></returns>
        private string getInternalStorageDirectory(string directoryName)
        {
            // The internal counterpart: the directory under FilesDir is created on demand in the
            // same way.
            Java.IO.File directory = new Java.IO.File(_context.FilesDir.Path + Java.IO.File.Separator + directoryName);
            directory.Mkdirs();

            return directory.Path;
        }

        protected Stream readFile(string directory, string fileName)
        {
            try
            {
                // The lookup order is the preferred storage directory, then internal storage, then
                // the asset DefaultXMLs/directory/fileName. When no external storage is mounted,
                // the first two checks look at the same path.
                if (System.IO.File.Exists(getAvailableStorageDirectory(directory) + Path.DirectorySeparatorChar + fileName))
                {
                    // The caller owns the returned stream and must close it.
                    return System.IO.File.Open(getAvailableStorageDirectory(directory) + Path.DirectorySeparatorChar + fileName, FileMode.Open);
                }
                else if (System.IO.File.Exists(getInternalStorageDirectory(directory) + Path.DirectorySeparatorChar + fileName))
                {
                    return System.IO.File.Open(getInternalStorageDirectory(directory) + Path.DirectorySeparatorChar + fileName, FileMode.Open);
                }
                else
                {
                    // The asset is copied into memory and rewound to position 0, so the caller
                    // gets a stream with a known Length that starts at the first byte.
                    var ms = new MemoryStream();
                    using (var asset = _context.Assets.Open("DefaultXMLs" + Path.DirectorySeparatorChar + directory + Path.DirectorySeparatorChar + fileName))
                    {
                        asset.CopyTo(ms);
                    }
                    ms.Seek(0, SeekOrigin.Begin);
                    return ms;
                }

            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.readFile", "Error reading file " + fileName, ex);
                // A missing asset also surfaces here, where it is logged and rethrown to the
                // caller.
                throw;
            }
        }

        /// <summary>
        /// Opens a file to write data for write permission
        /// </summary>
        /// <param name="directory">storage directory where to create the new data file</param>
        /// <param name="fileName">file name where the written data should be stored in</param>
        /// <returns></returns>
        protected Stream createFile(string directory, string fileName)
        {
            try
            {
                // FileMode.Create truncates an existing file, so the new content fully replaces
                // the old.
                return System.IO.File.Open(getAvailableStorageDirectory(directory) + Path.DirectorySeparatorChar + fileName, FileMode.Create);
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.createFile", "Error reading file " + fileName, ex);
                // If the preferred location fails, internal storage is tried before giving up.
                try
                {
                    return System.IO.File.Open(getInternalStorageDirectory(directory) + Path.DirectorySeparatorChar + fileName, FileMode.Create);
                }
                catch (Exception exc)
                {
                    Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.createFile2", "Error reading file " + fileName, exc);
                    throw;
                }
            }
        }

        protected override bool fileExistsInAppDataDir(string filename)
        {
            // Only the file-name part of filename is checked, and only in the preferred storage
            // directory, not in internal storage or assets.
            return System.IO.File.Exists(getAvailableStorageDirectory(_sheetDirectoryName) + Path.DirectorySeparatorChar + Path.GetFileName(filename));
        }

        protected override bool writeLibraryXmlToFile(XDocument doc)
        {
            // The lock serializes saves made through this instance, so two writers cannot
            // interleave on the same file.
            lock (this)
            {
                try
                {
                    System.Console.WriteLine(doc.ToString());
                    // This is the same FilesDir path that prepareLibraryXml reads from.
                    var filename = _context.FilesDir.AbsolutePath + (Path.DirectorySeparatorChar) + _libxml;
                    doc.Save(filename);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.writeLibraryXmlToFile", "Error opening library xml for writing.", ex);
                    return false;
                }
            }
        }

        public override bool isAddingExternalSheetsSupported()
        {
            return true;
        }

        protected override string writeExternalSheetToLocation(XDocument sheet, string destinationFilename, string sourceFilePath)
        {
            Logger.DefaultLogger.log(LogLevel.Info, "AndroidLibraryManager.writeExternalSheetToLocation", "Starting to copy external sheet to storage location");


            try
            {
                var destProvFile = getAvailableStorageDirectory(_sheetDirectoryName) + Path.DirectorySeparatorChar + destinationFilename;
                // File.Copy without overwrite throws when the destination exists, so any older
                // copy is deleted first.
                if (System.IO.File.Exists(destProvFile))
                {
                    System.IO.File.Delete(destProvFile);
                }
                System.IO.File.Copy(sourceFilePath, destProvFile);
                // The full destination path is returned. On failure the error is logged and null
                // is returned.
                return destProvFile;

            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.writeExternalSheetToLocation", "Error while preparing to write musicxml " + Path.GetFileName(sourceFilePath) + " to library storage", ex);
                return null;
            }
        }

        protected override object readImageFile(string filename, ref LibrarySheet musicSheetParameterObject)
        {
            try
            {
                var imgfile = filename + _thumbnailFileExtension;
                // ImagePath is set to the relative name before the read, so it stays set even when
                // reading fails and null is returned.
                musicSheetParameterObject.ImagePath = new Uri(imgfile, UriKind.Relative);
                Stream imageFile = readFile(_imageDirectoryName, imgfile);

                // The buffer is sized from the stream Length, which both file streams and the
                // in-memory asset copy from readFile provide.
                byte[] imageBuffer = new byte[imageFile.Length];
                // Read is repeated until the buffer holds the whole image.
                int offset = 0;
                int read;
                while (offset < imageBuffer.Length && (read = imageFile.Read(imageBuffer, offset, imageBuffer.Length - offset)) > 0)
                {
                    offset += read;
                }
                imageFile.Close();

                // The decoded Android Bitmap is returned as object. BitmapFactory yields null for
                // bytes it cannot decode.
                return BitmapFactory.DecodeByteArray(imageBuffer, 0, imageBuffer.Length);
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.readImageFile", "Error reading thumbnail image " + filename, ex);
                return null;
            }

        }

        protected override Uri writeImageFile(string filename, object data)
        {
            try
            {
                // Thumbnails are stored as filename plus .png in the image directory, replacing
                // any existing file.
                var img = createFile(this._imageDirectoryName, filename + _thumbnailFileExtension);

                Bitmap thumb = data as Bitmap;

                if (!(data is Bitmap))
                {
                    throw new Exception("Could not cast passed data to bitmap.");
                }

                MemoryStream ms = new MemoryStream();
                // PNG is lossless, so the quality argument 0 does not reduce the image.
                thumb.Compress(Bitmap.CompressFormat.Png, 0, ms);
                var pngBytes = ms.ToArray();

                img.Write(pngBytes, 0, pngBytes.Length);
                img.Flush();
                img.Close();
                // The returned relative name matches the ImagePath that readImageFile sets, so
                // sheet1 gives sheet1.png.
                return new Uri(filename + _thumbnailFileExtension, UriKind.Relative);
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.writeImageFile", "Error writing thumbnail image " + filename, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns true when the deletes in the first attempt or the retry complete, and false only
        /// when the retry also throws. With no external storage mounted, both paths are the same.
        /// </summary>
        private bool deleteFile(string directoryPath, string filename)
        {
            try
            {
                // File.Delete does not throw for a missing file, so the copy in internal storage is
                // deleted as well. The catch retries internal storage when a delete itself fails.
                System.IO.File.Delete(getAvailableStorageDirectory(directoryPath) + (Path.DirectorySeparatorChar) + filename);
                System.IO.File.Delete(getInternalStorageDirectory(directoryPath) + (Path.DirectorySeparatorChar) + filename);
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    System.IO.File.Delete(getInternalStorageDirectory(directoryPath) + (Path.DirectorySeparatorChar) + filename);
                    return true;
                }
                catch (Exception e)
                {
                    Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.deleteFile", "Error deleting file " + filename, e);
                    return false;
                }

            }
        }

        protected override void deleteImageFile(string filename)
        {
            // The result of deleteFile is discarded, so a failed delete is only logged.
            deleteFile(_imageDirectoryName, filename);
        }

        /// <summary>
        /// Hashes the PNG encoding of the bitmap, made with the same Compress arguments as
        /// writeImageFile, so the hash matches the bytes that would be written. Non-Bitmap input
        /// yields null.
        /// </summary>
        protected override byte[] computeMd5Hash(object src)
        {
            var md5 = MD5.Create();

            byte[] hash;
            Bitmap thumb = src as Bitmap;

            if (thumb == null)
            {
                return null;
            }

            MemoryStream ms = new MemoryStream();
            thumb.Compress(Bitmap.CompressFormat.Png, 0, ms);
            var pngBytes = ms.ToArray();

            hash = md5.ComputeHash(pngBytes);

            return hash;
        }

        public override SizeF_2D getThumbnailImageSize()
        {
            return _size;
        }

        public void SetThumbnailImageSize(SizeF_2D size)
        {
            this._size = size;
        }

        public override void Dispose()
        {
        }

        protected override string copyStreamToFileLocation(Stream sourceStream, string filenameInLibDir, Boolean addTemporary = false)
        {
            try
            {
                // The source is rewound first, so the whole stream is copied whatever its
                // position, and it must therefore be seekable.
                sourceStream.Seek(0, SeekOrigin.Begin);
                // Directory parts of filenameInLibDir are dropped, so a/b/c.xml is stored and
                // returned as c.xml.
                using (var fs = System.IO.File.Create(getAvailableStorageDirectory(_sheetDirectoryName) + Path.DirectorySeparatorChar + Path.GetFileName(filenameInLibDir)))
                {
                    sourceStream.CopyTo(fs);
                    fs.Close();
                }
                return Path.GetFileName(filenameInLibDir);
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(SolnoLor.Common.Enums.LogLevel.Trace, "LibraryManagerWinRT.copyStreamToFileLocation", ex);
                // The caller ignores the returned name; the exception keeps it from adding the sheet.
                throw;
            }
        }

        protected override bool deleteSheetAndPreviewImage(LibrarySheet sheet)
        {
            // The image is deleted only if the sheet delete reported success, because the &&
            // short-circuits.
            var ret = deleteFile(_sheetDirectoryName, sheet.Filename);

            if (sheet.ImagePath != null)
            {
                // ImagePath holds the relative name written by writeImageFile, so its string form
                // is the file name in the image directory.
                ret = ret && deleteFile(_imageDirectoryName, sheet.ImagePath.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Reads the .xml file at the given path and returns it as an XDocument.
        /// Use this method when you have a file which is not yet in the library and
        /// you need to read it instead copying it first  to the libraries internal data storage.
        /// </summary>
        /// <param name="filePath">path of the file to access</param>
        /// <returns>XDocument of the file or null if it could not be read</returns>
        public XDocument GetXDocumentFromFileLocation(string filePath)
        {
            Logger.DefaultLogger.log(SolnoLor.Common.Enums.LogLevel.Info, "AndroidLibraryManager.GetSheetFileFromLibrary", "Starting to retrieve music sheet as XDocument from given storage location...");

            Stream stream;
            XmlTextReader reader; //xml reader for iso file        
            try
            {
                // Open errors are handled here, apart from the parse errors below: a missing file
                // throws, while other open failures give null.
                stream = System.IO.File.Open(filePath, FileMode.Open);
                reader = new XmlTextReader(stream);
                // No external resources are resolved and DTD declarations are skipped, so a
                // DOCTYPE in the file causes no fetch and no DTD parsing.
                reader.XmlResolver = null;
                reader.DtdProcessing = DtdProcessing.Ignore;
            }
            catch (FileNotFoundException fnfex)
            {
                throw new FileNotFoundException("Could not find or open file " + _sheetDirectoryName + Path.GetFileName(filePath));
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.GetSheetFileFromLibrary", "Error while preparing to read music xml " + Path.GetFileName(filePath) + " from library storage", ex);
                return null;
            }
            try
            {
                XDocument doc = XDocument.Load(reader);
                Logger.DefaultLogger.log(SolnoLor.Common.Enums.LogLevel.Info, "AndroidLibraryManager.GetSheetFileFromLibrary", "Successfully read music xml sheet: " + _sheetDirectoryName + Path.DirectorySeparatorChar + Path.GetFileName(filePath));
                return doc;

            }
            catch
            {
                try
                {
                    XDocument doc = XDocument.Load(reader);
                    Logger.DefaultLogger.log(SolnoLor.Common.Enums.LogLevel.Info, "AndroidLibraryManager.GetSheetFileFromLibrary", "Successfully read music xml sheet: " + _sheetDirectoryName + Path.DirectorySeparatorChar + Path.GetFileName(filePath));
                    return doc;
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.GetSheetFileFromLibrary", "Error reading music xml " + _sheetDirectoryName + Path.DirectorySeparatorChar + Path.GetFileName(filePath) + " from library storage", ex);
                    return null;
                }
                
            }
            finally
            {
                // Once the file has been opened, the reader and stream are closed on every return
                // path.
                reader.Close();
                reader.Dispose();
                stream.Close();
            }
        }

        /// <summary>
        /// Based on the LibrarySheet object the xml shall be loaded from and prepared
        /// for accessing as an XDocument is returned.
        /// Use this method instead of the GetMusicXmlFromLibrary method when you need
        /// direct access to the loaded Xml instead of wanting to work based on streams.
        /// </summary>
        /// <param name="librarySheet">filename of the file to access</param>
        /// <returns>valid XDocument pointing to the music xml in the library</returns>
        public override XDocument getXDocumentFromLibrary(LibrarySheet librarySheet)
        {
            // doc stays null when the sheet type is neither xml nor mxl, or when reading fails
            // with anything other than a missing file.
            XDocument doc = null;
            var filePath = librarySheet.Filename;
            Logger.DefaultLogger.log(SolnoLor.Common.Enums.LogLevel.Info, "AndroidLibraryManager.GetSheetFileFromLibrary", "Starting to retrieve music sheet as XDocument from library storage...");

            try
            {
                using (var stream = getStreamFromLibrary(librarySheet))
                {
                    if (librarySheet.MusicSheetType == MusicSheetType.xml)
                    {
                        doc = loadXDocument(stream);
                    }
                    else if (librarySheet.MusicSheetType == MusicSheetType.mxl)
                    {
                        // Compressed mxl sheets are unpacked from the same stream by
                        // extractSheetFromMxl.
                        doc = extractSheetFromMxl(stream);
                    }
                }
            }
            catch (FileNotFoundException fnfex)
            {
                // A missing file is rethrown as FileNotFoundException. All other errors are logged
                // and give null.
                throw new FileNotFoundException("Could not find or open file " + _sheetDirectoryName + Path.GetFileName(filePath));
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Trace, "AndroidLibraryManager.GetSheetFileFromLibrary", "Error while preparing to read music xml " + Path.GetFileName(filePath) + " from library storage", ex);
            }
            return doc;
        }


        /// <summary>
        /// Gets file from library storage as a stream
        /// </summary>
        /// <param name="librarySheet">library sheet identifying the file</param>
        /// <returns>valid stream of null if nothing has been found</returns>
        protected override Stream getStreamFromLibrary_(LibrarySheet librarySheet)
        {
            try
            {
                // Any exception, including a failed asset fallback, is swallowed and the method
                // returns null. Only the file-name part of Filename is used.
                return readFile(_sheetDirectoryName, System.IO.Path.GetFileName(librarySheet.Filename));
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        /// <summary>
        /// PDF pages are not rendered here: a PDF sheet shows the app's default sheet image.
        /// </summary>
        protected override object getThumbnailImageFromPdf(LibrarySheet musicSheet, Stream sourceStream)
        {
            // The stream is not read, and every PDF sheet gets the same image from AndroidCore.
            return AndroidCommons.Core.AndroidCore.DefaultPreviewImage;
        }

        protected override void setEncryptionId()
        {
            // Settings.Secure.AndroidId is read through the application context, not _context, and
            // stored unchanged as encryptionId.
            string password = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
            encryptionId = password;
        }
    }
}
