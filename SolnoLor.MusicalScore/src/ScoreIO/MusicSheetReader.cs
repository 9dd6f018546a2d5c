/*
 * Parses a MusicXML-style score tree into a MusicSheet. It reads the labels first, then turns the
 * part-list into nested instrument groups and creates one InstrumentReader per part, and after
 * that reads measures in lockstep across all readers. For each measure, the readers fill one
 * shared SourceMeasure. The reader then aligns time signatures across staves, drops empty entries,
 * sets the measure's duration, number and start time, and flags staves whose notes do not fit. The
 * reading state lives in fields: the sheet, the readers, the running time position, the previous
 * measure, the full-measure counter and the repetition reader. Because of that, appendMusicSheet
 * continues a sheet that createMusicSheet built earlier on the same instance. Once all measures
 * are in, repetitions are resolved and the after-reading modules run in list order.
 */
using SolnoLor.Common;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Exceptions;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Exceptions;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SolnoLor.MusicalScore.ScoreIO
{
    /// <summary>
    /// Provides methods to read a music XML sheet from an <see cref="IXmlElement"/> object
    /// and store the information in a <see cref="MusicSheet"/> object.
    /// </summary>
    public class MusicSheetReader : IMusicSheetReader
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MusicSheetReader"/> class.
        /// </summary>
        /// <param name="afterSheetReadingModules">Optional list of modules to process after the music sheet has been read</param>
        public MusicSheetReader(List<IAfterSheetReadingModule> afterSheetReadingModules)
        {
            this.afterSheetReadingModules = afterSheetReadingModules;
            // A null module list is replaced by an empty one, so the final loop in
            // createMusicSheet_ can iterate over it without a null check.
            if (this.afterSheetReadingModules == null)
            {
                this.afterSheetReadingModules = new List<IAfterSheetReadingModule>();
            }

            // The repetition reader and calculator are created once and reused for every sheet
            // this instance reads; initializeReading clears the reader's instructions at the start
            // of each new sheet.
            repetitionInstructionReader = MusicSymbolModuleFactory.createRepetitionInstructionReader();
            repetitionCalculator = MusicSymbolModuleFactory.createRepetitionCalculator();
        }

        /// <summary>
        /// Total staves over all parts, taken from each part's first measure. It sizes every
        /// SourceMeasure and bounds the per-staff loops, and appendMusicSheet requires the appended
        /// score to have the same total.
        /// </summary>
        public int CompleteNumberOfStaves { get; private set; } = 0;
        
        /// <summary>
        /// Counts only measures that are not implicit, and setSourceMeasureDuration uses it as the
        /// measure number. An implicit measure therefore takes the number of the full measure
        /// before it, so a pickup first measure gets 0. Only createMusicSheet_ resets it, which
        /// lets appending continue the numbering.
        /// </summary>
        private int fullSourceMeasureCounter = 0;
        private readonly List<IAfterSheetReadingModule> afterSheetReadingModules;
        /// <summary>
        /// Passed to every Instrument that createInstrumentGroups creates, so setSolnoLorInterface
        /// has to be called before reading for the instruments to receive it.
        /// </summary>
        private IInstrumentController instrumentController;
        private RepetitionInstructionReader repetitionInstructionReader;
        private RepetitionCalculator repetitionCalculator;
        /// <summary>
        /// The sheet being built or last built; appendMusicSheet extends this object in place.
        /// </summary>
        private MusicSheet musicSheet;
        private SourceMeasure currentMeasure;
        /// <summary>
        /// Last measure accepted into the sheet. It is null at the start of a sheet, which
        /// checkIfMeasureIsImplicit treats as the first measure.
        /// </summary>
        private SourceMeasure previousMeasure;
        /// <summary>
        /// Running start time of the next measure, advanced by each accepted measure's duration;
        /// appended measures continue from where the previous reading stopped.
        /// </summary>
        private Fraction currentFraction;
        /// <summary>
        /// One reader per part that got a readable staff count, in part order. A reader's position
        /// here is also its part's index in the repetition reader's XmlMeasureList.
        /// </summary>
        private List<InstrumentReader> instrumentReaders;

        /// <summary>
        /// Runs each reader's post-duration step in list order. It has to follow
        /// setSourceMeasureDuration, because that is where the measure's Duration is set.
        /// </summary>
        private static void doCalculationsAfterDurationHasBeenSet(List<InstrumentReader> instrumentReaders)
        {
            for (int i = 0, len = instrumentReaders.Count; i < len; i++)
            {
                var instrumentReader = instrumentReaders[i];
                instrumentReader.doCalculationsAfterDurationHasBeenSet();
            }
        }

        public void setSolnoLorInterface(IInstrumentController instrumentController)
        {
            this.instrumentController = instrumentController;
        }

        /// <summary>
        /// Quickly read the parameters of a Music Sheet to store them in the DetailedLibrary.
        /// </summary>
        /// <param name="root"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public LibrarySheet readMusicSheetParameters(ref LibrarySheet sheetObject, IXmlElement root, string path)
        {
            // A fresh MusicSheet serves only as a target for labels and instruments. No measures
            // are read, so only header data and instrument names reach sheetObject.
            musicSheet = new MusicSheet();
            if (root != null)
            {
                addSheetLabels(root, path);
                // Title, composer and lyricist come from, in turn: creator elements, work and
                // movement titles, page-one credits and, for the title only, the file name.
                if (musicSheet.Title != null) sheetObject.Title = musicSheet.Title.Text;
                if (musicSheet.Composer != null) sheetObject.Composer = musicSheet.Composer.Text;
                if (musicSheet.Lyricist != null) sheetObject.Lyricist = musicSheet.Lyricist.Text;
                IXmlElement partList = root.element("part-list");
                var partListXmlNodes = partList.elements();
                // Builds instruments and groups on this sheet; names fall back to the part id when
                // no part-name is given. A malformed part-list entry surfaces here as a
                // MusicSheetReadingException.
                createInstrumentGroups(partListXmlNodes);
                for (int i = 0, len = musicSheet.Instruments.Count; i < len; ++i)
                {
                    var instrument = musicSheet.Instruments[i];
                    sheetObject.InstrumentList.Add(new LibrarySheet.LibrarySheetInstrument { Name = instrument.Name });
                }
            }
            // Returns the same object that was passed by reference; a null root leaves it
            // unchanged.
            return sheetObject;
        }

        /// <summary>
        /// Creates a music sheet.
        /// </summary>
        /// <param name="root">A root element.</param>
        /// <param name="path">Path to the file from which the music sheet is being read</param>
        /// <returns>A musicSheet object.</returns>
        public MusicSheet createMusicSheet(IXmlElement root, string path)
        {
            // Any exception escaping the reading is logged and turned into a null result, so
            // callers check for null instead of catching.
            try
            {
                return createMusicSheet_(root, path);
            }
            catch (Exception e)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Info, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
                return null;
            }
        }

        public IMusicSheet createIMusicSheet(IXmlElement root, string path)
        {
            // Interface entry point with the same null-on-failure behaviour as createMusicSheet.
            return createMusicSheet(root, path);
        }

        private MusicSheet createMusicSheet_(IXmlElement root, string path)
        {
            // Per-sheet state is reset here. currentFraction, currentMeasure and previousMeasure
            // are reset again in initializeReading once parts exist.
            instrumentReaders = new List<InstrumentReader>();
            musicSheet = new MusicSheet();
            musicSheet.Path = path;
            fullSourceMeasureCounter = 0;
            try
            {
                if (root != null)
                {
                    addSheetLabels(root, path);
                    IXmlElement partList = root.element("part-list");
                    if (partList != null)
                    {
                        var parts = root.elements("part");
                        var partListXmlNodes = partList.elements();
                        // Order matters: instruments must exist before readers. The staff total
                        // that sizes every SourceMeasure below is only known after this call.
                        initializeReading(partListXmlNodes, parts, instrumentReaders);

                        // Runs after initializeReading has created each instrument's staves.
                        musicSheet.fillStaffList();

                        //read dynamics, repetitions, measure length in every part...
                        bool musicSheetParsingFinished = true;
                        currentFraction = new Fraction(0, 1, 0, true);
                        bool isGuitarSheet = false;
                        // Walks identification, then encoding, then software. When the software
                        // text equals one specific encoder string, isGuitarSheet is passed to
                        // every reader so they can apply their handling for files from that
                        // encoder.
                        var identification = root.element("identification");
                        if (identification != null) identification = identification.element("encoding");
                        if (identification != null) identification = identification.element("software");
                        if (identification != null)
                        {
                            if (identification.Value == "Guitar Pro 5")
                            {
                                isGuitarSheet = true;
                            }
                        }
                        // The flag stays true while reading continues. It holds the value returned
                        // by the last reader called for the measure, so the loop ends when that
                        // reader reports no further measure.
                        while (musicSheetParsingFinished)
                        {
                            // A new measure with one slot per staff; every reader writes its own
                            // staves into it.
                            currentMeasure = new SourceMeasure(CompleteNumberOfStaves);

                            //read all instruments' information for this measure (dynamics, note length and pitch, key, rhythm, repetitions)
                            for (int i = 0; i < instrumentReaders.Count; i++)
                            {
                                try
                                {
                                    // Readers are called in part order with the measure's start
                                    // time. An exception from any reader ends the whole sheet,
                                    // since the wrapping exception is caught below and the method
                                    // returns null.
                                    musicSheetParsingFinished = instrumentReaders[i].readNextXmlMeasure(currentMeasure, currentFraction, isGuitarSheet);
                                }
                                catch (Exception exception)
                                {
                                    string message = TextTranslation.translateText("ReaderErrorMessages/InstrumentError", "Error while reading instruments.");
                                    throw new MusicSheetReadingException(message, exception);
                                }
                            }
                            if (musicSheetParsingFinished)
                            {
                                // The measure is added before the rhythm check because that check
                                // compares against SourceMeasures[0] to recognise the sheet's
                                // first measure.
                                musicSheet.addMeasure(currentMeasure);
                                checkIfRhythmInstructionsAreSetAndEqual(instrumentReaders);
                                checkSourceMeasureForNullEntries();
                                // Sets Duration and MeasureNumber; every step after it depends on
                                // one or both.
                                setSourceMeasureDuration(instrumentReaders);
                                doCalculationsAfterDurationHasBeenSet(instrumentReaders);
                                // Taken from currentFraction before it is advanced, so it is the
                                // measure's start: 0 for the first 4/4 measure, 1 for the second.
                                currentMeasure.AbsoluteTimestamp = Fraction.createFromFraction(currentFraction);
                                // Errors collected in the temporary list while this measure was
                                // processed are filed under the number setSourceMeasureDuration
                                // just assigned.
                                musicSheet.SheetErrors.transferTempErrorsToDict(currentMeasure.MeasureNumber);
                                currentFraction.add(currentMeasure.Duration);
                                previousMeasure = currentMeasure;
                            }
                        }
                    }
                }

                // Repetition handling runs only after all measures are in, since the calculator
                // works on the sheet's complete measure list.
                if (repetitionInstructionReader != null)
                {
                    repetitionInstructionReader.removeRedundantInstructions();

                    if (repetitionCalculator != null)
                    {
                        repetitionCalculator.calculateRepetitions(musicSheet, repetitionInstructionReader.RepetitionInstructions);
                    }
                }

                musicSheet.checkForInstrumentWithNoVoice();

                // After-reading modules run in list order on the finished sheet; an exception from
                // any of them also makes the result null.
                for (int i = 0, len = afterSheetReadingModules.Count; i < len; ++i)
                {
                    var module = afterSheetReadingModules[i];
                    module.calculate(musicSheet);
                }
            }
            catch (Exception e)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Info, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
                return null;
            }
            return musicSheet;
        }

        /// <summary>
        /// Continues the sheet from the last createMusicSheet on this instance. The readers,
        /// running time, previous measure and measure counter carry over, so timestamps and numbers
        /// go on from the end of the existing sheet. With no earlier sheet, it returns null
        /// straight away.
        /// </summary>
        public MusicSheet appendMusicSheet(IXmlElement root)
        {
            if (musicSheet == null)
                return musicSheet;

            //part list of part to be appended
            IXmlElement partList = root.element("part-list");
            // A root without a part-list leaves the sheet as it is.
            if (partList != null)
            {
                //to compare the number of instrument-elements with the counter of readers
                var parts = root.elements("part");

                var partListXmlNodes = partList.elements();

                // On any mismatch the reason is stored in SheetErrors and the sheet is returned
                // without new measures. Parts checked before the mismatch have already had their
                // measures appended to their readers.
                if (!verifyAndInitializeAppendedSheet(partListXmlNodes, parts))
                {
                    return musicSheet;
                }

                bool musicSheetParsingFinished = true;
                bool isGuitarSheet = false;        // to handle Guitar Pro 5

                var identification = root.element("identification");
                if (identification != null) identification = identification.element("encoding");
                if (identification != null) identification = identification.element("software");
                if (identification != null)
                {
                    if (identification.Value == "Guitar Pro 5")
                    {
                        isGuitarSheet = true;
                    }
                }
                // Collects only the measures of this append. The same measures also go into the
                // main sheet, and this object is registered in AppendedSheets after the loop.
                AppendedMusicSheet appendedSheet = new AppendedMusicSheet(musicSheet);

                // Same per-measure pipeline as createMusicSheet_, but no exception is caught here.
                // A reader failure reaches the caller as MusicSheetReadingException.
                while (musicSheetParsingFinished)
                {
                    currentMeasure = new SourceMeasure(CompleteNumberOfStaves);

                    for (int i = 0; i < instrumentReaders.Count; i++)
                    {
                        //read all instruments' information for this measure (dynamics, note length and pitch, key, rhythm, repetitions)
                        try
                        {
                            musicSheetParsingFinished = instrumentReaders[i].readNextXmlMeasure(currentMeasure, currentFraction, isGuitarSheet);
                        }
                        catch (Exception exception)
                        {
                            string message = TextTranslation.translateText("ReaderErrorMessages/InstrumentError", "Error while reading instruments.");
                            throw new MusicSheetReadingException(message, exception);
                        }
                    }
                    //if readNextXmlMeasure() convicted a null-measure, nothing will be done
                    if (musicSheetParsingFinished)
                    {
                        musicSheet.addMeasure(currentMeasure); //backup: fills measure numbers to the AppendedMusicSheet instance

                        appendedSheet.SourceMeasures.Add(currentMeasure);

                        //check if all instruments are ready and if not, fill the measure up properly.
                        checkIfRhythmInstructionsAreSetAndEqual(instrumentReaders);
                        //check if the spread of implicit and multi measure rests causes an unevenness in the measures and deal with it if it does
                        checkSourceMeasureForNullEntries();
                        setSourceMeasureDuration(instrumentReaders);
                        doCalculationsAfterDurationHasBeenSet(instrumentReaders);

                        // Example: after eight 4/4 measures in the existing sheet, the first
                        // appended measure starts at 8 and, if it is full, is numbered 9.
                        currentMeasure.AbsoluteTimestamp = Fraction.createFromFraction(currentFraction);

                        musicSheet.SheetErrors.transferTempErrorsToDict(currentMeasure.MeasureNumber);

                        currentFraction.add(currentMeasure.Duration);

                        previousMeasure = currentMeasure;
                    }
                }
                musicSheet.AppendedSheets.Add(appendedSheet);
            }

            return musicSheet;
        }

        /// <summary>
        /// Checks the staves number and the IDs of the instruments.
        /// </summary>
        /// <returns></returns>
        private bool verifyAndInitializeAppendedSheet(IEnumerable<IXmlElement> partList, IEnumerable<IXmlElement> partInst)
        {
            //check STAVE NUMBER ==============================================================
            int totalStaves = getCompleteNumberOfStavesFromXml(partInst);

            //compare to MusicSheet
            if (totalStaves != CompleteNumberOfStaves)
            {
                // Reached when the appended score's total staff count differs from the existing
                // sheet's; nothing has been appended at this point.
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}",
                    "Stave Count Mismatch");
                string errorMessage = TextTranslation.translateText("ReaderErrorMessages/TotalStavesError", "Appended sheet total stave count: "
                    + totalStaves + " does not match original sheet total of: " + CompleteNumberOfStaves);
                musicSheet.SheetErrors.Errors.Add(errorMessage);
                //this is a recoverable error, but might cause problems when writing the file!
                return false;
            }

            //compare the IDs of the instruments and their number of staves
            var partInstArray = partInst.ToArray();
            // Each appended part is matched to the existing reader whose instrument has the same
            // id. iarray counts the position in instrumentReaders, which is also the part's index
            // in XmlMeasureList.
            for (int i = 0, len = partInstArray.Length; i < len; i++)
            {
                var node = partInstArray[i];
                if (node.attribute("id") == null)
                    continue;

                var idNode = node.attribute("id");
                if (idNode == null)
                    continue;

                string id = idNode.Value;
                int iarray = 0;
                InstrumentReader instReader = null;
                Instrument instrument = null;
                foreach (var instReader_ in instrumentReaders)
                {
                    if (id == instReader_.instrument.IdString)
                    {
                        instReader = instReader_;
                        instrument = instReader.instrument;
                        break;
                    }
                    iarray++;
                }

                // An id with no existing reader stops the check with false. Parts handled earlier
                // in this loop keep the measures already appended to them.
                if (instrument == null || instReader == null)
                {
                    //this is a recoverable error!
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}",
                        "Cannot match instrument ID.");
                    string errorMessage = TextTranslation.translateText("ReaderErrorMessages/InstrumentIDError", "Appended instrument ID: " + id + " could not be found in existing sheet.");
                    musicSheet.SheetErrors.Errors.Add(errorMessage);
                    return false;
                }

                // A part whose staff count cannot be read is logged and skipped, so none of its
                // measures are appended, but the check goes on with the next part.
                int stavesNo = 1;
                try
                {
                    stavesNo = getInstrumentNumberOfStavesFromXml(node);
                }
                catch (Exception e)
                {
                    //this is a recoverable error!
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
                    string errorMsg = TextTranslation.translateText("ReaderErrorMessages/InstrumentStavesNumberError",
                        "Invalid number of staves at instrument: ");
                    musicSheet.SheetErrors.Errors.Add(errorMsg + instrument.Name);
                    continue;
                }
                // The staff count must equal that of the matched instrument; for example, a part
                // read with 2 staves cannot be appended with 1.
                if (stavesNo != instrument.Staves.Count)
                {
                    //this is a recoverable error!
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}",
                        "Instrument Stave Count Mismatch.");
                    string errorMessage = TextTranslation.translateText("ReaderErrorMessages/InstrumentStaveCountError", "Appended instrument: " + instrument.Name +
                        "has mismatched stave count from original. Original count: " + instrument.Staves.Count + " Appended count: " + stavesNo);
                    musicSheet.SheetErrors.Errors.Add(errorMessage);
                    return false;
                }
                else
                {
                    //quick solution as this seems to be the only place where augmenting readers resolves an error related to repeats
                    // and staves appended with keys
                    var measures = node.elements("measure");
                    // The reader receives the new measures, and the repetition reader's per-part
                    // array grows to match. For example, 12 existing measures plus 8 appended give
                    // a 20-element array with the existing measures first.
                    instReader.appendMeasures(measures);

                    if (repetitionInstructionReader != null)
                    {
                        var oldMeasures = repetitionInstructionReader.XmlMeasureList[iarray];
                        var oldSize = oldMeasures.Length;
                        var newSize = oldSize + measures.Count();
                        IXmlElement[] newArray = new IXmlElement[newSize];
                        Array.Copy(oldMeasures, newArray, oldSize);
                        measures.ToArray().CopyTo(newArray, oldSize);
                        repetitionInstructionReader.XmlMeasureList[iarray] = newArray;
                    }
                }
            } //node

            // True when every part with an id passed the checks or was skipped for an unreadable
            // staff count.
            return true;
        }

        /// <summary>
        /// Sets up reading in four steps. Instruments are created from the part-list first, then
        /// the staff total is computed. Repetition state and running time are reset when parts
        /// exist. Finally, each part gets its staves and an InstrumentReader.
        /// </summary>
        private void initializeReading(IEnumerable<IXmlElement> partList, IEnumerable<IXmlElement> partInst, List<InstrumentReader> instrumentReaders)
        {
            // 1a) Create instruments and instrument groups
            var instruments = createInstrumentGroups(partList);

            // 1b) set the number of staves
            CompleteNumberOfStaves = getCompleteNumberOfStavesFromXml(partInst);

            // 2) Create InstrumentReaders for each instrument element
            if (partInst.Any())
            {
                // Reset only when there are parts: the repetition reader is tied to the new sheet
                // and its earlier instructions are dropped.
                repetitionInstructionReader.MusicSheet = musicSheet;
                repetitionInstructionReader.RepetitionInstructions.Clear();
                currentFraction = new Fraction(0, 1, 0, true);
                currentMeasure = null;
                previousMeasure = null;
            }
            int instrumentIndex = 0;

            var partInstArray = partInst.ToArray();
            for (int i = 0, len = partInstArray.Length; i < len; i++)
            {
                var node = partInstArray[i];
                if (node.attribute("id") == null)
                    continue;

                var idNode = node.attribute("id");
                if (idNode == null)
                    continue;

                string id = idNode.Value;
                // A part whose id has no score-part in the part-list throws KeyNotFoundException
                // here, which createMusicSheet_ turns into a null result.
                Instrument instrument = instruments[id];

                var measures = node.elements("measure");

                // A part with no measure, or with a staves value of 0 or less, throws inside
                // getInstrumentNumberOfStavesFromXml. That part is logged, noted in SheetErrors
                // and gets no reader.
                int stavesNo = 1;
                try
                {
                    stavesNo = getInstrumentNumberOfStavesFromXml(node);
                }
                catch (Exception e)
                {
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
                    string errorMsg = TextTranslation.translateText("ReaderErrorMessages/InstrumentStavesNumberError",
                        "Invalid number of staves at instrument: ");
                    musicSheet.SheetErrors.Errors.Add(errorMsg + instrument.Name);
                    continue;
                }
                // Staves are created before the reader, which is then given this instrument and
                // the part's measure elements.
                instrument.createStaves(stavesNo);

                var instrReader = new InstrumentReader(repetitionInstructionReader, measures, instrument);
                instrumentReaders.Add(instrReader);

                //feed the MovementList
                if (repetitionInstructionReader != null)
                {
                    //this extensive identification is neccessary, otherwise we'll be hitting the copy-by-reference problem
                    repetitionInstructionReader.XmlMeasureList[instrumentIndex] = measures.ToArray();
                }

                // instrumentIndex advances only for parts that got a reader, so XmlMeasureList[n]
                // belongs to the part of instrumentReaders[n].
                instrumentIndex++;
            }
        }

        /// <summary>
        /// Makes every staff of the current measure start with the same time signature. A signature
        /// present on only some staves is copied to the rest. The sheet's first measure gets 4/4
        /// when no staff gives one. Signatures smaller than the largest are replaced. Readers'
        /// ActiveRhythm follows the chosen signature.
        /// </summary>
        private void checkIfRhythmInstructionsAreSetAndEqual(List<InstrumentReader> instrumentReaders)
        {
            // get all RhythmInstructions in the current measure
            List<RhythmInstruction> rhythmInstructions = new List<RhythmInstruction>();
            // A staff counts as having a time signature only when the last instruction of its
            // first-instructions entry is a RhythmInstruction; earlier entries in that list are
            // not considered.
            var firstInstructionsStaffEntries = currentMeasure.FirstInstructionsStaffEntries;
            for (int i = 0; i < CompleteNumberOfStaves; i++)
            {
                var firstInstructionsStaffEntry = firstInstructionsStaffEntries[i];
                if (firstInstructionsStaffEntry != null && (firstInstructionsStaffEntry.Instructions.Last() is RhythmInstruction))
                {
                    var lastInstruction = firstInstructionsStaffEntry.Instructions.Last();
                    rhythmInstructions.Add((RhythmInstruction)lastInstruction);
                }
            }

            // find RhythmInstruction with largest value
            float largestRhythmValue = 0.0f;
            // Stays -1 when no candidate is chosen. Because the comparison is strictly greater,
            // the first of several equal values wins: 3/4, 4/4, 4/4 picks index 1.
            int largestRhythmInstructionIndex = -1;
            for (int i = 0, len = rhythmInstructions.Count; i < len; i++)
            {
                var rhythmInstr = rhythmInstructions[i];
                // This picks the largest RealValue. When symbols are mixed, only instructions with
                // RhythmSymbolEnum.NONE may be chosen.
                if (rhythmInstr.Rhythm.RealValue > largestRhythmValue)
                {
                    // With mixed symbols, for example the same 4/4 given once with a symbol and
                    // once as NONE, only a NONE instruction can be chosen, so the shared signature
                    // ends up as a plain fraction.
                    if (areRhythmInstructionsMixed(rhythmInstructions) && ((int)rhythmInstr.SymbolEnum) != (int)RhythmSymbolEnum.NONE)
                    {
                        continue;
                    }
                    largestRhythmValue = rhythmInstr.Rhythm.RealValue;
                    largestRhythmInstructionIndex = rhythmInstructions.IndexOf(rhythmInstr);
                }
            }

            // check if there is more than one RhythmInstruction but not all (not equal size of List VoiceEntries)
            if (rhythmInstructions.Count > 0 && rhythmInstructions.Count < CompleteNumberOfStaves)
            {
                // set all RhythmInstructions with the largest RhythmInstruction
                RhythmInstruction tempRhythmInstruction = new RhythmInstruction(rhythmInstructions[largestRhythmInstructionIndex]);

                // Here some staves carry a time signature and others do not, for example 2 of 3. A
                // staff whose entry exists but does not end in one loses any older
                // RhythmInstruction and receives a copy of the largest. A staff with no entry gets
                // a new entry holding a copy.
                for (int i = 0; i < CompleteNumberOfStaves; i++)
                {
                    if (currentMeasure.FirstInstructionsStaffEntries[i] != null && !(currentMeasure.FirstInstructionsStaffEntries[i].Instructions.Last() is RhythmInstruction))
                    {
                        currentMeasure.FirstInstructionsStaffEntries[i].removeAllInstructionsOfType<RhythmInstruction>();
                        currentMeasure.FirstInstructionsStaffEntries[i].Instructions.Add(new RhythmInstruction(tempRhythmInstruction));
                    }

                    if (currentMeasure.FirstInstructionsStaffEntries[i] == null)
                    {
                        currentMeasure.FirstInstructionsStaffEntries[i] = new SourceStaffEntry(null, null);
                        currentMeasure.FirstInstructionsStaffEntries[i].Instructions.Add(new RhythmInstruction(tempRhythmInstruction));
                    }
                }

                // Every reader then continues with the largest signature as its active rhythm.
                for (int i = 0, len = instrumentReaders.Count; i < len; ++i)
                {
                    InstrumentReader instrumentReader = instrumentReaders[i];
                    instrumentReader.ActiveRhythm = tempRhythmInstruction;
                }
            }

            //edge case if rhythmInstructions.Count == 0 (when SourceMeasure starts new line for instance or is empty)
            if (rhythmInstructions.Count == 0 && currentMeasure == musicSheet.SourceMeasures[0])
            {
                // Fallback for the sheet's first measure when no staff gives a time signature: 4/4
                // with no symbol is assumed. One shared instance is added to every staff and set
                // on every reader.
                RhythmInstruction tempRhythmInstruction = new RhythmInstruction(new Fraction(4, 4, 0, false), RhythmSymbolEnum.NONE);

                for (int i = 0; i < CompleteNumberOfStaves; i++)
                {
                    if (currentMeasure.FirstInstructionsStaffEntries[i] == null)
                    {
                        currentMeasure.FirstInstructionsStaffEntries[i] = new SourceStaffEntry(null, null);
                    }
                    else
                    {
                        // An existing entry loses any earlier RhythmInstruction, so the assumed
                        // 4/4 is its only one.
                        currentMeasure.FirstInstructionsStaffEntries[i].removeAllInstructionsOfType<RhythmInstruction>();
                    }
                    currentMeasure.FirstInstructionsStaffEntries[i].Instructions.Add(tempRhythmInstruction);
                }
                for (int i = 0, len = instrumentReaders.Count; i < len; ++i)
                {
                    var instrumentReader = instrumentReaders[i];
                    instrumentReader.ActiveRhythm = tempRhythmInstruction;
                }
            }

            // check for equal appearances of RhythmInstructions, if some RhythmInstructions are still default
            for (int i = 0, len = rhythmInstructions.Count; i < len; ++i)
            {
                // Pass over the collected signatures. A value below the largest replaces the last
                // instruction of the entry at the position IndexOf returns with a copy of the
                // largest. A value equal to the largest keeps its fraction but has its symbol
                // reset below.
                var rhythmInstr = rhythmInstructions[i];
                // smallest RhythmInstruction stands always at first position
                if (rhythmInstr.Rhythm.RealValue < largestRhythmValue)
                {
                    if (currentMeasure.FirstInstructionsStaffEntries[rhythmInstructions.IndexOf(rhythmInstr)].Instructions.Last() is RhythmInstruction)
                    {
                        RhythmInstruction tempRhythmInstruction = new RhythmInstruction(rhythmInstructions[largestRhythmInstructionIndex]);
                        currentMeasure.FirstInstructionsStaffEntries[rhythmInstructions.IndexOf(rhythmInstr)].Instructions.RemoveAt(currentMeasure.FirstInstructionsStaffEntries[rhythmInstructions.IndexOf(rhythmInstr)].Instructions.Count - 1);
                        currentMeasure.FirstInstructionsStaffEntries[rhythmInstructions.IndexOf(rhythmInstr)].Instructions.Add(tempRhythmInstruction);
                    }
                }

                // Example: 4/4 with a symbol and 4/4 as NONE count as mixed, so the first loses
                // its symbol. 3/4 and a 4/4 with a symbol are not mixed, so the 4/4 keeps its
                // symbol and the 3/4 is replaced by it.
                if (Math.Abs(rhythmInstr.Rhythm.RealValue - largestRhythmValue) < 1e-6f && (int)rhythmInstr.SymbolEnum != (int)RhythmSymbolEnum.NONE && areRhythmInstructionsMixed(rhythmInstructions))
                {
                    rhythmInstr.SymbolEnum = RhythmSymbolEnum.NONE;
                }
            }
        }

        /// <summary>
        /// Reports mixed symbols when any instruction has the same value as the first one (within
        /// 1e-6) but a different symbol. Instructions whose values differ from the first are not
        /// compared with each other, and empty or single-element lists give false.
        /// </summary>
        private bool areRhythmInstructionsMixed(List<RhythmInstruction> rhythmInstructions)
        {
            for (int i = 1; i < rhythmInstructions.Count; i++)
            {
                if (Math.Abs(rhythmInstructions[i].Rhythm.RealValue - rhythmInstructions[0].Rhythm.RealValue)
                        < 1e-6f && rhythmInstructions[i].SymbolEnum != rhythmInstructions[0].SymbolEnum)
                {
                    return true;
                }
            }
            //else if all rhythm values are the same
            return false;
        }

        /// <summary>
        /// Calculates which voice is the longest and sets the duration of the measure adapted to this voice.
        /// </summary>
        /// <param name="instrumentReaders"> List of all instrument readers </param>
        private void setSourceMeasureDuration(List<InstrumentReader> instrumentReaders)
        {
            // Becomes the largest active rhythm over all readers: readers at 2/4 and 3/4 give 3/4,
            // and equal values keep the first reader's fraction.
            Fraction activeRhythm = new Fraction(0, 1, 0, true); //set to a zero for comparison, gets set later on

            // One zero entry per instrument of the sheet, indexed like musicSheet.Instruments, so
            // instruments without a reader keep zero.
            var maxTieNoteFractions = musicSheet.Instruments.Select(instrument => new Fraction(0, 1, 0, true)).ToList();
            //search for the instrument with the highest rhythm
            for (int i = 0, len = instrumentReaders.Count; i < len; i++)
            {
                var instrumentReader = instrumentReaders[i];
                // Each reader's max tie fraction goes to its instrument's position, so an
                // instrument without a reader does not shift the later ones, for the duration
                // calculation below.
                maxTieNoteFractions[musicSheet.Instruments.IndexOf(instrumentReader.instrument)] = instrumentReader.MaxTieNoteFraction;
                Fraction rhythm = instrumentReader.ActiveRhythm.Rhythm;
                if (activeRhythm < rhythm)
                {
                    activeRhythm = new Fraction(rhythm.Numerator, rhythm.Denominator, 0, false);
                }
            }

            //calculate the durations of the instruments in this measure
            List<Fraction> instrumentsDurations = currentMeasure.calculateInstrumentsDuration(musicSheet, maxTieNoteFractions);

            // create new maxInstrumentDuration
            Fraction maxInstrumentDuration = new Fraction(0, 1, 0, true);

            // find biggest real value of an instrument
            for (int i = 0, len = instrumentsDurations.Count; i < len; i++)
            {
                // The longest instrument duration in the measure, starting from zero; for example,
                // 3/4 and 1/2 give 3/4.
                var instrumentDuration = instrumentsDurations[i];
                if (maxInstrumentDuration < instrumentDuration)
                {
                    maxInstrumentDuration = instrumentDuration;
                }
            }

            // check if all instruments have the right duration
            if (maxInstrumentDuration == activeRhythm)
            {
                // Durations equal to the signature only get their denominators aligned.
                checkFractionsForEquivalence(maxInstrumentDuration, activeRhythm);
            }
            else if (maxInstrumentDuration < activeRhythm)
            {
                // now: Test if it should be adapted to the duration of insts without notes
                maxInstrumentDuration = currentMeasure.reverseCheck(musicSheet, maxInstrumentDuration);
                // A duration shorter than the signature first goes through reverseCheck on the
                // measure, which may return a different duration based on instruments without
                // notes, and then gets its denominator aligned.
                checkFractionsForEquivalence(maxInstrumentDuration, activeRhythm);
            }

            //check for implicit measure
            currentMeasure.ImplicitMeasure = checkIfMeasureIsImplicit(maxInstrumentDuration, activeRhythm);

            // A full measure advances the counter, while an implicit one keeps the previous
            // number.
            if (!currentMeasure.ImplicitMeasure)
            {
                fullSourceMeasureCounter++;
            }

            //apply to data structure
            currentMeasure.Duration = maxInstrumentDuration;
            // Example in 4/4: a 1/4 pickup gets number 0 and the next full measure 1. A 1/4
            // measure right after a 3/4 measure is implicit and keeps the 3/4 measure's number.
            currentMeasure.MeasureNumber = fullSourceMeasureCounter;

            // instrumentsDurations is indexed like musicSheet.Instruments. An instrument is
            // flagged in two cases: its duration differs from an implicit measure's duration, or
            // it differs from the signature while the instruments do not all share one non-zero
            // duration.
            for (int i = 0; i < instrumentsDurations.Count; i++)
            {
                var instrumentDuration = instrumentsDurations[i];
                if ((currentMeasure.ImplicitMeasure && instrumentDuration != maxInstrumentDuration)
                    || (instrumentDuration != activeRhythm && !allInstrumentsHaveSameDuration(instrumentsDurations, maxInstrumentDuration)))
                {
                    //put an error into the measure, because duration calculated is not equal duration of the instrument
                    int firstStaffIndex = musicSheet.getGlobalStaffIndexOfFirstStaff(musicSheet.Instruments[i]);
                    for (int j = 0; j < musicSheet.Instruments[i].Staves.Count; j++)
                    {
                        if (!graphicalMeasureIsEmpty(firstStaffIndex + j))
                        {
                            currentMeasure.setErrorInGraphicalMeasure(firstStaffIndex + j, true);

                            // The message goes to the temporary list. The caller files it under
                            // this measure's number after this method returns.
                            string errorMessage = TextTranslation.translateText("ReaderErrorMessages/MissingNotesError", "Given Notes don't correspond to measure duration.");
                            musicSheet.SheetErrors.addErrorMessageInTempList(errorMessage);
                            var currentMethod = MethodBase.GetCurrentMethod();
                            Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", errorMessage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the signature's denominator is larger. The factor is the integer
        /// quotient, such as 8 / 4 = 2 for a 6/8 signature and a 3/4 duration, and the duration's
        /// expand is called with it. Equal or smaller denominators leave the duration as it is.
        /// </summary>
        private void checkFractionsForEquivalence(Fraction maxInstrumentDuration, Fraction activeRhythm)
        {
            // check if denominators are equal
            if (activeRhythm.Denominator > maxInstrumentDuration.Denominator)
            {
                int factor = activeRhythm.Denominator / maxInstrumentDuration.Denominator;

                maxInstrumentDuration.expand(factor);
            }
        }

        /// <summary>
        /// For the first measure, the measure is implicit when it is shorter than the signature, as
        /// with a pickup. For later measures, it is implicit when its duration plus the previous
        /// one equals the signature, such as 3/4 followed by 1/4 in 4/4. A first measure that fills
        /// the signature is not implicit.
        /// </summary>
        private bool checkIfMeasureIsImplicit(Fraction maxInstrumentDuration, Fraction activeRhythm)
        {
            // at beginning
            if (previousMeasure == null)
            {
                if (maxInstrumentDuration < activeRhythm)
                {
                    return true;
                }
            }

            // in between
            if (previousMeasure != null)
            {
                return Fraction.plus(previousMeasure.Duration, maxInstrumentDuration) == activeRhythm;
            }

            return false;
        }

        /// <summary>
        /// True only when every duration equals the maximum and the maximum is not zero. [3/4, 3/4]
        /// gives true; [0, 0] and [3/4, 1/2] give false.
        /// </summary>
        private bool allInstrumentsHaveSameDuration(List<Fraction> instrumentsDurations, Fraction maxInstrumentDuration)
        {
            int i = 0;
            for (int j = 0, len = instrumentsDurations.Count; j < len; ++j)
            {
                var instrumentDuration = instrumentsDurations[j];
                if (instrumentDuration == maxInstrumentDuration)
                {
                    i++;
                }
            }

            if (i == instrumentsDurations.Count && maxInstrumentDuration != new Fraction(0, 1, 0, true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The index is a global staff index. The staff is empty when every vertical container
        /// holds null at that index, which includes a measure with no containers at all.
        /// </summary>
        private bool graphicalMeasureIsEmpty(int index)
        {
            int i = 0;
            for (int j = 0; j < currentMeasure.VerticalSourceStaffEntryContainers.Count; j++)
            {
                if (currentMeasure.VerticalSourceStaffEntryContainers[j][index] == null)
                {
                    i++;
                }
            }

            if (i == currentMeasure.VerticalSourceStaffEntryContainers.Count)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Two backward passes, so removals do not shift positions still to be visited. The first
        /// removes voice entries without notes from every staff entry. The second removes vertical
        /// containers whose staff entries are all null.
        /// </summary>
        private void checkSourceMeasureForNullEntries()
        {
            // staff entries level (notes null)
            for (int i = currentMeasure.VerticalSourceStaffEntryContainers.Count - 1; i >= 0; i--)
            {
                for (int j = currentMeasure.VerticalSourceStaffEntryContainers[i].StaffEntries.Count - 1; j >= 0; j--)
                {
                    SourceStaffEntry sourceStaffEntry = currentMeasure.VerticalSourceStaffEntryContainers[i].StaffEntries[j];
                    if (sourceStaffEntry != null)
                    {
                        for (int k = sourceStaffEntry.VoiceEntries.Count - 1; k >= 0; k--)
                        {
                            VoiceEntry voiceEntry = sourceStaffEntry.VoiceEntries[k];
                            if (voiceEntry.Notes.Count == 0)
                            {
                                sourceStaffEntry.VoiceEntries.Remove(voiceEntry);
                            }
                        }
                    }
                }
            }

            // vertical containers level (staff entries null)
            for (int i = currentMeasure.VerticalSourceStaffEntryContainers.Count - 1; i >= 0; i--)
            {
                int k = 0;
                for (int j = 0, len = currentMeasure.VerticalSourceStaffEntryContainers[i].StaffEntries.Count; j < len; ++j)
                {
                    SourceStaffEntry sourceStaffEntry = currentMeasure.VerticalSourceStaffEntryContainers[i].StaffEntries[j];
                    if (sourceStaffEntry == null)
                    {
                        k++;
                    }
                }

                // A container is dropped only when every staff entry is null. One whose entries
                // merely lost all voice entries in the first pass stays.
                if (k == currentMeasure.VerticalSourceStaffEntryContainers[i].StaffEntries.Count)
                {
                    currentMeasure.VerticalSourceStaffEntryContainers.Remove(currentMeasure.VerticalSourceStaffEntryContainers[i]);
                }
            }
        }

        /// <summary>
        /// Label sources in order: creator elements, then work and movement titles, then page-one
        /// credits if the title or composer is still missing, and finally the file name for the
        /// title.
        /// </summary>
        private void addSheetLabels(IXmlElement root, string filePath)
        {
            readComposer(root);
            readTitle(root);
            if (musicSheet.Title == null || musicSheet.Composer == null)
            {
                readTitleAndComposerFromCredits(root);
            }

            if (musicSheet.Title == null) // try to set the filename as title
            {
                try
                {
                    // Keeps the file name without its folder and without everything from its first
                    // dot: 'scores/Etude.op10.xml' gives 'Etude'. A null path throws, is logged,
                    // and the title stays null.
                    string lfile = filePath.Split('/', '\\').Last();
                    string[] words = lfile.Split('.');
                    musicSheet.Title = new Label(words.First(), TextAlignment.CENTER, SolnoLor.Common.Enums.Fonts.TIMES_12);
                }
                catch (Exception e)
                {
                    var currentMethod = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Info, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
                }
            }
        }

        /// <summary>
        /// Reads the composer and the lyricist of the current music sheet.
        /// </summary>
        /// <param name="root">
        /// Root element.
        /// </param>
        private void readComposer(IXmlElement root)
        {
            // Each creator is classified by any of its attribute values, whatever the attribute's
            // name. 'composer' sets Composer, while 'lyricist' or 'poet' sets Lyricist, and a
            // later creator of the same kind overwrites an earlier one. Only line breaks are
            // trimmed from the text.
            if (root.element("identification") != null)
            {
                var creators = root.element("identification").elements("creator");
                var creatorsArr = creators.ToArray();
                for (int i = 0, len = creatorsArr.Length; i < len; i++)
                {
                    var creator = creatorsArr[i];
                    if (creator.HasAttributes)
                    {
                        var attributes = creator.attributes();
                        if (attributes.Where(n => n.Value == "composer").Any())
                        {
                            musicSheet.Composer = new Label(creator.Value.Trim(new char[] { '\n', '\r' }), TextAlignment.CENTER, Common.Enums.Fonts.TIMES_12);
                            continue;
                        }
                        if (attributes.Where(n => n.Value == "lyricist" || n.Value == "poet").Any())
                        {
                            musicSheet.Lyricist = new Label(creator.Value.Trim(new char[] { '\n', '\r' }), TextAlignment.CENTER, Common.Enums.Fonts.TIMES_12);
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Derives header labels from page-one credits placed above the first system, with
        /// computeSystemYCoordinates as the boundary; nothing happens when that boundary is 0.
        /// </summary>
        private void readTitleAndComposerFromCredits(IXmlElement root)
        {
            try
            {
                double systemYPosition = computeSystemYCoordinates(root);
                if (systemYPosition == 0)
                {
                    return;
                }

                // Starts at 1, so only credits whose font size is above 1 can become the title;
                // the largest font size among header credits wins.
                double titleFontSize = 1;
                string title = null;
                double subTitleYPosition = 0;
                string subTitle = null;
                string previousSubTitle = null;
                var credits = root.elements("credit").ToArray();
                for (int i = 0, len = credits.Length; i < len; i++)
                {
                    var credit = credits[i];
                    // A credit without a page attribute ends the method before any collected title
                    // or subtitle is applied. Credits on other pages are passed over.
                    if (credit.attribute("page") == null)
                    {
                        return;
                    }

                    if (credit.attribute("page").Value == "1")
                    {
                        IXmlElement creditWords = null;
                        if (credit != null)
                        {
                            creditWords = credit.element("credit-words");
                            // A page-one credit without credit-words or without justify stops the
                            // scan, but what was collected so far is still applied below.
                            if (creditWords == null || creditWords.attribute("justify") == null)
                            {
                                break;
                            }

                            string justify = creditWords.attribute("justify").Value;
                            // A missing default-y throws here. The exception is caught at the end,
                            // so no title or subtitle from credits is set.
                            string defaultY = creditWords.attribute("default-y").Value;
                            double defaultYValue = StringToNumberConverter.toNumber(defaultY);


                            // MusicXML credit positions are measured upward from the bottom of the
                            // page, so a value above the system's top line marks a header credit.
                            if (defaultYValue > systemYPosition)
                            {
                                if (musicSheet.Title == null && creditWords.attribute("font-size") != null)
                                {
                                    string fontSize = creditWords.attribute("font-size").Value;
                                    double fontSizeValue = StringToNumberConverter.toNumber(fontSize);
                                    if (titleFontSize < fontSizeValue)
                                    {
                                        titleFontSize = fontSizeValue;
                                        title = creditWords.Value;
                                    }
                                }

                                // Centred or unjustified header credits compete for the subtitle
                                // by height. When a higher one appears, the one it displaces is
                                // kept in previousSubTitle, and that is what becomes the subtitle.
                                // With a credit at 1400 followed by one at 1500, the subtitle is
                                // the 1400 one; in the reverse order none is set.
                                if (musicSheet.Subtitle == null && justify != "right" && justify != "left")
                                {
                                    if (subTitleYPosition < defaultYValue)
                                    {
                                        subTitleYPosition = defaultYValue;
                                        if (!String.IsNullOrEmpty(subTitle))
                                        {
                                            previousSubTitle = subTitle;
                                            subTitle = creditWords.Value;
                                        }
                                        else
                                        {
                                            subTitle = creditWords.Value;
                                        }
                                    }
                                }

                                // While either label is missing, every right-justified header
                                // credit is written to Composer and every left-justified one to
                                // Lyricist, replacing a value already there.
                                if (musicSheet.Composer == null || musicSheet.Lyricist == null)
                                {
                                    switch (justify)
                                    {
                                        case "right":
                                            musicSheet.Composer = new Label(creditWords.Value.Trim(new char[] { '\n', '\r' }), TextAlignment.CENTER, Common.Enums.Fonts.TIMES_12);
                                            break;
                                        case "left":
                                            musicSheet.Lyricist = new Label(creditWords.Value.Trim(new char[] { '\n', '\r' }), TextAlignment.CENTER, Common.Enums.Fonts.TIMES_12);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (musicSheet.Title == null && !String.IsNullOrEmpty(title))
                {
                    musicSheet.Title = new Label(title.Trim(new char[] { '\n', '\r' }), TextAlignment.CENTER, Common.Enums.Fonts.TIMES_12);
                }

                if (musicSheet.Subtitle == null && !String.IsNullOrEmpty(previousSubTitle))
                {
                    musicSheet.Subtitle = new Label(previousSubTitle.Trim(new char[] { '\n', '\r' }), TextAlignment.CENTER, Common.Enums.Fonts.TIMES_12);
                }
            }
            catch (Exception e)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
            }
        }

        /// <summary>
        /// Returns page height minus the top-system distance, for example 1683 - 170 = 1513. It
        /// returns 0, meaning no boundary, when page-height or the distance is missing or zero, or
        /// on any exception.
        /// </summary>
        private double computeSystemYCoordinates(IXmlElement root) // Computes the Y default position of the system
        {
            try
            {
                if (!(root.element("defaults") != null && root.element("defaults").element("page-layout") != null) || root.element("defaults").element("page-layout").element("page-height") == null)
                {
                    return 0;
                }

                double pageHeightValue = 0;
                double sysDistance = 0;
                string pageHeightString = root.element("defaults").element("page-layout").element("page-height").Value;
                pageHeightValue = StringToNumberConverter.toNumber(pageHeightString);

                bool found = false;
                var parts = root.elements("part").ToArray();
                for (int i = 0, len = parts.Length; i < len; i++)
                {
                    var part = parts[i];
                    var measures = part.elements("measure").ToArray();
                    for (int j = 0, leng = measures.Length; j < leng; j++)
                    {
                        var measure = measures[j];
                        // Only the first measure with a print element in each part is examined. If
                        // none of its system layouts gives a top-system distance, the scan moves
                        // on to the next part.
                        if (measure.element("print") != null)
                        {
                            var systems = measure.element("print").elements("system-layout").ToArray();
                            for (int k = 0, length = systems.Length; k < length; k++)
                            {
                                var system = systems[k];
                                if (system.element("top-system-distance") != null)
                                {
                                    string distance = system.element("top-system-distance").Value;
                                    sysDistance = StringToNumberConverter.toNumber(distance);
                                    found = true;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }

                // A top-system distance in the defaults' system-layout takes precedence over one
                // found in the measures.
                if (root.element("defaults").element("system-layout") != null)
                {
                    var systemLayout = root.element("defaults").element("system-layout");
                    if (systemLayout.element("top-system-distance") != null)
                    {
                        string distance = root.element("defaults").element("system-layout").element("top-system-distance").Value;
                        sysDistance = StringToNumberConverter.toNumber(distance);
                    }
                }

                if (sysDistance == 0)
                {
                    return 0;
                }
                return pageHeightValue - sysDistance;
            }
            catch (Exception e)
            {
                var currentMethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
            }
            return 0;
        }

        /// <summary>
        /// Reads the title of the current music sheet.
        /// </summary>
        /// <param name="root">
        /// Root element.
        /// </param>
        private void readTitle(IXmlElement root)
        {
            // Builds the title from work-title, work-number and movement-title, and leaves out any
            // part already contained in the text built so far.
            var workElement = root.element("work");
            IXmlElement titleElement = null;

            var movementTitle = root.element("movement-title");

            string workTitle = "";
            string movementTitleStr = "";
            string workNumberStr = "";

            // read work-title and work-number
            if (workElement != null)
            {
                titleElement = workElement.element("work-title");
                if (titleElement != null && !string.IsNullOrEmpty(titleElement.Value))
                {
                    workTitle = titleElement.Value.Trim(new char[] { '\n', '\r' });
                }

                var workNumber = workElement.element("work-number");
                if (workNumber != null)
                {
                    workNumberStr = workNumber.Value.Trim(new char[] { '\n', '\r' });
                }
            }

            // read movement-title
            if (movementTitle != null)
            {
                movementTitleStr = movementTitle.Value.Trim(new char[] { '\n', '\r' });
            }

            // create title from read parameters
            string title = "";
            // Example: 'Sonata', 'Op. 2' and 'Allegro' give 'Sonata (Op. 2) - Allegro'; without a
            // work-title they give 'Allegro (Op. 2)'. A work-number alone gives no title, and the
            // existing Title is then left as it is.
            if (!string.IsNullOrEmpty(workTitle))
            {
                title = workTitle;
                if (!string.IsNullOrEmpty(workNumberStr) && !title.Contains(workNumberStr))
                {
                    title += $" ({workNumberStr})";
                }
                if (!string.IsNullOrEmpty(movementTitleStr) && !title.Contains(movementTitleStr))
                {
                    title += $" - {movementTitleStr}";
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(movementTitleStr))
                {
                    title = movementTitleStr;
                    if (!string.IsNullOrEmpty(workNumberStr) && !title.Contains(workNumberStr))
                    {
                        title += $" ({workNumberStr})";
                    }
                }
            }

            // create Label
            if (!string.IsNullOrEmpty(title))
            {
                musicSheet.Title = new Label(title.Trim(), TextAlignment.CENTER, SolnoLor.Common.Enums.Fonts.TIMES_12);
            }
        }

        /// <summary>
		/// Creates the instruments specified by the music XML element.
		/// </summary>
		/// <returns>
		/// A dictionary of the <see cref="Instrument"/> objects by their IDs.
		/// </returns>
		/// <param name='entryList'>
		/// The part list entries.
		/// </param>
		private Dictionary<string, Instrument> createInstrumentGroups(IEnumerable<IXmlElement> entryList)
        {
            // Walks the part-list entries in document order. Every score-part becomes an
            // Instrument with a running index, added to musicSheet.Instruments and to either the
            // open group or the sheet's top level. Part-group start and stop entries open and
            // close nested groups through currentGroup.
            int instrumentIndex = 0;
            var result = new Dictionary<string, Instrument>();

            InstrumentalGroup currentGroup = null;
            try
            {
                var entries = entryList.ToArray();
                for (int i = 0, len = entries.Length; i < len; i++)
                {
                    var entry = entries[i];
                    if (entry.Name == "score-part")
                    {
                        // A score-part without an id throws and fails the whole part-list as a
                        // MusicSheetReadingException. A repeated id does the same, because
                        // Dictionary.Add rejects it.
                        string id = entry.attribute("id").Value;
                        var instrument = new Instrument(instrumentIndex, id, instrumentController, musicSheet, currentGroup);
                        instrumentIndex++;

                        var partAttributes = entry.elements().ToArray();
                        for (int j = 0, le = partAttributes.Length; j < le; j++)
                        {
                            var child = partAttributes[j];
                            // An error in a single child element is logged and that child is
                            // skipped, so the instrument is still created.
                            try
                            {
                                if (child.Name == "part-name")
                                {   //instrument name (e.g. "Piano")
                                    instrument.Name = child.Value;
                                }
                                else if (child.Name == "score-instrument")
                                {   //if the instrument has several sound version (e.g. Piano and Organ)
                                    var si = new SubInstrument(instrument);

                                    // The sub-instrument id is the value of the element's first
                                    // attribute, whatever that attribute's name.
                                    si.IdString = child.FirstAttribute.Value;
                                    instrument.SubInstruments.Add(si);

                                    var name = child.element("instrument-name");
                                    if (name != null)
                                    {
                                        si.Name = name.Value;
                                        si.setMidiInstrument(name.Value);
                                    }
                                }
                                else if (child.Name == "midi-instrument")
                                {   //the sound version specified by midi-program
                                    // The target sub-instrument is looked up by the first
                                    // attribute's value. It is then replaced by a sub-instrument
                                    // whose id equals the element's text, if one matches.
                                    SubInstrument si = instrument.getSubInstrument(child.FirstAttribute.Value);
                                    for (int varI = 0, count = instrument.SubInstruments.Count; varI < count; ++varI)
                                    {
                                        SubInstrument si_ = instrument.SubInstruments[varI];
                                        if (si_.IdString == child.Value)
                                        {
                                            si = si_;
                                            break;
                                        }
                                    }
                                    var elements = child.elements().ToArray();
                                    for (int k = 0, length = elements.Length; k < length; k++)
                                    {
                                        var element = elements[k];
                                        try
                                        {
                                            // Channel 10 marks the whole instrument as percussion,
                                            // which then stops later midi-program elements from
                                            // setting a sound. Element order within
                                            // midi-instrument therefore matters.
                                            if (element.Name == "midi-channel")
                                            {
                                                //10 is percussion instrument and not the regular music instrument
                                                if (StringToNumberConverter.toInteger(element.Value) == 10)
                                                    instrument.MidiInstrumentId = MidiInstrument.Percussion;
                                            }
                                            else if (element.Name == "midi-program")
                                            {
                                                // MusicXML midi-program counts from 1 and the enum
                                                // from 0: 1 becomes 0, 41 becomes 40, and 0 or
                                                // negative values are clamped to 0. The element is
                                                // ignored when the instrument has no sub-instrument
                                                // or is percussion.
                                                if (instrument.SubInstruments.Count > 0 && instrument.MidiInstrumentId != MidiInstrument.Percussion)
                                                {
                                                    //midi-program changes choice of music sounds!!
                                                    si.MidiInstrumentId = (MidiInstrument)Math.Max(0, StringToNumberConverter.toInteger(element.Value) - 1);
                                                }
                                            }
                                            else if (element.Name == "midi-unpitched")
                                            {
                                                //midi key for percussion, ignore when a drum instrument is detected by name (in PreRead())!
                                                int drumKey = si.SetMidiDrumKeyFromName(si.Name);
                                                // A negative result means the name gave no drum key,
                                                // so the unpitched value, clamped at 0, is used as
                                                // the fixed key instead.
                                                if (drumKey < 0)
                                                {
                                                    si.FixedKey = Math.Max(0, StringToNumberConverter.toInteger(element.Value));
                                                }
                                            }
                                            else if (element.Name == "volume")
                                            {
                                                // no default value
                                                try
                                                {
                                                    // MusicXML volume on a 0–100 scale becomes 0–1; for
                                                    // example, 80 gives 0.8.
                                                    float volume = (float)StringToNumberConverter.toNumber(element.Value);
                                                    si.Volume = (volume / 100);
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.DefaultLogger.logError(LogLevel.Warning, "ExpressionReader.readExpressionParameters", "read volume", e);
                                                }
                                            }
                                            else if (element.Name == "pan")
                                            {
                                                // default value is 0
                                                try
                                                {
                                                    float pan = (float)StringToNumberConverter.toNumber(element.Value);
                                                    // Pan is given in degrees. Within ±90 it maps
                                                    // linearly, so 45 gives 0.5. Beyond that, rear
                                                    // positions fold to the front: 135 gives (180 - 135)
                                                    // / 90 = 0.5, and -135 gives -0.5.
                                                    if (Math.Abs(pan) <= 90)
                                                    {
                                                        si.Pan = (pan / 90);
                                                    }
                                                    else
                                                    {
                                                        si.Pan = (((float)Math.Sign(pan) * 180 - pan) / 90);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.DefaultLogger.logError(LogLevel.Warning, "ExpressionReader.readExpressionParameters", "read pan", e);
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            var currentMethod = MethodBase.GetCurrentMethod();
                                            Logger.DefaultLogger.logError(LogLevel.Info, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                var currentMethod = MethodBase.GetCurrentMethod();
                                Logger.DefaultLogger.logError(LogLevel.Info, $"{currentMethod.DeclaringType.Name}: {currentMethod.Name}", e);
                            }
                        }
                        if (instrument.SubInstruments.Count == 0)
                        {
                            //each instrument must have at least one SubInstrument
                            var si = new SubInstrument(instrument);
                            instrument.SubInstruments.Add(si);
                        }

                        result.Add(id, instrument);

                        // An instrument goes into the open group if there is one, otherwise into
                        // the sheet's top level; musicSheet.Instruments receives it in both cases.
                        if (currentGroup != null)
                        {
                            currentGroup.InstrumentalGroups.Add(instrument);
                            musicSheet.Instruments.Add(instrument);
                        }
                        else
                        {
                            musicSheet.InstrumentalGroups.Add(instrument);
                            musicSheet.Instruments.Add(instrument);
                        }
                    }
                    else if (entry.Name == "part-group")
                    {
                        // A start entry nests a new group inside the open one, or at top level,
                        // and makes it current. A part-group without a type attribute throws and
                        // fails the whole part-list.
                        if (entry.attribute("type").Value == "start")
                        {
                            var group = new InstrumentalGroup("group", musicSheet, currentGroup);
                            if (currentGroup != null)
                            {
                                currentGroup.InstrumentalGroups.Add(group);
                            }
                            else
                            {
                                musicSheet.InstrumentalGroups.Add(group);
                            }
                            currentGroup = group;
                        }
                        else if (entry.attribute("type").Value == "stop")
                        {
                            if (currentGroup != null)
                            {
                                // On stop, a group holding exactly one member is replaced by that
                                // member in its parent or in the sheet, so single-member groups do
                                // not remain as wrappers. A stop with no open group is ignored.
                                if (currentGroup.InstrumentalGroups.Count == 1)
                                {
                                    InstrumentalGroup grp = currentGroup.InstrumentalGroups[0];
                                    if (currentGroup.Parent != null)
                                    {
                                        currentGroup.Parent.InstrumentalGroups.Add(grp);
                                        currentGroup.Parent.InstrumentalGroups.Remove(currentGroup);
                                    }
                                    else
                                    {
                                        musicSheet.InstrumentalGroups.Add(grp);
                                        musicSheet.InstrumentalGroups.Remove(currentGroup);
                                    }
                                }
                                currentGroup = currentGroup.Parent;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = TextTranslation.translateText("ReaderErrorMessages/InstrumentError", "Error while reading Instruments");
                throw new MusicSheetReadingException(message, e);
            }

            // Instruments without a part-name take their id as their name.
            for (int i = 0, len = musicSheet.Instruments.Count; i < len; ++i)
            {
                var instr = musicSheet.Instruments[i];
                if (string.IsNullOrEmpty(instr.Name)) instr.Name = instr.IdString;
            }

            return result;
        }

        //calculate the number of staves in the whole movement
        private int getCompleteNumberOfStavesFromXml(IEnumerable<IXmlElement> partInst)
        {
            // Sums staff counts over all parts from each part's first measure: a staves value in
            // its attributes is added, otherwise 1. For example, a part with staves 2 and one
            // without give 3. A total of 0 or less throws, which ends reading.
            int numberOfStaves = 0;
            var partInstArr = partInst.ToArray();
            for (int i = 0, len = partInstArr.Length; i < len; i++)
            {
                var instrument = partInstArr[i];
                var measures = instrument.elements("measure");
                if (measures != null)
                {
                    var measure = measures.First();
                    if (measure != null)
                    {
                        var attributes = measure.element("attributes");
                        if (attributes != null) attributes = attributes.element("staves");
                        if (attributes == null)
                        { //no staves given in the first measure: count one staff
                            numberOfStaves++;
                            continue;
                        }
                        numberOfStaves += StringToNumberConverter.toInteger(attributes.Value);
                    }
                }
            }
            if (numberOfStaves <= 0)
            {
                string message = TextTranslation.translateText("ReaderErrorMessages/StaffError", "Invalid number of staves.");
                throw new MusicSheetReadingException(message);
            }
            return numberOfStaves;
        }

        //calculate the number of staves of a particular instrument
        //see also getCompleteNumberOfStavesFromXml()
        private int getInstrumentNumberOfStavesFromXml(IXmlElement partNode)
        {
            // Same rule for one part: the staves value comes from the first measure's attributes,
            // else 1. A part with no measure at all gives 0 and throws, and both callers log this
            // and skip the part.
            int numberOfStaves = 0;
            IXmlElement measureElement = partNode.element("measure");
            if (measureElement != null)
            {
                var e = measureElement.element("attributes");
                IXmlElement et = null;
                if (e != null)
                {
                    et = e.element("staves");
                }
                if (e == null || et == null)
                { //second attempt, read only first measure
                    numberOfStaves = 1;
                }
                else
                {
                    numberOfStaves = StringToNumberConverter.toInteger(et.Value);
                }
            }

            if (numberOfStaves <= 0)
            {
                string message = TextTranslation.translateText("ReaderErrorMessages/StaffError", "Invalid number of Staves.");
                throw new MusicSheetReadingException(message);
            }

            return numberOfStaves;
        }
    }
}
