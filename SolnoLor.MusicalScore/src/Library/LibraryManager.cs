/*
 * Keeps an in-memory list of library sheets and an XML index document in step, and persists the
 * XML through platform-specific subclasses that also handle files, images, hashing and thumbnails.
 * Imports go through addExternalSheet or importMusicSheetFromNetwork: parse the source, build a
 * LibrarySheet, copy the file into the library directory, then createSheet adds an XML node, adds
 * the list entry, re-sorts and writes the index. At startup retrieveLibrary parses the XML into
 * the list and drops temporary sheets. Saves patch the existing XML node in place and rewrite the
 * whole document. The list and the XML document double as lock objects for readers and XML
 * mutation.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.FileIO;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Parametrization;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using GalmeTix.Encryption;
using GalmeTix.FileIO;
using GalmeTix.Helpers;
using GalmeTix.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Xamarin.Essentials;

namespace SolnoLor.MusicalScore.Library
{
    /// <summary>
    /// Concrete subclasses supply storage: where files and images live, how the index is written,
    /// how MD5 hashes and PDF thumbnails are produced, and whether adding external sheets is
    /// allowed at all.
    /// </summary>
    public abstract class LibraryManager : ILibraryManager, IDisposable, IMusicLibraryOrchestra
    {
        /// <summary>
        /// Parses MusicXML sheet parameters. It is built in the constructor with the dynamics and
        /// tempo post-processing modules and used by createLibrarySheet for both .xml and .mxl
        /// imports.
        /// </summary>
        protected IMusicSheetReader musicSheetReader;
        /// <summary>
        /// Injected reader for .mid and .midi files; it gets the instrument controller in
        /// initialize.
        /// </summary>
        protected ISheetReader midiSheetReader;
        /// <summary>
        /// In-memory sheet list, kept in the order chosen by ActiveSortType. Queries lock on this
        /// list and return copies, so callers never hold the live list.
        /// </summary>
        protected List<LibrarySheet> library;
        /// <summary>
        /// XML index document mirrored by the list. addSheetParametersInXmlLib,
        /// updateSheetParametersInXmlLib and removeSheetFromLib lock on it while they change nodes.
        /// </summary>
        protected XDocument libraryXml;
        /// <summary>
        /// Namespace for the library, sheet, voices, instrument and repetition elements. Every
        /// element query here combines it with a local name, so it must be set through
        /// setLibraryXml before any lookup.
        /// </summary>
        protected XNamespace ps;
        /// <summary>
        /// Receives user-facing warnings and errors. addExternalSheet and checkSheetLimitReached
        /// dereference it without a null check, so initialize must run before either.
        /// </summary>
        protected IMessageViewer solnoLorInterface;
        protected bool isBusy = false;
        protected SortType activeSortType;
        protected TitleMode activeTitleMode;
        /// <summary>
        /// Key handed to Encrypter when encrypting on import and decrypting on read.
        /// </summary>
        protected string encryptionId;

        /// <summary>
        /// Upper bound on the list returned by getRecentlyOpenedSheets.
        /// </summary>
        public readonly int recentlyOpenedSheetsMaxSize = 10; // see also HomeViewModel

        /// <summary>
        /// Counter appended to tick values in computeSheetIdString so that IDs created within the
        /// same tick still differ; idcountLock serialises the increment and the read.
        /// </summary>
        private int idcount = 0;
        private object idcountLock = new object();

        public LibraryCollectionChanged LibraryCollectionChanged { get; set; }

        public BusyChangedDelegate BusyChanged { get; set; }
        /// <summary>
        /// Lookup from music piece ID to sheet. It is filled after reading the index and in
        /// addSheetToLib. Dictionary.Add throws on a duplicate key.
        /// </summary>
        public Dictionary<string, LibrarySheet> MusicPieceIdToSheet = new Dictionary<string, LibrarySheet>();

        /// <summary>
        /// Filter text used by getSheets; the empty string means no filter.
        /// </summary>
        public string SearchString { get; set; } = "";

        /// <summary>
        /// The subclass supplies the MIDI reader. The MusicXML reader, the empty list and the saved
        /// sort and title preferences are set up here.
        /// </summary>
        protected LibraryManager(ISheetReader midiSheetReader)
        {
            this.midiSheetReader = midiSheetReader;

            musicSheetReader = new MusicSheetReader(new List<IAfterSheetReadingModule>()
            {
                new DynamicsCalculator(),
                new TemposCalculator()
            });

            library = new List<LibrarySheet>();

            // Preferences are read only on a recognised platform; otherwise both modes keep their
            // enum defaults. The keys come from nameof, for example "LibraryManager.SortType".
            if (DeviceInfo.Platform != DevicePlatform.Unknown)
            {
                activeSortType = (SortType)Preferences.Get(nameof(LibraryManager) + "." + nameof(SortType), (int)default(SortType));
                activeTitleMode = (TitleMode)Preferences.Get(nameof(LibraryManager) + "." + nameof(TitleMode), (int)default(TitleMode));
            }
        }

        /// <summary>
        /// Re-entrancy flag for writeLibraryXml. While it is set, further write requests return
        /// false without writing.
        /// </summary>
        bool isSaving;

        public bool IsBusy
        {
            get => isBusy;
            // Raises BusyChanged on every assignment, including one that does not change the
            // value.
            private set
            {
                isBusy = value;
                BusyChanged?.Invoke(null, isBusy);
            }
        }

        /// <summary>
        /// Gets the stored bytes from the subclass and decrypts them with encryptionId when the
        /// sheet was imported with encryption. Unencrypted sheets are returned exactly as stored.
        /// </summary>
        public Stream getStreamFromLibrary(LibrarySheet librarySheet)
        {
            Stream sheetStream = getStreamFromLibrary_(librarySheet);
            if (librarySheet.Encrypted)
            {
                Encrypter encrypter = new Encrypter(encryptionId);
                sheetStream = encrypter.decrypt(sheetStream);
            }
            return sheetStream;
        }

        /// <summary>
        /// Applies the current SearchString through searchSheets.
        /// </summary>
        public List<LibrarySheet> getSheets(bool includeCustomTitles = false, bool returnTempSheets = false)
        {
            return searchSheets(this.SearchString, includeCustomTitles, returnTempSheets);
        }

        /// <summary>
        /// A LastOpened of DateTime.MinValue marks a sheet that was never opened, so such sheets
        /// are excluded. The rest are ordered newest first and capped at
        /// recentlyOpenedSheetsMaxSize (10).
        /// </summary>
        public List<LibrarySheet> getRecentlyOpenedSheets()
        {
            lock (library)
            {
                return library
                    .Where(sheet => sheet.LastOpened != DateTime.MinValue)
                    .OrderByDescending(sheet => sheet.LastOpened)
                    .Take(recentlyOpenedSheetsMaxSize)
                    .ToList();
            }
        }

        public List<LibrarySheet> getFavoriteSheets()
        {
            lock (library)
            {
                return library
                    .Where(sheet => sheet.Favorite)
                    .ToList();
            }
        }

        /// <summary>
        /// Setting a new value stores it in preferences on known platforms, re-sorts the list in
        /// place and raises AllSheets. Assigning the current value does nothing.
        /// </summary>
        public SortType ActiveSortType
        {
            get => activeSortType;
            set
            {
                if (activeSortType != value)
                {
                    activeSortType = value;
                    if (DeviceInfo.Platform != DevicePlatform.Unknown)
                    {
                        Preferences.Set(nameof(LibraryManager) + "." + nameof(SortType), (int)activeSortType);
                    }
                    sortLibrary();
                    LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets, null);
                }
            }
        }
        /// <summary>
        /// Same flow as ActiveSortType, with the title-mode preference key. The change event is
        /// invoked through the null-conditional operator, as there.
        /// </summary>
        public TitleMode ActiveTitleMode
        {
            get => activeTitleMode;
            set
            {
                if (activeTitleMode != value)
                {
                    activeTitleMode = value;
                    if (DeviceInfo.Platform != DevicePlatform.Unknown)
                    {
                        Preferences.Set(nameof(LibraryManager) + "." + nameof(TitleMode), (int)activeTitleMode);
                    }
                    sortLibrary();
                    LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets, null);
                }
            }
        }

        /// <summary>
        /// Sorts the shared list in place under its lock, using string.CompareTo, which is
        /// culture-sensitive. Any exception is logged and swallowed, so the list stays in whatever
        /// order List.Sort left it.
        /// </summary>
        public void sortLibrary()
        {
            try
            {
                lock (library)
                {
                    switch (ActiveSortType)
                    {
                        case SortType.Title:
                            library.Sort(delegate (LibrarySheet a, LibrarySheet b) { return a.Title.CompareTo(b.Title); });
                            break;
                        case SortType.Composer:
                            // Orders by composer, and by title among sheets with the same
                            // composer.
                            library.Sort(delegate (LibrarySheet a, LibrarySheet b)
                            {
                                int result = a.Composer.CompareTo(b.Composer);
                                if (result == 0)
                                {
                                    result = a.Title.CompareTo(b.Title);
                                }
                                return result;
                            });
                            break;
                        case SortType.LastOpened:
                            // Arguments are swapped (b against a) so the most recently opened
                            // sheet comes first; sheets with equal times, such as two never-opened
                            // ones, fall back to title order.
                            library.Sort(delegate (LibrarySheet a, LibrarySheet b)
                            {
                                int result = b.LastOpened.CompareTo(a.LastOpened);
                                if (result == 0)
                                {
                                    result = a.Title.CompareTo(b.Title);
                                }
                                return result;
                            });
                            break;
                        case SortType.Filename:
                            library.Sort(delegate (LibrarySheet a, LibrarySheet b) { return a.Filename.CompareTo(b.Filename); });
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, 
                    currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
            }
        }

        /// <summary>
        /// Works on a snapshot taken under the lock. With returnTempSheets set, the whole snapshot
        /// is returned: temporary and custom-title sheets are included and the search string is
        /// ignored.
        /// </summary>
        public List<LibrarySheet> searchSheets(string searchString = "", bool includeCustomTitles = false, bool returnTempSheets = false, SearchType searchType = SearchType.TitleAndComposer)
        {
            lock(library)
            {
                var result = library.ToList();

                if (returnTempSheets)
                    return result;

                result.RemoveAll(sheet => sheet.IsTemporary);

                // Only an exact empty string skips matching; a string of spaces is still matched
                // as text.
                if (searchString == "")
                {
                    if (includeCustomTitles)
                        return result;
                    else
                        return result.Where(sheet => !sheet.IsCustomTitle).ToList();
                }
                // Matching is a case-insensitive substring test. For example "air" matches the
                // title "Air in G" under TitleAndComposer and TitleOnly, but not under
                // ComposerOnly.
                string s = searchString.ToLower();
                List<LibrarySheet> listResult = new List<LibrarySheet>();
                bool titleActive = false;
                bool composerActive = false;
                bool filenameActive = false;

                // TitleAndComposer also searches the filename; any other SearchType value leaves
                // all three flags false, so nothing matches.
                switch (searchType)
                {
                    case SearchType.TitleAndComposer:
                        titleActive = true;
                        composerActive = true;
                        filenameActive = true;
                        break;
                    case SearchType.TitleOnly:
                        titleActive = true;
                        break;
                    case SearchType.ComposerOnly:
                        composerActive = true;
                        break;
                }
                foreach (var sheet in result)
                {
                    if (sheet.IsCustomTitle && !includeCustomTitles)
                        continue;
                    // The else-if chain adds each sheet at most once, even when title, composer
                    // and filename all match.
                    if (titleActive && sheet.Title.ToLower().Contains(s))
                        listResult.Add(sheet);
                    else
                    if (composerActive && sheet.Composer.ToLower().Contains(s))
                        listResult.Add(sheet);
                    else
                    if (filenameActive && sheet.Filename.ToLower().Contains(s))
                        listResult.Add(sheet);
                }
                return listResult;
            }
        }

        /// <summary>
        /// Reads the list without taking its lock, unlike the query methods above.
        /// </summary>
        public bool ContainsSheet(LibrarySheet sheetParameterObject)
        {
            return library.Contains(sheetParameterObject);
        }

        /// <summary>
        /// Scans the XML index, keeps the first sheet element for each file attribute value and
        /// removes later ones; the in-memory list is not touched. Iterating a ToList snapshot lets
        /// elements be removed during the loop. Any exception, including one from a sheet with no
        /// file attribute, is logged and ends the check.
        /// </summary>
        public void startIntegrityCheck()
        {
            try
            {
                HashSet<String> filenames = new HashSet<string>();
                var sheets = libraryXml.Root.Elements(ps + "sheet").ToList();
                for (int i = 0, n = sheets.Count; i < n; i++)
                {
                    var element = sheets[i];
                    String file = element.Attribute("file").Value;
                    if (!filenames.Contains(file))
                    {
                        filenames.Add(file);
                    }
                    else
                    {
                        element.Remove();
                        Logger.DefaultLogger.log(LogLevel.Error, "Library.StartIntegrityCheck",
                            "Removed " + file + " as it is a duplicate.", string.Empty);
                    }
                }
                // Written unconditionally, even when no duplicate was found.
                writeLibraryXml();
                Logger.DefaultLogger.log(LogLevel.Error, "Library.StartIntegrityCheck",
                    "Wrote to lib.xml! Integrity check finished.", string.Empty);
            }
            catch (Exception ex)
            {
                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, 
                    currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
            }
        }

        /// <summary>
        /// Imports one sheet from a stream and returns the new or matching LibrarySheet, or null.
        /// The order is: limit check (skipped for temporary sheets), subclass support check, name
        /// check, parse by extension, optional encryption, file copy, then index entry. IsBusy is
        /// true for the whole import and reset in finally. The stream must be seekable because its
        /// Length and Position are used.
        /// </summary>
        public LibrarySheet addExternalSheet(Stream sourceStream, string sourceFilePath, bool addAsInternalSheet = false, bool addTemporary = false, bool encrypted = false, SheetMusicPackage sheetMusicPackage = SheetMusicPackage.None, string downloadUrl = "", FileSource source = FileSource.File)
        {
            try
            {
                // WPF: sourceFilePath is a file path, UWP: name of loaded file from File.Picker
                Logger.DefaultLogger.passCheckpoint("Add xml sheet");
                if (!addTemporary)
                {
                    // A reached limit shows its own message inside checkSheetLimitReached before
                    // null is returned.
                    if (checkSheetLimitReached())
                        return null;
                }

                if (!isAddingExternalSheetsSupported())
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(sourceFilePath))
                {
                    return null;
                }

                IsBusy = true;

                // Chosen before parsing so the parsers, the PDF thumbnail and the copied file all
                // use the same library filename.
                string filenameInLibDir = createUniqueDestinationFilename(sourceFilePath);
                LibrarySheet sheetParameterObject = null;

                // Extension matching is case-insensitive, so ".MXL" takes the packed branch.
                string extension = Path.GetExtension(sourceFilePath).ToLower();
                bool supportedExtension = true;
                try
                {
                    if (extension == ".mxl")
                    {
                        Logger.DefaultLogger.passCheckpoint("Add mxl sheet");
                        XDocument doc = extractSheetFromMxl(sourceStream);
                        sheetParameterObject = createLibrarySheet(doc, filenameInLibDir);
                    }
                    else if (extension == ".xml" || extension == ".musicxml")
                    {
                        // a MusicXml file might be a SibeliusXML file actually, which we currently don't support (the decompression of such files fails)
                        if (sourceStream.Length < 9) // "SIBELIUS_"
                        {
                            Logger.DefaultLogger.log(LogLevel.Warning, nameof(LibraryManager) + "." + nameof(addExternalSheet),
                            $"XML sourceStream length < 9 (bytes), invalid xml file.");

                            solnoLorInterface.MessageOccurred?.Invoke(MessageBoxType.Warning,
                                strings.LibraryManager_InvalidXml, default, null);
                            return null;
                        }
                        else
                        {
                            // Reads the first nine bytes to look for the marker text; the position
                            // is rewound afterwards.
                            byte[] headerBytes = new byte[9];
                            sourceStream.Read(headerBytes, 0, 9);
                            string header = Encoding.ASCII.GetString(headerBytes);
                            if (header.Contains("SIBELIUS"))
                            {
                                string logMessage = "Sibelius XML file instead of MusicXML file detected, cannot be loaded/added to Library.";
                                Logger.DefaultLogger.log(LogLevel.Warning, nameof(LibraryManager) + "." + nameof(addExternalSheet), logMessage);
                                string message = strings.LibraryManager_ErrorSibeliusXML;
                                solnoLorInterface.MessageOccurred?.Invoke(MessageBoxType.Error, message, default, null);
                                return null;
                            }
                        }
                        // Rewinding is required after the header read; otherwise the DOCTYPE
                        // removal and XDocument.Load would start after the first nine bytes.
                        sourceStream.Position = 0;
                        Logger.DefaultLogger.passCheckpoint("Add xml sheet");
                        sourceStream = MusicXMLReader.removeDocTypeTag(sourceStream);
                        XDocument doc = XDocument.Load(sourceStream);
                        sheetParameterObject = createLibrarySheet(doc, filenameInLibDir);
                    }
                    else if (extension == ".mid" || extension == ".midi")
                    {
                        // The MIDI reader builds a full music sheet from the stream; its library
                        // filename and its title, the source name without extension, come from
                        // here.
                        var musicSheet = midiSheetReader.createIMusicSheet(sourceStream,
                            filenameInLibDir, Path.GetFileNameWithoutExtension(sourceFilePath));
                        sheetParameterObject = new LibrarySheet(musicSheet);
                        sheetParameterObject.MusicSheetType = MusicSheetType.Midi;

                        // set sheet id immediately after sheet creation, needed for future retrieval
                        sheetParameterObject.IdString = computeSheetIdString();
                    }
                    else if (extension == ".pdf")
                    {
                        sheetParameterObject = createLibrarySheetFromPdf(sourceStream, filenameInLibDir);
                    }
                    else
                    {
                        // An unknown extension is not an exception; it leaves the sheet null and
                        // selects the unsupported-extension message below.
                        supportedExtension = false;
                    }
                }
                catch (Exception exception)
                {
                    MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Warning, 
                        currentMethod.DeclaringType.Name + ": " + currentMethod.Name, exception);
                    // some old unpacked MusicXML files don't have the right file extension
                    // try loading as mxl file
                    if (extension != ".mxl")
                    {
                        Logger.DefaultLogger.passCheckpoint("Try adding as mxl sheet");
                        XDocument doc = extractSheetFromMxl(sourceStream);
                        sheetParameterObject = createLibrarySheet(doc, filenameInLibDir);
                    }
                }

                // A null sheet here means parsing failed or the extension was unknown; nothing is
                // copied and no index entry is created. Both messages are sent under the
                // AddedSheetsCapacityReached topic.
                if (sheetParameterObject == null)
                {
                    if (this.solnoLorInterface.MessageOccurred != null)
                    {
                        if (!supportedExtension)
                        {
                            this.solnoLorInterface.MessageOccurred.Invoke(
                                MessageBoxType.Warning,
                                strings.LibraryManager_UnsupportedFileExtension + ": " + extension,
                                MessageBoxTopic.AddedSheetsCapacityReached,
                                null
                            );
                        }
                        else
                        {
                            this.solnoLorInterface.MessageOccurred.Invoke(
                                MessageBoxType.Warning,
                                strings.LibraryManager_UnsupportedFile,
                                MessageBoxTopic.AddedSheetsCapacityReached,
                                null);
                        }
                    }
                }
                else
                {
                    // Flags are set before addSheetToLib so that the first XML node already
                    // records them; istemporary, for example, lets deleteTemporarySheets find the
                    // sheet after a restart.
                    sheetParameterObject.PreInstalled = addAsInternalSheet;
                    sheetParameterObject.IsTemporary = addTemporary;
                    sheetParameterObject.SheetMusicPackage = sheetMusicPackage;
                    sheetParameterObject.Source = source;
                    // Only the stored copy is encrypted; parsing has already used the plain
                    // stream. The download URL is kept only for encrypted sheets.
                    if (encrypted)
                    {
                        Encrypter encrypter = new Encrypter(encryptionId);
                        sourceStream = encrypter.encrypt(sourceStream);
                        sheetParameterObject.Encrypted = true;
                        sheetParameterObject.DownloadUrl = downloadUrl;
                    }

                    // The file is copied before the index entry is added. If addSheetToLib then
                    // rejects the sheet as a duplicate, the object is still returned.
                    copyStreamToFileLocation(sourceStream, filenameInLibDir, addTemporary);
                    sheetParameterObject = addSheetToLib(sheetParameterObject);
                }

                return sheetParameterObject;
            }
            catch (Exception ex)
            {
                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning, 
                    currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
                return null;
            }
            finally
            {
                // Resetting IsBusy runs subscriber code through BusyChanged; its failures are
                // caught here so they cannot replace the method's result.
                try{
                    IsBusy = false;
                }
                catch (Exception ex)
                {
                    MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, 
                        currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
                }
            }
        }

        public abstract bool isAddingExternalSheetsSupported();

        /// <summary>
        /// Stores the message viewer used for import warnings and limit errors, and passes the
        /// instrument controller to the MIDI reader when one exists.
        /// </summary>
        public void initialize(ISolnoLorClient_partLibrary sheetManager, IMessageViewer messageViewer, IInstrumentController instrumentController)
        {
            this.solnoLorInterface = messageViewer;
            if (midiSheetReader != null)
                midiSheetReader.initialize(instrumentController);
        }

        /// <summary>
        /// Copies the sheet's fields into its existing XML node, writes the index and raises the
        /// event for all three collections, whether or not the write succeeded. A null sheet
        /// returns false with no effect.
        /// </summary>
        public bool saveMusicSheetParameterObject(LibrarySheet sheetParameterObject)
        {
            if (sheetParameterObject == null)
                return false;
            updateSheetParametersInXmlLib(sheetParameterObject);
            bool result = writeLibraryXml();
            LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets | LibraryCollectionEnum.FavoriteSheets | LibraryCollectionEnum.RecentSheets, null);
            return result;
        }

        /// <summary>
        /// Finds the library entry by the file name part of musicSheet.Path and copies the sheet's
        /// current settings into it, then persists. Returns false when no entry matches, otherwise
        /// the result of the write.
        /// </summary>
        public bool saveSheetParameters(IMusicSheet musicSheet)
        {
            var sheetParameterObject = getSheet(musicSheet.Path);
            if (sheetParameterObject == null)
                return false;

            sheetParameterObject.ZoomLevel = musicSheet.PageWidth;
            sheetParameterObject.BPM = musicSheet.UserStartTempoInBPM;
            sheetParameterObject.Transpose = musicSheet.Transpose;
            // Instruments are matched by name, and the first stored instrument with that name
            // receives the values; names with no stored match are skipped.
            for (int i = 0, n = musicSheet.IInstruments.Count; i < n; i++)
            {
                var inst = musicSheet.IInstruments[i];
                for (int j = 0, n2 = sheetParameterObject.InstrumentList.Count; j < n2; j++)
                {
                    var instrumentStorage = sheetParameterObject.InstrumentList[j];
                    if (instrumentStorage.Name.Equals(inst.Name))
                    {
                        instrumentStorage.Follow = inst.Following;
                        instrumentStorage.PitchMonitor = inst.PitchMonitor;
                        instrumentStorage.Visible = inst.Visible;
                        instrumentStorage.Playback = inst.Audible;
                        instrumentStorage.MidiInstrument = inst.MidiInstrumentId;
                        instrumentStorage.Highlighted = inst.Highlight;
                        instrumentStorage.Volume = inst.Volume;
                        instrumentStorage.NotateFor = inst.NotateFor;
                        break;
                    }
                }
            }
            // With equal counts the values are overwritten by position. Otherwise the stored values
            // are replaced by all current values; an entry with no stored values and three
            // repetitions ends up with three.
            if (sheetParameterObject.RepetitionsValues.Count == musicSheet.IRepetitions.Count)
            {
                for (int i = 0; i < musicSheet.IRepetitions.Count; ++i)
                {
                    sheetParameterObject.RepetitionsValues[i] = musicSheet.IRepetitions[i].UserNumberOfRepetitions;
                }
            }
            else
            {
                sheetParameterObject.RepetitionsValues.Clear();
                for (int i = 0; i < musicSheet.IRepetitions.Count; ++i)
                {
                    sheetParameterObject.RepetitionsValues.Add(musicSheet.IRepetitions[i].UserNumberOfRepetitions);
                }
            }

            updateSheetParametersInXmlLib(sheetParameterObject);
            bool b = writeLibraryXml();
            // Only the LastOpened order can change from a save, because loadSheetParameters stamps
            // LastOpened.
            if (ActiveSortType == SortType.LastOpened)
                sortLibrary();
            LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets | LibraryCollectionEnum.FavoriteSheets | LibraryCollectionEnum.RecentSheets, sheetParameterObject);
            return b;
        }

        /// <summary>
        /// Applies the stored settings to an opened sheet and stamps LastOpened with the current
        /// time. The stamp stays in memory until a later save writes it to the lastopened
        /// attribute. Returns false when no entry matches the sheet's file name.
        /// </summary>
        public bool loadSheetParameters(ISettableMusicSheet musicSheet)
        {
            var sheetParameterObject = getSheet(musicSheet.Path);
            if (sheetParameterObject == null)
                return false;
            // A stored zoom of 1.0 or less is treated as unset, and the sheet keeps its own page
            // width.
            if (sheetParameterObject.ZoomLevel > 1.0f)
            {
                musicSheet.PageWidth = sheetParameterObject.ZoomLevel;
            }
            // A BPM of zero or less means no saved tempo, so the sheet's own start tempo is kept.
            if (sheetParameterObject.BPM > 0)
            {
                musicSheet.initializeStartTempoInBPM(sheetParameterObject.BPM);
            }

            musicSheet.Transpose = sheetParameterObject.Transpose;

            // The flag is set only when a previous open was recorded, so it stays unchanged the
            // first time a sheet is opened.
            if (sheetParameterObject.LastOpened != DateTime.MinValue)
            {
                musicSheet.HasBeenOpenedForTheFirstTime = true;
            }
            sheetParameterObject.LastOpened = DateTime.Now;

            bool anyVisible = false, anyFollowing = false;

            for (int i = 0, n = musicSheet.IInitializableInstruments.Count; i < n; i++)
            {
                var instr = musicSheet.IInitializableInstruments[i];
                for (int j = 0, n2 = sheetParameterObject.InstrumentList.Count; j < n2; j++)
                {
                    var instrumentStorage = sheetParameterObject.InstrumentList[j];
                    if (instrumentStorage.Name.Equals(instr.Name))
                    {
                        instr.Following = instrumentStorage.Follow;
                        instr.PitchMonitor = instrumentStorage.PitchMonitor;
                        instr.Visible = instrumentStorage.Visible;
                        instr.Audible = instrumentStorage.Playback;
                        instr.Highlight = instrumentStorage.Highlighted;
                        instr.Volume = instrumentStorage.Volume;
                        // MidiInstrument.None means no saved choice, so the sheet's own MIDI
                        // instrument is kept.
                        if (instrumentStorage.MidiInstrument != MidiInstrument.None)
                            instr.MidiInstrumentId = instrumentStorage.MidiInstrument;
                        instr.NotateFor = instrumentStorage.NotateFor;
                        break;
                    }
                }
                // Accumulated over all instruments, including those with no stored entry, so the
                // sheet's own flags count too.
                anyVisible |= instr.Visible;
                anyFollowing |= instr.Following;
            }
            // If no instrument is visible or none is following, the first instrument is switched
            // on, so the sheet always has at least one of each.
            if (!anyVisible && musicSheet.IInstruments.Count > 0)
                musicSheet.IInitializableInstruments[0].Visible = true;
            if (!anyFollowing && musicSheet.IInstruments.Count > 0)
                musicSheet.IInitializableInstruments[0].Following = true;
            // Stored repetition counts are applied only when their number equals the sheet's
            // repetitions, which keeps values from landing on the wrong repeat.
            if (sheetParameterObject.RepetitionsValues.Count == musicSheet.IRepetitions.Count)
            {
                for (int i = 0; i < musicSheet.IRepetitions.Count; ++i)
                {
                    musicSheet.IRepetitions[i].UserNumberOfRepetitions = sheetParameterObject.RepetitionsValues[i];
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the image on the object in every case, but updates the XML imagekey and image file
        /// only when an index node exists. The index is not written here; the change is persisted
        /// by the next write.
        /// </summary>
        public bool setThumbnailImage(LibrarySheet sheet, object image)
        {
            if (sheet == null)
                return false;
            sheet.Image = image;
            bool b = true;
            XElement sheetNode = getSheetNode(sheet);
            if (sheetNode != null)
            {
                updateImage(sheet, sheetNode);
            }
            else
            {
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Must come after setLibraryXml. Reading fills the list; deleting temporary sheets then
        /// removes leftovers and rewrites the index.
        /// </summary>
        public void retrieveLibrary()
        {
            readLibraryXml();
            deleteTemporarySheets();
        }

        /// <summary>
        /// The XML node is built before the sheet joins the list, because
        /// addSheetParametersInXmlLib skips sheets already in the list. Returns the write result,
        /// but the in-memory list and XML keep the sheet even when the write fails.
        /// </summary>
        public bool createSheet(LibrarySheet sheetParameterObject)
        {
            addSheetParametersInXmlLib(sheetParameterObject);
            library.Add(sheetParameterObject);
            sortLibrary();
            return writeLibraryXml();
        }

        /// <summary>
        /// Marks the entry as a custom title with a fresh ID. It falls back to the music piece's
        /// own ID when none was set, then stores it through createSheet.
        /// </summary>
        public bool addCustomTitleSheet(LibrarySheet sheet)
        {
            sheet.IsCustomTitle = true;
            sheet.IsCustomTitleBeingEnteredInSearch = false;
            if (sheet.MusicPieceId == null) sheet.MusicPieceId = sheet.MusicPiece?.Id;
            sheet.IdString = computeSheetIdString();
            sheet.MusicSheetType = MusicSheetType.CustomTitle;
            return this.createSheet(sheet);
        }

        /// <summary>
        /// The sequence is snapshotted with ToArray, and the list is sorted and the index written
        /// once for the whole batch.
        /// </summary>
        public bool createSheets(IEnumerable<LibrarySheet> sheets)
        {
            foreach (var sheet in sheets.ToArray())
            {
                addSheetParametersInXmlLib(sheet);
                library.Add(sheet);
            }
            sortLibrary();
            return writeLibraryXml();
        }

        /// <summary>
        /// Removes the XML node and list entry, asks the subclass to delete the file and preview,
        /// then writes the index. The change event is raised only when the write succeeded.
        /// </summary>
        public bool deleteSheet(LibrarySheet sheetParameterObject)
        {
            Logger.DefaultLogger.passCheckpoint("Delete music sheet");
            removeSheetFromLib(sheetParameterObject);
            deleteSheetAndPreviewImage(sheetParameterObject);
            bool b = writeLibraryXml();
            if(b)
                LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets|LibraryCollectionEnum.FavoriteSheets|LibraryCollectionEnum.RecentSheets,null);
            return b;
        }

        /// <summary>
        /// Iterates a copy because removeSheetFromLib removes entries from the shared list. A
        /// failure on one sheet is logged and the loop goes on; the index is written once at the
        /// end.
        /// </summary>
        public void deleteTemporarySheets()
        {
            MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
            try
            {
                List<LibrarySheet> sheetList = library.ToList();

                foreach (var sheet in sheetList)
                {
                    try
                    {
                        if (sheet.IsTemporary)
                        {
                            removeSheetFromLib(sheet);
                            deleteSheetAndPreviewImage(sheet);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.DefaultLogger.logError(LogLevel.Warning, string.Format("{0}: {1}",
                            currentMethod.DeclaringType.Name, currentMethod.Name), "Could not removeSheetFromLib and deleteSheetAndPreviewImage", ex);
                    }
                }
                writeLibraryXml();
            }
            catch (Exception ex2)
            {
                Logger.DefaultLogger.logError(LogLevel.Warning, string.Format("{0}: {1}",
                    currentMethod.DeclaringType.Name, currentMethod.Name), "Could not deleteTemporarySheets", ex2);
            }
        }

        /// <summary>
        /// Linear lookup under the lock; returns null when no sheet has the ID or when a sheet's
        /// IdString is null and Equals throws.
        /// </summary>
        public LibrarySheet getMusicSheetByIdString(string id)
        {
            try
            {
                lock(library)
                {
                    return (from sheet in library where sheet.IdString.Equals(id) select sheet).DefaultIfEmpty(null).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, 
                    currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
                return null;
            }
        }

        /// <summary>
        /// Adds a MusicXML document received with a known ID. An ID already in the list returns the
        /// existing sheet without writing anything. Otherwise the document is written to storage
        /// under the ID, parsed, given that ID in place of the generated one, and stored. Null is
        /// returned when parsing fails, the filename is already referenced or the index write
        /// fails.
        /// </summary>
        public LibrarySheet importMusicSheetFromNetwork(string id, XDocument sheet)
        {
            try
            {
                if (!isAddingExternalSheetsSupported())
                {
                    return null;
                }
                if (sheet == null)
                {
                    return null;
                }

                if (containsSheet(id))
                {
                    var existingSheet = getMusicSheetByIdString(id);
                    return existingSheet;
                }

                var sheetFilename = writeExternalSheetToLocation(sheet, id, null);
                LibrarySheet result = createLibrarySheet(sheet, sheetFilename);
                if (result != null && !library.Contains(result) && !containsReferencingSheet(result.Filename))
                {
                    result.IdString = id;
                    bool worked = createSheet(result);
                    if (worked)
                    {
                        LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets, result);
                        return result;
                    }

                }
                return null;
            }
            catch (Exception ex)
            {
                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, 
                    currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
                return null;
            }
        }

        /// <summary>
        /// Same steps as saveMusicSheetParameterObject, but without the null check or return value,
        /// and the event carries the sheet.
        /// </summary>
        public void updateAndSaveSheetParameterInLib(LibrarySheet sheetParameterObject)
        {
            updateSheetParametersInXmlLib(sheetParameterObject);
            bool b = writeLibraryXml();
            LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets|LibraryCollectionEnum.FavoriteSheets|LibraryCollectionEnum.RecentSheets, sheetParameterObject);
        }

        /// <summary>
        /// Virtual factories let subclasses supply a LibrarySheet subtype; readLibraryXml and
        /// createLibrarySheet create sheets through them.
        /// </summary>
        protected virtual LibrarySheet createMusicSheetParameterObject(string fileName)
        {
            return new LibrarySheet(fileName);
        }

        protected virtual LibrarySheet createMusicSheetParameterObject(IMusicSheet musicSheet)
        {
            return new LibrarySheet(musicSheet);
        }

        /// <summary>
        /// Returns the stored bytes as written; getStreamFromLibrary decrypts them when needed.
        /// </summary>
        protected abstract Stream getStreamFromLibrary_(LibrarySheet librarySheet);

        /// <summary>
        /// Persists the whole index document; the result becomes the return value of
        /// writeLibraryXml.
        /// </summary>
        protected abstract bool writeLibraryXmlToFile(XDocument doc);

        public abstract XDocument getXDocumentFromLibrary(LibrarySheet librarySheet);

        protected virtual XDocument loadXDocument(Stream stream)
        {
            return MusicXMLReader.loadXDocument(stream);
        }

        /// <summary>
        /// Opens the path for reading and hands the stream to the overridable loader.
        /// </summary>
        public XDocument LoadXDocument(string path)
        {
            Stream stream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            return loadXDocument(stream);
        }

        /// <summary>
        /// Stores the index document and the namespace used by every element lookup; the schema
        /// argument is not kept.
        /// </summary>
        protected void setLibraryXml(XDocument libraryXml, XmlSchema libraryXmlDefinition, XNamespace ps)
        {
            this.ps = ps;
            this.libraryXml = libraryXml;
        }

        /// <summary>
        /// Builds a sheet from a parsed MusicXML document. The reader fills title, composer,
        /// instruments and so on into the object passed by ref, then a fresh ID is assigned. Any
        /// reader exception is logged and yields null, which callers treat as an unsupported file.
        /// </summary>
        protected LibrarySheet createLibrarySheet(XDocument doc, string file)
        {
            try
            {
                LibrarySheet result = createMusicSheetParameterObject(file);
                IXmlElement element = new XDocumentElement(doc.Root);
                musicSheetReader.readMusicSheetParameters(ref result, element, file);
                result.IdString = computeSheetIdString();
                return result;
            }
            catch (Exception ex)
            {
                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, 
                    string.Format("{0}: {1}", currentMethod.DeclaringType.Name, currentMethod.Name), 
                    "ReadMusicSheetParameters: Reading unsuccessful, returning null.", ex);
                return null;
            }
        }

        /// <summary>
        /// Matches only the file name part of each path, so "a/x.xml" and "b/x.xml" resolve to the
        /// same entry. First is safe here because the Any check ran just before.
        /// </summary>
        protected LibrarySheet getSheet(string filePath)
        {
            string filename = FileSystemUtils.getFilenameFromCompletePath(filePath);
            if (containsReferencingSheet(filename))
            {
                return (from x in library
                            where FileSystemUtils.getFilenameFromCompletePath(x.Filename).Equals(filename)
                            select x).First();
            }
            return null;
        }
        /* contains sheet with same location of field */
        protected bool containsReferencingSheet(string filePath)
        {
            string fileName = FileSystemUtils.getFilenameFromCompletePath(filePath);
            return library.Any(x => FileSystemUtils.getFilenameFromCompletePath(x.Filename).Equals(fileName));
        }

        /// <summary>
        /// Concatenates the current tick count and the incremented counter with no separator; for
        /// ticks 1000 and a counter that becomes 7, the ID is "10007".
        /// </summary>
        protected string computeSheetIdString()
        {
            lock (idcountLock)
            {
                idcount++;
                return DateTime.Now.Ticks.ToString() + idcount.ToString();
            }
        }

        /// <summary>
        /// Counts sheets that count toward the limit: those whose filename contains none of the
        /// listed fragments and that are neither preinstalled nor temporary.
        /// </summary>
        protected int getNumberOfUserAddedPieces()
        {
            int result = 0;
            foreach (LibrarySheet sheetParam in library)
            {
                //check if file is not included in predefined pieces
                if (!(sheetParam.Filename.Contains("CharlesGounod_Meditation") ||
                    sheetParam.Filename.Contains("JohannSebastianBach_Air") ||
                    sheetParam.Filename.Contains("JohannSebastianBach_PraeludiumInCDur_BWV846_1") ||
                    sheetParam.Filename.Contains("JosephHaydn_ConcertanteCello") ||
                    sheetParam.Filename.Contains("MuzioClementi_SonatinaOpus36No1_Part1") ||
                    sheetParam.Filename.Contains("MuzioClementi_SonatinaOpus36No1_Part2") ||
                    sheetParam.Filename.Contains("MuzioClementi_SonatinaOpus36No3_Part1") ||
                    sheetParam.Filename.Contains("MuzioClementi_SonatinaOpus36No3_Part2") ||
                    sheetParam.Filename.Contains("PeterKoen-FugueInGMajor") ||
                    sheetParam.Filename.Contains("ScottJoplin_EliteSyncopations") ||
                    sheetParam.Filename.Contains("ScottJoplin_The_Entertainer") ||
                    sheetParam.Filename.Contains("TelemannWV40.102_Sonate-Nr.1.1-Dolce") ||
                    sheetParam.Filename.Contains("TelemannWV40.102_Sonate-Nr.1.2-Allegro-F-Dur")))
                {
                    if (!sheetParam.PreInstalled && !sheetParam.IsTemporary)
                    {
                        result += 1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The limit is reached when the count equals or exceeds
        /// AvailableComponents.MAX_NUM_SHEETS; with a limit of 5 and five counted sheets, a sixth
        /// import is refused. The logged figure is the full list size, which also includes
        /// preinstalled and temporary sheets.
        /// </summary>
        public bool checkSheetLimitReached()
        {
            int userSheets = getNumberOfUserAddedPieces();

            if (userSheets >= AvailableComponents.MAX_NUM_SHEETS)
            {
                if (this.solnoLorInterface.MessageOccurred != null)
                {
                    this.solnoLorInterface.MessageOccurred.Invoke(MessageBoxType.Error, strings.LibraryManager_SheetLimitReached, MessageBoxTopic.AddedSheetsCapacityReached, null);
                }

                Logger.DefaultLogger.passCheckpoint("Sheet limit reached. Actual number of sheets: " + library.Count.ToString() + "; Sheet limit: " + AvailableComponents.MAX_NUM_SHEETS.ToString());

                return true;
            }
            return false;
        }

        /***** temporarily public methods for uwp side initialization of SolnoLorInterface *******/

        public LibrarySheet addSheetToLib(LibrarySheet sheetParameterObject)
        {
            if (sheetParameterObject != null && !library.Contains(sheetParameterObject) && !containsReferencingSheet(sheetParameterObject.Filename))
            {
                bool add = createSheet(sheetParameterObject);
                if (add)
                {
                    // The ID map and event are updated only after a successful index write; a
                    // duplicate music piece ID throws here and reaches the caller.
                    if(sheetParameterObject.MusicPieceId != null) MusicPieceIdToSheet.Add(sheetParameterObject.MusicPieceId, sheetParameterObject);
                    LibraryCollectionChanged?.Invoke(LibraryCollectionEnum.AllSheets, sheetParameterObject);
                }
            }
            return sheetParameterObject;
        }

        protected XDocument extractSheetFromMxl(Stream filestream)
        {
            return MusicXMLReader.extractSheetFromMxl(filestream);
        }

        /// <summary>
        /// Builds a PDF entry with a tempo of 100, a title taken from the filename unless given,
        /// and composer "Unknown" unless given. The first page thumbnail is rendered by the
        /// subclass, hashed and written as an image file, and its location is kept in ImagePath.
        /// </summary>
        protected LibrarySheet createLibrarySheetFromPdf(Stream sourceStream, string filename, string optionalTitle = null, string optionalComposer = null)
        {
            LibrarySheet sheetParameterObject = new LibrarySheet(filename);
            sheetParameterObject.BPM = 100; // Default bpm is 50, but for pdf sheets we want to use a faster tempo (the virtual instrument and markers follow this param)
            sheetParameterObject.MusicSheetType = MusicSheetType.Pdf;
            sheetParameterObject.Filename = filename;
            sheetParameterObject.IdString = computeSheetIdString();
            sheetParameterObject.BPM = 100;
            if (optionalTitle != null)
            {
                sheetParameterObject.Title = optionalTitle;
            }
            else
            {
                // Strips a trailing ".pdf" in any letter case: "Etude.PDF" becomes "Etude", and a
                // name that is exactly ".pdf" stays as it is.
                sheetParameterObject.Title = (filename.ToLowerInvariant().EndsWith(".pdf") && filename.Length > 4) ? filename.Substring(0, filename.Length - 4) : filename;
            }
            if (optionalComposer != null)
            {
                sheetParameterObject.Composer = optionalComposer;
            }
            else
            {
                sheetParameterObject.Composer = "Unknown";
            }

            object thumbnailImageFromPdf = getThumbnailImageFromPdf(sheetParameterObject, sourceStream);
            sheetParameterObject.Image = thumbnailImageFromPdf;
            string imageHash = this.computeImageHash(sheetParameterObject);
            sheetParameterObject.ImagePath = this.writeImageFile(imageHash, sheetParameterObject.Image);

            return sheetParameterObject;
        }

        protected abstract bool deleteSheetAndPreviewImage(LibrarySheet sheet);

        /// <summary>
        /// Appends _1, _2 and so on until the subclass reports no existing file: if "song.xml" and
        /// "song_1.xml" exist, the result is "song_2.xml". Only the file name of the source path is
        /// used.
        /// </summary>
        private string createUniqueDestinationFilename(string sourceFilePath)
        {
            string endToken = "";
            int counter = 1;
            string result = Path.GetFileNameWithoutExtension(sourceFilePath) + endToken + Path.GetExtension(sourceFilePath);
            while (fileExistsInAppDataDir(result))
            {
                endToken = "_" + counter;
                result = Path.GetFileNameWithoutExtension(sourceFilePath) + endToken + Path.GetExtension(sourceFilePath);
                ++counter;
            }
            return result;
        }

        protected abstract bool fileExistsInAppDataDir(string filename);

        /// <summary>
        /// Writes a downloaded document into storage and returns the filename used for the library
        /// entry.
        /// </summary>
        protected abstract string writeExternalSheetToLocation(XDocument sheet, string destinationFilename, string sourceFilePath);

        /// <summary>
        /// Receives the stream after any encryption, so encrypted imports are stored encrypted.
        /// </summary>
        protected abstract string copyStreamToFileLocation(Stream file, string filenameInLibDir, bool addTemporary = false);

        /// <summary>
        /// Walks the index with a forward-only reader. Each sheet element creates a new
        /// LibrarySheet and makes it current, and the instrument and repetition elements that
        /// follow are attached to that current sheet. Any exception stops parsing, is logged, and
        /// leaves the sheets read so far in the list; the list is sorted in every case.
        /// </summary>
        private void readLibraryXml()
        {
            MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
            XmlReader reader = null;
            try
            {
                reader = libraryXml.CreateReader();

                LibrarySheet sheet = null;  // currently parsed sheet

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                // The test compares the prefixed name, so sheet, instrument and
                                // repetition elements are only recognised when the document writes
                                // them with the "ps" prefix.
                                if (reader.Name != null && reader.Name.Equals("ps:sheet"))
                                {
                                    // The placeholder filename is replaced by the file attribute;
                                    // a custom title entry keeps it.
                                    sheet = createMusicSheetParameterObject("dummy");
                                    if (reader.HasAttributes)
                                    {
                                        while (reader.MoveToNextAttribute())
                                        {
                                            if (reader.Name.Equals("name"))
                                            {
                                                {
                                                    sheet.Title = reader.Value;
                                                }
                                            }
                                            if (reader.Name.Equals("musicpieceid"))
                                            {
                                                {
                                                    sheet.MusicPieceId = reader.Value;
                                                }
                                            }
                                            if (reader.Name.Equals("savedinpracticepreselection"))
                                            {
                                                {
                                                    sheet.SavedInPracticePreselection = Convert.ToBoolean(reader.Value);
                                                }
                                            }
                                            // Legacy indexes may store the enum name "None", which
                                            // is mapped to 0. Any other unparsable value is logged
                                            // and also becomes 0.
                                            if(reader.Name.Equals("sheetmusicpackage"))
                                            {
                                                string value = reader.Value;
                                                if (value == "None")
                                                    value = "0";

                                                int sheetMusicPackageInt = 0;

                                                try
                                                {
                                                    sheetMusicPackageInt = Convert.ToInt32(value);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.DefaultLogger.logError(LogLevel.Warning, 
                                                        string.Format("{0}: {1}", currentMethod.DeclaringType.Name, currentMethod.Name), 
                                                        "Couldn't parse SheetMusicPackage, set to None. reader value was: " + value + "\n", ex);
                                                }

                                                sheet.SheetMusicPackage = MusicSheetParametersUtil.intToSheetMusicPackage(sheetMusicPackageInt);
                                            }
                                            // Attributes are handled in document order, so the
                                            // file attribute is skipped only when
                                            // iscustomtitle="true" came before it on the element.
                                            if (reader.Name.Equals("iscustomtitle"))
                                            {
                                                sheet.IsCustomTitle = Convert.ToBoolean(reader.Value);
                                                if (sheet.IsCustomTitle)
                                                {
                                                    sheet.MusicSheetType = MusicSheetType.CustomTitle;
                                                }
                                            }
                                            //if it is a customTitle entry, file attribute will be empty so we will not make this one more time

                                            if (reader.Name.Equals("file") && sheet.MusicSheetType != MusicSheetType.CustomTitle)
                                            {
                                                sheet.Filename = reader.Value;
                                                // The sheet type follows the stored extension, using
                                                // the same extension sets as the import; an unknown
                                                // extension leaves the type as the factory set it.
                                                var extension = Path.GetExtension(sheet.Filename).ToLower();
                                                if (extension == ".xml" || extension == ".musicxml")
                                                {
                                                    sheet.MusicSheetType = MusicSheetType.MusicXml;
                                                }
                                                else if (extension == ".mxl")
                                                {
                                                    sheet.MusicSheetType = MusicSheetType.MusicXmlPacked;
                                                }
                                                else if (extension == ".mid" || extension == ".midi")
                                                {
                                                    sheet.MusicSheetType = MusicSheetType.Midi;
                                                }
                                                else if (extension == ".pdf")
                                                {
                                                    sheet.MusicSheetType = MusicSheetType.Pdf;
                                                }
                                            }
                                            if (reader.Name.Equals("composer"))
                                            {
                                                {
                                                    sheet.Composer = reader.Value;
                                                }
                                            }
                                            if (reader.Name.Equals("favorite"))
                                            {
                                                {
                                                    sheet.Favorite = Convert.ToBoolean(reader.Value);
                                                }
                                            }
                                            if (reader.Name.Equals("preinstalled"))
                                            {
                                                {
                                                    sheet.PreInstalled = Convert.ToBoolean(reader.Value);
                                                }
                                            }

                                            if (reader.Name.Equals("imagefromspotify"))
                                            {
                                                {
                                                    sheet.ImageFromSpotify = Convert.ToBoolean(reader.Value);
                                                }
                                            }
                                            if (reader.Name.Equals("idstring"))
                                            {
                                                {
                                                    sheet.IdString = reader.Value;
                                                }
                                            }
                                            // Numbers are parsed with the invariant culture to
                                            // match how they are written. lastopened is parsed
                                            // with the current culture, while writes use the
                                            // sortable "s" pattern (yyyy-MM-ddTHH:mm:ss).
                                            if (reader.Name.Equals("zoomlvl"))
                                            {
                                                sheet.ZoomLevel = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                                            }
                                            if (reader.Name.Equals("bpm"))
                                            {
                                                sheet.BPM = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                                            }
                                            if (reader.Name.Equals("transpose"))
                                            {
                                                sheet.Transpose = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
                                            }
                                            if (reader.Name.Equals("highlightErrors"))
                                            {
                                                sheet.HighlightErrors = Convert.ToBoolean(reader.Value);
                                            }
                                            if (reader.Name.Equals("lastopened"))
                                            {
                                                sheet.LastOpened = Convert.ToDateTime(reader.Value);
                                            }
                                            // The attribute holds the image hash; the subclass
                                            // loads the image by that name and may update the
                                            // sheet through the ref parameter.
                                            if (reader.Name.Equals("imagekey"))
                                            {
                                                sheet.Image = readImageFile(reader.Value, ref sheet);
                                            }

                                            if (reader.Name.Equals("istemporary"))
                                            {
                                                sheet.IsTemporary = Convert.ToBoolean(reader.Value);
                                            }

                                            if (reader.Name.Equals("encrypted"))
                                            {
                                                sheet.Encrypted = Convert.ToBoolean(reader.Value);
                                            }

                                            if (reader.Name.Equals("source"))
                                            {
                                                sheet.Source = (FileSource)Convert.ToInt32(reader.Value);
                                            }
                                        }
                                    }
                                    // Entries written without an idstring attribute get a fresh ID
                                    // in memory; it reaches the XML only when a node for the sheet
                                    // is written again.
                                    if (sheet.IdString == null)
                                    {
                                        sheet.IdString = computeSheetIdString();
                                    }

                                    // A non-custom-title entry whose filename is already in the list is not added,
                                    // but it stays current, so its instrument and repetition
                                    // children are still parsed into the discarded object.
                                    if (sheet.IsCustomTitle || !containsReferencingSheet(sheet.Filename))
                                    {
                                        library.Add(sheet);
                                    }
                                    // Moving back to the element is needed so the following name
                                    // checks see the element name rather than the last attribute
                                    // read.
                                    reader.MoveToElement();
                                }
                                if (reader.Name != null && reader.Name.Equals("ps:instrument"))
                                {
                                    if (sheet != null)
                                    {
                                        // Attributes missing from the element keep the values of a
                                        // new LibrarySheetInstrument; addSheetParametersInXmlLib
                                        // omits most attributes when they hold their usual value.
                                        LibrarySheet.LibrarySheetInstrument instr = new LibrarySheet.LibrarySheetInstrument();
                                        sheet.InstrumentList.Add(instr);
                                        if (reader.HasAttributes)
                                        {
                                            while (reader.MoveToNextAttribute())
                                            {
                                                if (reader.Name.Equals("name"))
                                                {
                                                    instr.Name = reader.Value;
                                                }
                                                if (reader.Name.Equals("follow"))
                                                {
                                                    instr.Follow = Convert.ToBoolean(reader.Value);
                                                }
                                                if (reader.Name.Equals("pitchmonitor"))
                                                {
                                                    instr.PitchMonitor = Convert.ToBoolean(reader.Value);
                                                }
                                                if (reader.Name.Equals("playback"))
                                                {
                                                    instr.Playback = Convert.ToBoolean(reader.Value);
                                                }
                                                if (reader.Name.Equals("show"))
                                                {
                                                    instr.Visible = Convert.ToBoolean(reader.Value);
                                                }
                                                if (reader.Name.Equals("highlighted"))
                                                {
                                                    instr.Highlighted = Convert.ToBoolean(reader.Value);
                                                }
                                                if (reader.Name.Equals("volume"))
                                                {
                                                    instr.Volume = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                                                }
                                                if (reader.Name.Equals("midiinstrument"))
                                                {
                                                    instr.MidiInstrument = (MidiInstrument) Convert.ToInt32(reader.Value);
                                                }
                                                if (reader.Name.Equals("notatefor"))
                                                {
                                                    instr.NotateFor = (TransposingInstrument) Convert.ToInt32(reader.Value);
                                                }
                                            }
                                        }
                                    }
                                    reader.MoveToElement();
                                }
                                // Values are appended in element order; the id attribute is not
                                // read, so order alone decides which repetition a value belongs
                                // to.
                                if (reader.Name != null && reader.Name.Equals("ps:repetition"))
                                {
                                    if (sheet != null)
                                    {
                                        if (reader.HasAttributes)
                                        {
                                            while (reader.MoveToNextAttribute())
                                            {
                                                if (reader.Name.Equals("value"))
                                                {
                                                    sheet.RepetitionsValues.Add(Convert.ToInt32(reader.Value));
                                                }
                                            }
                                        }
                                    }
                                    reader.MoveToElement();
                                }

                                break;
                            }
                        case XmlNodeType.Text:
                            break;
                        case XmlNodeType.ProcessingInstruction:
                        case XmlNodeType.XmlDeclaration:
                            break;
                        case XmlNodeType.Comment:
                            break;
                        case XmlNodeType.EndElement:
                            break;
                    }
                }
                
                // Post-pass over all loaded sheets. A duplicate music piece ID throws, the outer
                // catch logs it, and the remaining sheets are skipped.
                for (int l = 0, n2 = library.Count; l < n2; ++l)
                {
                    var sheet2 = library[l];
                    if (sheet2.MusicPieceId?.Length > 0) MusicPieceIdToSheet.Add(sheet2.MusicPieceId, sheet2);
                    // ensure at least one instrument is visible
                    bool anyVisible = false;
                    for (int k = 0, n = sheet2.InstrumentList.Count; k < n; k++)
                    {
                        var instr = sheet2.InstrumentList[k];
                        anyVisible |= instr.Visible;
                    }
                    // The same rule as in loadSheetParameters: an entry with instruments but none
                    // visible shows its first instrument.
                    if (!anyVisible && sheet2.InstrumentList.Count > 0)
                        sheet2.InstrumentList[0].Visible = true;
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.Error, 
                    currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
            }
            sortLibrary();
        }

        /// <summary>
        /// Turns the subclass's MD5 bytes into upper-case hex without separators: bytes AB and 01
        /// give "AB-01" from BitConverter and then "AB01". The result names the image file and
        /// fills the imagekey attribute.
        /// </summary>
        private string computeImageHash(LibrarySheet sheetParameterObject)
        {
            byte[] data = computeMd5Hash(sheetParameterObject.Image);
            return BitConverter.ToString(data).Replace("-", string.Empty);

        }

        protected abstract byte[] computeMd5Hash(object src);

        protected abstract object readImageFile(string name, ref LibrarySheet librarySheet);

        protected abstract Uri writeImageFile(string name, object data);

        /// <summary>
        /// Looks up by ID under the lock, so importMusicSheetFromNetwork can return an existing
        /// entry without writing anything.
        /// </summary>
        private bool containsSheet(string idString)
        {
            lock(library)
            {
                return library.Any(x => x.IdString.Equals(idString));
            }
        }

        static readonly string _dtdString = "<!DOCTYPE";
        static readonly string _tagOpener = "<";
        static readonly string _tagCloser = ">";

        /// <summary>
        /// Builds the XML sheet node for a sheet that is not yet in the list. It returns silently
        /// for a null sheet or document, for a sheet already listed, and for a non-custom-title
        /// sheet whose filename is already referenced. Exceptions are logged and leave the XML
        /// without the node.
        /// </summary>
        private void addSheetParametersInXmlLib(LibrarySheet librarySheet)
        {
            try
            {
                if (librarySheet == null || libraryXml == null)
                {
                    return;
                }
                // createSheet calls this before adding to the list; with the reverse order the
                // guard would return and no node would be written.
                if (library.Contains(librarySheet))
                {
                    return;
                }
                // Custom title entries are exempt because they have no stored file, so their
                // filename does not identify them.
                if (!librarySheet.IsCustomTitle && containsReferencingSheet(librarySheet.Filename))
                {
                    return;
                }
                lock(libraryXml)
                {
                    // The local name hides the list field; this is the root element, and a root
                    // not named library in the ps namespace makes Add throw, which the catch logs.
                    XElement library = libraryXml.Element(ps + "library");
                    XElement sheet = new XElement(ps + "sheet");
                    XAttribute name = new XAttribute("name", librarySheet.Title);
                    XAttribute composer = new XAttribute("composer", librarySheet.Composer);
                    XAttribute file = new XAttribute("file", librarySheet.Filename);
                    XAttribute idString = new XAttribute("idstring", librarySheet.IdString);
                    XAttribute favorite = new XAttribute("favorite", Convert.ToString(librarySheet.Favorite).ToLowerInvariant());
                    XAttribute highlightErrors = new XAttribute("highlightErrors", librarySheet.HighlightErrors);
                    XAttribute isCustomTitle = new XAttribute("iscustomtitle", Convert.ToString(librarySheet.IsCustomTitle).ToLowerInvariant());
                    XAttribute isTemporary = new XAttribute("istemporary", librarySheet.IsTemporary);
                    XAttribute encrypted = new XAttribute("encrypted", librarySheet.Encrypted);
                    XAttribute source = new XAttribute("source", (int)librarySheet.Source);

                    sheet.Add(name);
                    sheet.Add(composer);
                    sheet.Add(file);
                    sheet.Add(idString);
                    sheet.Add(favorite);
                    sheet.Add(highlightErrors);
                    sheet.Add(isCustomTitle);
                    sheet.Add(isTemporary);
                    sheet.Add(encrypted);
                    sheet.Add(source);

                    if (librarySheet.MusicPieceId != null)
                    {
                        XAttribute musicPieceId = new XAttribute(nameof(librarySheet.MusicPieceId).ToLower(), librarySheet.MusicPieceId);
                        sheet.Add(musicPieceId);
                    }

                    // The image file is written under its hash and that hash is stored as
                    // imagekey, which readLibraryXml later passes to readImageFile.
                    if (librarySheet.Image != null)
                    {
                        string imagehash = computeImageHash(librarySheet);
                        librarySheet.ImagePath = writeImageFile(imagehash, librarySheet.Image);

                        XAttribute image = new XAttribute("imagekey", imagehash);
                        sheet.Add(image);
                    }

                    XElement instrumentLib = new XElement(ps + "voices");
                    for (int i = 0, n = librarySheet.InstrumentList.Count; i < n; i++)
                    {
                        var instrument = librarySheet.InstrumentList[i];
                        XElement instrumentXml = new XElement(ps + "instrument");
                        name = new XAttribute("name", instrument.Name);
                        instrumentXml.Add(name);
                        // Follow, pitchmonitor, playback and show are written only when false,
                        // volume only when it differs from 1, and highlighted only when true. The
                        // MIDI instrument and notation target are always written as integers.
                        if (!instrument.Follow)
                        {
                            XAttribute follow = new XAttribute("follow", Convert.ToString(instrument.Follow).ToLowerInvariant());
                            instrumentXml.Add(follow);
                        }
                        if (!instrument.PitchMonitor)
                        {
                            XAttribute followPitch = new XAttribute("pitchmonitor", Convert.ToString(instrument.PitchMonitor).ToLowerInvariant());
                            instrumentXml.Add(followPitch);
                        }
                        if (!instrument.Playback)
                        {
                            XAttribute play = new XAttribute("playback", Convert.ToString(instrument.Playback).ToLowerInvariant());
                            instrumentXml.Add(play);
                        }
                        if (!instrument.Visible)
                        {
                            XAttribute visible = new XAttribute("show", Convert.ToString(instrument.Visible).ToLowerInvariant());
                            instrumentXml.Add(visible);
                        }
                        if (!instrument.Volume.Equals(1f))
                        {
                            XAttribute volume = new XAttribute("volume", Convert.ToString(instrument.Volume, CultureInfo.InvariantCulture));
                            instrumentXml.Add(volume);
                        }
                        if (instrument.Highlighted)
                        {
                            XAttribute highlighted = new XAttribute("highlighted", Convert.ToString(instrument.Highlighted).ToLowerInvariant());
                            instrumentXml.Add(highlighted);
                        }
                        XAttribute midiInstrument = new XAttribute("midiinstrument", Convert.ToString((int)instrument.MidiInstrument));
                        instrumentXml.Add(midiInstrument);
                        XAttribute notateFor = new XAttribute("notatefor", Convert.ToString((int)instrument.NotateFor));
                        instrumentXml.Add(notateFor);
                        instrumentLib.Add(instrumentXml);
                    }
                    sheet.Add(instrumentLib);

                    // repetitions: only overall parameters are stored
                    if (librarySheet.RepetitionsValues.Count > 0)
                    {
                        XElement repetitionsLib = new XElement(ps + "repetitions");
                        // IDs are 1-based positions: values [2, 1] become repetitions with id "1"
                        // value "2" and id "2" value "1".
                        for (int i = 0; i < librarySheet.RepetitionsValues.Count; ++i)
                        {
                            XElement repetition = new XElement(ps + "repetition");
                            XAttribute repId = new XAttribute("id", Convert.ToString(i + 1, CultureInfo.InvariantCulture));
                            repetition.Add(repId);
                            XAttribute repetitionValue = new XAttribute("value", Convert.ToString(librarySheet.RepetitionsValues[i], CultureInfo.InvariantCulture));
                            repetition.Add(repetitionValue);
                            repetitionsLib.Add(repetition);
                        }
                        sheet.Add(repetitionsLib);
                    }
                    library.Add(sheet);
                }
            }
            catch (Exception ex)
            {
                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, 
                    currentMethod.DeclaringType.Name + ": " + currentMethod.Name, ex);
            }
        }
        /// <summary>
        /// Patches the existing node in place instead of rebuilding it. Attributes are updated when
        /// present and added when missing; some optional ones are added only when they differ from
        /// their usual value. Name and composer are only ever updated, never added. Nothing happens
        /// when no node has the sheet's exact filename, and no write happens here.
        /// </summary>
        private void updateSheetParametersInXmlLib(LibrarySheet sheetParameterObject)
        {
            lock(libraryXml)
            {
                XElement sheetNode = null;
                try
                {
                    sheetNode = getSheetNode(sheetParameterObject);
                }
                catch (Exception ex)
                {
                    MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, 
                        string.Format("{0}: {1}", currentMethod.DeclaringType.Name, currentMethod.Name), 
                        "Failed when calling getSheetNode(sheetParameterObject)", ex);
                }

                if (sheetNode == null)
                {
                    return;
                }
                if (sheetNode.HasAttributes)
                {
                    if (!string.IsNullOrEmpty(sheetParameterObject.Title))
                    {
                        XAttribute name = sheetNode.Attribute("name");
                        if (name != null)
                            name.Value = sheetParameterObject.Title;
                    }

                    if (!string.IsNullOrEmpty(sheetParameterObject.MusicPieceId))
                    {
                        XAttribute musicPieceId = sheetNode.Attribute("musicpieceid");
                        if (musicPieceId != null)
                        {
                            musicPieceId.Value = sheetParameterObject.MusicPieceId;
                        }
                        else
                        {
                            XAttribute newMusicPieceId = new XAttribute("musicpieceid", sheetParameterObject.MusicPieceId);
                            sheetNode.Add(newMusicPieceId);
                        }
                    }

                    XAttribute savedInPracticePreselection = sheetNode.Attribute("savedinpracticepreselection");
                    if (savedInPracticePreselection != null)
                    {
                        savedInPracticePreselection.Value = Convert.ToString(sheetParameterObject.SavedInPracticePreselection, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        savedInPracticePreselection = new XAttribute("savedinpracticepreselection", sheetParameterObject.SavedInPracticePreselection);
                        sheetNode.Add(savedInPracticePreselection);
                    }


                    XAttribute sheetMusicPackage = sheetNode.Attribute("sheetmusicpackage");
                    if (sheetMusicPackage != null)
                    {
                        sheetMusicPackage.Value = Convert.ToString((int)sheetParameterObject.SheetMusicPackage, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        sheetMusicPackage = new XAttribute("sheetmusicpackage", (int)sheetParameterObject.SheetMusicPackage);
                        sheetNode.Add(sheetMusicPackage);
                    }

                    if (!string.IsNullOrEmpty(sheetParameterObject.Composer))
                    {
                        XAttribute composer = sheetNode.Attribute("composer");
                        if (composer != null)
                        {
                            composer.Value = sheetParameterObject.Composer;
                        }
                    }
                    if (!string.IsNullOrEmpty(sheetParameterObject.Lyricist))
                    {
                        XAttribute lyricist = sheetNode.Attribute("lyricist");
                        if (lyricist != null)
                        {
                            lyricist.Value = sheetParameterObject.Lyricist;
                        }
                        else
                        {
                            XAttribute newLyricist = new XAttribute("lyricist", sheetParameterObject.Lyricist);
                            sheetNode.Add(newLyricist);
                        }
                    }

                    // A zoom of exactly 1.0 is never written, but an existing attribute keeps its
                    // old value in that case.
                    if (sheetParameterObject.ZoomLevel.CompareTo(1.0f) != 0)
                    {
                        XAttribute zoomLevel = sheetNode.Attribute("zoomlvl");
                        if (zoomLevel != null)
                        {
                            zoomLevel.Value = Convert.ToString(sheetParameterObject.ZoomLevel, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            XAttribute newZoomLvl = new XAttribute("zoomlvl", Convert.ToString(sheetParameterObject.ZoomLevel, CultureInfo.InvariantCulture));
                            sheetNode.Add(newZoomLvl);
                        }
                    }

                    if (sheetParameterObject.BPM > 0)
                    {
                        XAttribute bpm = sheetNode.Attribute("bpm");
                        if (bpm != null)
                        {
                            bpm.Value = Convert.ToString(sheetParameterObject.BPM, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            XAttribute newBpm = new XAttribute("bpm", Convert.ToString(sheetParameterObject.BPM, CultureInfo.InvariantCulture));
                            sheetNode.Add(newBpm);
                        }
                    }

                    XAttribute favorite = sheetNode.Attribute("favorite");

                    if (favorite != null)
                    {
                        favorite.Value = Convert.ToString(sheetParameterObject.Favorite).ToLowerInvariant();
                    }
                    else
                    {
                        XAttribute newFavorite = new XAttribute("favorite", Convert.ToString(sheetParameterObject.Favorite).ToLowerInvariant());
                        sheetNode.Add(newFavorite);
                    }

                    XAttribute transpose = sheetNode.Attribute("transpose");
                    if (transpose != null)
                    {
                        transpose.Value = sheetParameterObject.Transpose.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        XAttribute newTranspose = new XAttribute("transpose", sheetParameterObject.Transpose.ToString(CultureInfo.InvariantCulture));
                        sheetNode.Add(newTranspose);
                    }

                    XAttribute highlightErrors = sheetNode.Attribute("highlightErrors");
                    if (highlightErrors != null)
                    {
                        highlightErrors.Value = sheetParameterObject.HighlightErrors.ToString();
                    }
                    else
                    {
                        XAttribute newAttribute = new XAttribute("highlightErrors", sheetParameterObject.HighlightErrors.ToString());
                        sheetNode.Add(newAttribute);
                    }

                    XAttribute isCustomTitle = sheetNode.Attribute("iscustomtitle");
                    if (isCustomTitle != null)
                    {
                        isCustomTitle.Value = Convert.ToString(sheetParameterObject.IsCustomTitle).ToLowerInvariant();
                    }
                    else
                    {
                        XAttribute newAttribute = new XAttribute("iscustomtitle", Convert.ToString(sheetParameterObject.IsCustomTitle).ToLowerInvariant());
                        sheetNode.Add(newAttribute);
                    }

                    XAttribute isTemporary = sheetNode.Attribute("istemporary");
                    if (isTemporary != null)
                    {
                        isTemporary.Value = Convert.ToString(sheetParameterObject.IsTemporary).ToLowerInvariant();
                    }
                    else
                    {
                        XAttribute newAttribute = new XAttribute("istemporary", Convert.ToString(sheetParameterObject.IsTemporary).ToLowerInvariant());
                        sheetNode.Add(newAttribute);
                    }

                    XAttribute imageFromSpotify = sheetNode.Attribute("imagefromspotify");
                    if (imageFromSpotify != null)
                    {
                        imageFromSpotify.Value = Convert.ToString(sheetParameterObject.ImageFromSpotify).ToLowerInvariant();
                    }
                    else
                    {
                        if (sheetParameterObject.ImageFromSpotify)  // only write imagefromspotify in library.xml if it is set to true (to save space)
                        {
                            XAttribute newAttribute = new XAttribute("imagefromspotify", Convert.ToString(sheetParameterObject.ImageFromSpotify).ToLowerInvariant());
                            sheetNode.Add(newAttribute);
                        }
                    }

                    // Never-opened sheets get no lastopened attribute; the "s" pattern gives a
                    // culture-independent timestamp.
                    if (sheetParameterObject.LastOpened != DateTime.MinValue)
                    {
                        XAttribute attrib = sheetNode.Attribute("lastopened");

                        if (attrib != null)
                        {
                            attrib.Value = sheetParameterObject.LastOpened.ToString("s");
                        }
                        else
                        {
                            XAttribute newAttribute = new XAttribute("lastopened", sheetParameterObject.LastOpened.ToString("s"));
                            sheetNode.Add(newAttribute);
                        }
                    }

                    // Instruments are matched by name attribute. A stored instrument missing from
                    // the node is not added, and existing attributes are always overwritten, even
                    // with their usual value.
                    for (int i = 0, count = sheetParameterObject.InstrumentList.Count; i < count; i++)
                    {
                        LibrarySheet.LibrarySheetInstrument instr = sheetParameterObject.InstrumentList[i];
                        var instru = from n in sheetNode.Elements(ps + "voices").Elements(ps + "instrument")
                                     let xAttribute = n.Attribute("name") where xAttribute != null && xAttribute.Value == instr.Name select n;

                        var node = instru.FirstOrDefault();
                        if (node != null)
                        {
                            XAttribute follow = node.Attribute("follow");
                            if (follow != null)
                            {
                                follow.Value = Convert.ToString(instr.Follow).ToLowerInvariant();
                            }
                            else
                            {
                                if (!instr.Follow)
                                {
                                    XAttribute newAttribute = new XAttribute("follow", Convert.ToString(instr.Follow).ToLowerInvariant());
                                    node.Add(newAttribute);
                                }
                            }
                            XAttribute followPitch = node.Attribute("pitchmonitor");
                            if (followPitch != null)
                            {
                                followPitch.Value = Convert.ToString(instr.PitchMonitor).ToLowerInvariant();
                            }
                            else
                            {
                                if (!instr.PitchMonitor)
                                {
                                    XAttribute newAttribute = new XAttribute("pitchmonitor", Convert.ToString(instr.PitchMonitor).ToLowerInvariant());
                                    node.Add(newAttribute);
                                }
                            }
                            XAttribute play = node.Attribute("playback");
                            if (play != null)
                            {
                                play.Value = Convert.ToString(instr.Playback).ToLowerInvariant();
                            }
                            else
                            {
                                if (!instr.Playback)
                                {
                                    XAttribute newAttribute = new XAttribute("playback", Convert.ToString(instr.Playback).ToLowerInvariant());
                                    node.Add(newAttribute);
                                }
                            }
                            XAttribute visible = node.Attribute("show");
                            if (visible != null)
                            {
                                visible.Value = Convert.ToString(instr.Visible).ToLowerInvariant();
                            }
                            else
                            {
                                if (!instr.Visible)
                                {
                                    XAttribute newAttribute = new XAttribute("show", Convert.ToString(instr.Visible).ToLowerInvariant());
                                    node.Add(newAttribute);
                                }
                            }
                            XAttribute highlighted = node.Attribute("highlighted");
                            if (highlighted != null)
                            {
                                highlighted.Value = Convert.ToString(instr.Highlighted).ToLowerInvariant();
                            }
                            else
                            {
                                if (instr.Highlighted)
                                {
                                    XAttribute newAttribute = new XAttribute("highlighted", Convert.ToString(instr.Highlighted).ToLowerInvariant());
                                    node.Add(newAttribute);
                                }
                            }
                            XAttribute volume = node.Attribute("volume");
                            if (volume != null)
                            {
                                volume.Value = Convert.ToString(instr.Volume, CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                if (!instr.Volume.Equals(1f))
                                {
                                    XAttribute newAttribute = new XAttribute("volume", Convert.ToString(instr.Volume, CultureInfo.InvariantCulture));
                                    node.Add(newAttribute);
                                }
                            }
                            XAttribute midiInstrument = node.Attribute("midiinstrument");
                            if (midiInstrument != null)
                            {
                                midiInstrument.Value = Convert.ToString((int)instr.MidiInstrument);
                            }
                            else
                            {
                                XAttribute newAttribute = new XAttribute("midiinstrument", Convert.ToString((int)instr.MidiInstrument));
                                node.Add(newAttribute);
                            }
                            XAttribute notateFor = node.Attribute("notatefor");
                            if (notateFor != null)
                            {
                                notateFor.Value = Convert.ToString((int)instr.NotateFor);
                            }
                            else
                            {
                                XAttribute newAttribute = new XAttribute("notatefor", Convert.ToString((int)instr.NotateFor));
                                node.Add(newAttribute);
                            }
                        }
                    }
                    // Repetitions are matched by their 1-based id; missing ones are created,
                    // together with the repetitions container when the node has none yet.
                    for (int i = 0; i < sheetParameterObject.RepetitionsValues.Count; ++i)
                    {
                        var repetit = from n in sheetNode.Elements(ps + "repetitions").Elements(ps + "repetition")
                                      let xAttribute = n.Attribute("id")
                                      where xAttribute != null && xAttribute.Value == Convert.ToString(i + 1)
                                      select n;
                        var node = repetit.FirstOrDefault();
                        if (node != null)
                        {
                            XAttribute value = node.Attribute("value");
                            if (value != null)
                            {
                                value.Value = Convert.ToString(sheetParameterObject.RepetitionsValues[i], CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                value = new XAttribute("value", Convert.ToString(sheetParameterObject.RepetitionsValues[i], CultureInfo.InvariantCulture));
                                node.Add(value);
                            }
                        }
                        else
                        {
                            var repetitionsNode = sheetNode.Elements(ps + "repetitions").FirstOrDefault();
                            if (repetitionsNode == null)
                            {
                                repetitionsNode = new XElement(ps + "repetitions");
                                sheetNode.Add(repetitionsNode);
                            }
                            node = new XElement(ps + "repetition");
                            XAttribute repId = new XAttribute("id", Convert.ToString(i + 1, CultureInfo.InvariantCulture));
                            node.Add(repId);
                            XAttribute repetitionValue = new XAttribute("value", Convert.ToString(sheetParameterObject.RepetitionsValues[i], CultureInfo.InvariantCulture));
                            node.Add(repetitionValue);
                            repetitionsNode.Add(node);
                        }
                    }
                    // Repetition elements beyond the stored values are removed.
                    sheetNode.Elements(ps + "repetitions").Elements(ps + "repetition").Skip(sheetParameterObject.RepetitionsValues.Count).Remove();
                }
            }
        }

        /// <summary>
        /// Exact string match on the full file attribute, unlike removeSheetFromLib, which compares
        /// file names only.
        /// </summary>
        private XElement getSheetNode(LibrarySheet sheetParameterObject)
        {
            var query = from n in libraryXml.Root.Elements(ps + "sheet")
                        let xAttr = n.Attribute("file")
                        where xAttr != null && xAttr.Value == sheetParameterObject.Filename
                        select n;

            var node = query.FirstOrDefault();

            return node;
        }

        /* 
         * This methods checks whether the image hash is the same as already saved in the
         * xml file or not. If so, the image is already saved in the disk. Otherwise the image
         * is first saved in the disk, and then depending on if the image was already saved for 
         * this sheet or not, the xml is updated with the new hash or this one plus the new one.
         * The previous image is also deleted from disk. */
        private void updateImage(LibrarySheet sheetParameterObject, XElement sheetNode)
        {
            // A null image leaves the node unchanged. The old image file is deleted before the new
            // one is written, and a failed delete is logged at Verbose level without stopping the
            // update.
            if (sheetParameterObject.Image != null)
            {
                XAttribute imagekey = sheetNode.Attribute("imagekey");
                string imagehash = computeImageHash(sheetParameterObject);
                if (!string.IsNullOrEmpty(imagehash))
                {
                    if (imagekey != null)
                    {
                        if (!imagekey.Value.Equals(imagehash))
                        {
                            // when the user zooms very fast this increased the count of failure messages
                            string imageKeyValue = imagekey.Value;
                            try
                            {
                                deleteImageFile(imageKeyValue);
                            }
                            catch (Exception ex)
                            {
                                MethodBase currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                                Logger.DefaultLogger.logError(LogLevel.Verbose, 
                                    string.Format("{0}: {1}", currentMethod.DeclaringType.Name, currentMethod.Name),
                                    "Could not delete previous image with hash: " + imageKeyValue, ex);
                            }
                            sheetParameterObject.ImagePath = writeImageFile(imagehash, sheetParameterObject.Image);
                            imagekey.Value = imagehash;
                        }
                    }
                    else
                    {
                        sheetParameterObject.ImagePath = writeImageFile(imagehash, sheetParameterObject.Image);
                        XAttribute image = new XAttribute("imagekey", imagehash);
                        sheetNode.Add(image);
                    }
                }
            }
        }

        protected abstract void deleteImageFile(string name);

        /// <summary>
        /// Matches the node on the file name part only. The first match is removed from the XML and
        /// the object is removed from the list, all under the document lock.
        /// </summary>
        private void removeSheetFromLib(LibrarySheet sheetParameterObject)
        {
            lock(libraryXml)
            {
                var query = from n in libraryXml.Root.Elements(ps + "sheet")
                        let xAttribute = n.Attribute("file")
                        where xAttribute != null && FileSystemUtils.filePathsAreEqual (Path.GetFileName(xAttribute.Value), Path.GetFileName(sheetParameterObject.Filename))     // only compares filenames, not pathes, so unix/windows formats are no problem
                        select n;

                XElement node = query.FirstOrDefault();
                node?.Remove();
                library.Remove(sheetParameterObject);
            }
        }
        /*true if saving is successful, false either if saving process is still running or if errors occurred*/
        private bool writeLibraryXml()
        {
            if (isSaving)
            {
                return false;
            }
            else
            {
                bool saved = false;
                isSaving = true;

                try
                {
                    saved = writeLibraryXmlToFile(libraryXml);
                }
                finally
                {
                    isSaving = false;
                }

                return saved;
            }
        }

        /// <summary>
        /// Subclasses assign encryptionId here.
        /// </summary>
        protected abstract void setEncryptionId();

        /// <summary>
        /// Renders the preview image for an imported PDF; createLibrarySheetFromPdf hashes it and
        /// writes it as an image file.
        /// </summary>
        protected abstract object getThumbnailImageFromPdf(LibrarySheet musicSheet, Stream sourceStream);

        public abstract void Dispose();

        public abstract SizeF_2D getThumbnailImageSize();
    }
}
