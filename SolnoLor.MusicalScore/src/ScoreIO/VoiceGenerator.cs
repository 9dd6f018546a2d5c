/*
 * Turns MusicXML note elements of one voice into Note and VoiceEntry objects and attaches beams,
 * ties, tuplets, slurs, lyrics, articulations and ornaments to them. A caller opens an entry per
 * timestamp with createVoiceEntry, calls read for each note element (chord notes go into the same
 * entry), and calls finalizeReadingMeasure when a measure ends; checkOpenTies and
 * checkForStaffEntryLink are further steps the caller can run. The private helpers pass data
 * through fields rather than parameters, so read must set currentNote, currentStaffEntry and
 * currentMeasure before addTuplet, handleTie, handleTimeModificationNode or closeOpenBeam use
 * them. Beam trackers, the open-tie dictionary and the tuplet dictionary persist between calls, so
 * ties and tuplets can stay open across notes and measures, while grace entries wait in a
 * temporary list until a main entry or the end of the measure claims them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.Exceptions;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using ArticulationEnum = MusicalScore.VoiceData.ArticulationEnum;
using ArticulationGraphGroup = MusicalScore.VoiceData.ArticulationGraphGroup;

namespace SolnoLor.MusicalScore.ScoreIO
{

    /// <summary>
    /// This object generates the voices for each staff.
    /// </summary>
    internal class VoiceGenerator
    {
        // --- Module Objects ---
        private readonly SlurReader slurReader;
        /// <summary>
        /// Built by the module factory in the constructor; read checks it for null, so lyric
        /// elements are skipped entirely when it is null.
        /// </summary>
        private readonly LyricsReader lyricsReader;
        /// <summary>
        /// Also built in the constructor; when it is null, read skips both articulations and
        /// ornaments, because readOrnaments is called only inside that same null check.
        /// </summary>
        private readonly ArticulationReader articulationReader;
        /// <summary>
        /// Taken from the staff's parent instrument; this class uses it to collect translated error
        /// messages through SheetErrors.
        /// </summary>
        private readonly MusicSheet musicSheet;

        // --- Current Objects (Active Object which is able to be modified
        // by the following notes) ---
        private VoiceEntry currentVoiceEntry;
        /// <summary>
        /// Last non-grace entry made by createVoiceEntry; at the end of a measure it receives any
        /// grace entries that no later main entry claimed.
        /// </summary>
        private VoiceEntry currentMainNoteVoiceEntry;
        /// <summary>
        /// The note built by the latest read call; the tuplet, tie and beam helpers work on this
        /// field instead of a parameter, so it has to be assigned before they run.
        /// </summary>
        private Note currentNote;
        /// <summary>
        /// Set at the start of each read; closeOpenBeam uses it to find the vertical container that
        /// follows the last beamed note.
        /// </summary>
        private SourceMeasure currentMeasure;
        /// <summary>
        /// Set at the start of each read; tie cleanup and tie end times take their timestamp from
        /// it.
        /// </summary>
        private SourceStaffEntry currentStaffEntry;
        /// <summary>
        /// Grace entries made since the last main entry; it is replaced with a new list, not
        /// cleared, when handed over, so the list a voice entry now holds is not touched by later
        /// grace notes.
        /// </summary>
        private List<VoiceEntry> graceVoiceEntriesTempList = new List<VoiceEntry>();
        // --- Beam/Tuplet Objects ---
        private OpenBeam openBeam = new OpenBeam(), openGraceBeam = new OpenBeam();

        //multiple open ties (multiple Voice Entries)
        private Dictionary<int, Tie> openTieDict = new Dictionary<int, Tie>();

        //multiple tuplets in a voice
        private Dictionary<int, Tuplet> tupletDict = new Dictionary<int, Tuplet>();
        /// <summary>
        /// Key in tupletDict of the tuplet most recently started; handleTimeModificationNode looks
        /// tuplets up by it, and tuplet starts whose number attribute fails to parse are numbered
        /// from it.
        /// </summary>
        private int openTupletNumber = 0;

        /// <summary>
        /// OctaveShift for voice entries. Gets applied later.
        /// </summary>
        public short OctaveShift { get; set; } = 0;

        /// <summary>
        /// Represents the related Voice in a Staff Entry.
        /// </summary>
        public Voice GetVoice { get; }

        /// <summary>
        /// Makes the Voice this generator fills and registers it with both the instrument and the
        /// staff; with a mainVoice it makes a LinkedVoice tied to that voice instead.
        /// </summary>
        internal VoiceGenerator(Staff staff, int voiceId, SlurReader slurReader, Voice mainVoice = null)
        {
            // The sheet is reached through the staff's instrument, so the staff must already have
            // a ParentInstrument.
            musicSheet = staff.ParentInstrument.GetMusicSheet;
            this.slurReader = slurReader;
            // A LinkedVoice carries a reference to the given main voice; without one, a plain
            // Voice with the same instrument and id is made.
            if (mainVoice != null)
            {
                GetVoice = new LinkedVoice(staff.ParentInstrument, voiceId, mainVoice);
            }
            else
            {
                GetVoice = new Voice(staff.ParentInstrument, voiceId);
            }
            // The same voice object goes into both lists, so later changes to it are seen through
            // the instrument and through the staff.
            staff.ParentInstrument.Voices.Add(GetVoice);
            staff.Voices.Add(GetVoice);
            // The lyrics reader gets the sheet, the articulation reader takes no arguments; either
            // may come back null, which read allows for.
            lyricsReader = MusicSymbolModuleFactory.createLyricsReader(musicSheet);
            articulationReader = MusicSymbolModuleFactory.createArticulationReader();

        }

        /// <summary>
        /// If necessary (if beam/tuplet or other notations are not closed), performs the steps for closing the current Measure
        /// and current voice.
        /// </summary>
        public void finalizeReadingMeasure()
        {
            // Grace entries still waiting when the measure ends follow the last main note, so they
            // become its trailing grace entries; with no main entry yet they are dropped when the
            // list is replaced below.
            if (graceVoiceEntriesTempList.Count > 0 && currentMainNoteVoiceEntry != null)
            {
                currentMainNoteVoiceEntry.GraceVoiceEntriesAfter = graceVoiceEntriesTempList;
            }

            // A new list is made rather than clearing, because currentMainNoteVoiceEntry may now
            // hold the old list.
            graceVoiceEntriesTempList = new List<VoiceEntry>(); // end of measure will surely end grace sections

            // Resetting the last tag happens before closing, so the next measure starts with no
            // remembered beam tag even if no beam was open.
            openBeam.lastXmlTag = "";
            if (openBeam.beam != null)
            {
                // closeOpenBeam decides whether the beam ends as is, loses its only note, or takes
                // in one more note before closing.
                closeOpenBeam(openBeam);
            }

            // The grace beam is closed directly, without the single-note and following-note checks
            // that the main beam gets.
            openGraceBeam.lastXmlTag = "";
            if (openGraceBeam.beam != null)
            {
                // Closes the grace beam tracker; unlike the main beam, a one-note grace beam keeps
                // its note's NoteBeam here.
                openGraceBeam.close();
            }
        }

        /// <summary>
        /// creates a new voEntry for grace notes / next main Voice (+ moves GraceVoiceEntries to currentMainNoteVoiceEntry, in the related method) if no grace note is found
        /// </summary>
        /// <param name="musicTimestamp"></param>
        /// <param name="parentStaffEntry"></param>
        public void createVoiceEntry(Fraction musicTimestamp, SourceStaffEntry parentStaffEntry,
            bool isGrace, bool hasGraceSlash)
        {
            // Grace entries get no parent staff entry and wait in the temporary list; the next
            // main entry or the end of the measure decides where they belong.
            if (isGrace)
            {
                // The entry's timestamp comes from Fraction.createFromFraction on the given
                // timestamp; isGrace and hasGraceSlash are passed on to the entry.
                currentVoiceEntry = new VoiceEntry(Fraction.createFromFraction(musicTimestamp), GetVoice, null, isGrace, hasGraceSlash);
                graceVoiceEntriesTempList.Add(currentVoiceEntry);
            }
            else
            {
                // A main entry is placed in its staff entry and becomes the entry that later grace
                // notes or the end of the measure attach to.
                currentVoiceEntry = new VoiceEntry(Fraction.createFromFraction(musicTimestamp), GetVoice, parentStaffEntry);
                currentMainNoteVoiceEntry = currentVoiceEntry;

                // Grace notes read before this main note become its leading grace entries; a fresh
                // list starts for any that follow.
                if (graceVoiceEntriesTempList.Count > 0)
                {
                    currentVoiceEntry.GraceVoiceEntriesBefore = graceVoiceEntriesTempList;
                    graceVoiceEntriesTempList = new List<VoiceEntry>();
                }
            }
        }

        /// <summary>
        /// 		/// Read the notes, assigns values to currentVoiceEntry, sets octaveOffsetEnabled to channel
        /// </summary>
        /// <param name="noteNode"></param>
        /// <param name="noteDuration"></param>
        /// <param name="restNote"></param>
        /// <param name="currentStaffEntry"></param>
        /// <returns></returns>
		public Note read(IXmlElement noteNode, Fraction noteDuration,
            bool restNote, bool cueNote,
            SourceStaffEntry parentStaffEntry,
            SourceMeasure parentMeasure,
            Fraction measureStartAbsoluteTimestamp,
            ref Fraction maxTieNoteFraction,
            bool chord, bool guitarPro,
            StemEnum stemDirectionXml, PSColor? stemColorXml, PSColor? noteheadColorXml)
        {
            // Helpers read these fields instead of taking parameters, so they are set before any
            // note is built.
            currentStaffEntry = parentStaffEntry;
            currentMeasure = parentMeasure;
            // Any exception in the steps below is caught, recorded as an ignored note, and logged;
            // if the note itself failed to build, currentNote keeps its previous value and that
            // value is returned.
            try
            {
                // Rests get a note without pitch; pitched and unpitched notes go through
                // addSingleNote, which also handles beams and grace lengths.
                currentNote = restNote ?
                    addRestNote(noteDuration, noteheadColorXml) :
                    addSingleNote(noteNode, noteDuration, cueNote, chord, guitarPro, stemDirectionXml, stemColorXml, noteheadColorXml);

                // Lyrics attach to the current voice entry, so all notes of a chord share that
                // entry, and the instrument of the voice is flagged as having lyrics.
                var lyricNodeList = noteNode.elements("lyric");
                if (lyricsReader != null && lyricNodeList != null)
                {
                    lyricsReader.addLyricEntry(lyricNodeList, currentVoiceEntry);
                    GetVoice.Parent.HasLyrics = true;
                }

                var notationsNode = noteNode.element("notations");

                // Set when addTuplet has already placed the note in a tuplet, so the
                // time-modification step below does not add it a second time.
                bool hasTupletTimeModificationNode = false;
                if (notationsNode != null)
                {
                    if (articulationReader != null)
                    {
                        // Each note read into this entry, chord notes included, sets the entry's
                        // articulations again from its own notations element.
                        var articulations = articulationReader.readArticulations(notationsNode);
                        // documentation: a fermata and a breath mark are two different things, but sadly the same values in MusicXML.
                        // if we get an articulation with id fermata and caesura we do not want to get that fermata in addition to caesura.
                        // Only one GraphGroup should be used.
                        if (articulations.Any(a => a.BaseId == ArticulationEnum.fermata || a.BaseId == ArticulationEnum.caesura))
                        {
                            // Example: a notations element yielding fermata and breathmark keeps
                            // only the fermata; caesura with breathmark keeps only the caesura.
                            articulations.RemoveAll(a => a.BaseId == ArticulationEnum.breathmark);
                        }
                        if (articulations.Any(a => a.BaseId == ArticulationEnum.fermata))
                        {
                            // if we get a fermata and a staccato we do not want to get the staccato
                            articulations.RemoveAll(a => a.GraphGroupId == ArticulationGraphGroup.staccato);
                        }

                        currentVoiceEntry.setArticulations(articulations);
                        // readOrnaments yields null when the notations element has no ornaments
                        // child.
                        currentVoiceEntry.OrnamentContainer = readOrnaments(notationsNode);
                    }

                    IEnumerable<IXmlElement> slurNodes = null;
                    // The slur reader is supplied by the caller, and all slur elements of this
                    // note are passed to it together with the note.
                    if (slurReader != null && (slurNodes = notationsNode.elements("slur")).Any())
                    {
                        slurReader.addSlur(slurNodes.ToArray(), currentNote);
                    }

                    IEnumerable<IXmlElement> tupletNodes = null;
                    // addTuplet keeps openTupletNumber up to date itself; the returned value is
                    // the same field, written back here.
                    if ((tupletNodes = notationsNode.elements("tuplet")).Any())
                    {
                        openTupletNumber = addTuplet(noteNode, tupletNodes);
                        //handleTuplet function has the function of both the tupletNode and the timeModificationNode
                        hasTupletTimeModificationNode = true;
                    }

                    // The arpeggio is stored as the index of this note inside the entry's note
                    // list; grace entries do not record arpeggios.
                    if (notationsNode.element("arpeggiate") != null && !currentVoiceEntry.IsGrace)
                    {
                        currentVoiceEntry.ArpeggiosNotesIndices.Add(currentVoiceEntry.Notes.IndexOf(currentNote));
                    }

                    IEnumerable<IXmlElement> tieNodes = null;

                    // handleTie may move maxTieNoteFraction forward, which is why it is passed by
                    // reference from the caller.
                    if ((tieNodes = notationsNode.elements("tied")).Any())
                    {
                        handleTie(tieNodes, measureStartAbsoluteTimestamp, ref maxTieNoteFraction);
                    }

                    //remove old tie (not closed and finished)
                    List<int> removeTieFromTieDictList = new List<int>();
                    // Ties are dropped once their end time, start staff entry timestamp plus tie
                    // duration, is before the current staff entry. Example: a tie starting at 1/4
                    // with duration 1/4 ends at 1/2 and is removed when a note at 3/4 is read.
                    // Keys are collected first and removed afterwards, so the dictionary is not
                    // changed while being read.
                    var openTieDictArray = openTieDict.ToArray();
                    for (int i = 0; i < openTieDictArray.Length; i++)
                    {
                        var tieItem = openTieDictArray[i];
                        var tie = tieItem.Value;
                        //if end timestamp is is smaller than current StaffEntry->timestamp add Value to removeTieFromTieList
                        if (Fraction.plus(tie.StartNote.ParentStaffEntry.Timestamp, tie.Duration) < currentStaffEntry.Timestamp)
                        {
                            removeTieFromTieDictList.Add(tieItem.Key);
                        }
                    }
                    for (int i = 0; i < removeTieFromTieDictList.Count; i++)
                    {
                        var tieKey = removeTieFromTieDictList[i];
                        openTieDict.Remove(tieKey);
                    }
                }
                //if timeModificationNode exist
                if (noteNode.element("time-modification") != null && !hasTupletTimeModificationNode)
                {
                    handleTimeModificationNode(noteNode);
                }
            }
            catch (Exception e)
            {
                // The note is skipped with a translated message in the sheet's temporary error
                // list, so one bad note does not stop reading the measure.
                string message = TextTranslation.translateText("ReaderErrorMessages/NoteError", "Ignored erroneous Note.");
                musicSheet.SheetErrors.addErrorMessageInTempList(message);

                // The method name in the log comes from reflection on the running method.
                MethodBase methodBase = MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{ methodBase.DeclaringType.Name}: { methodBase.Name}", message, e);
            }


            return currentNote;
        }

        /// <summary>
        /// This method check for StaffEntry link.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
		public SourceStaffEntry checkForStaffEntryLink(
            int index, Staff currentStaff, SourceStaffEntry currentStaffEntry, SourceMeasure currentMeasure)
        {
            // Links the given staff entry to the staff entry at the given index in the vertical
            // container at the current voice entry's timestamp; both staff entries end up with the
            // same link, which lists them in that order. The currentStaffEntry parameter hides the
            // field of the same name and is reassigned to the target entry, which is returned.
            var staffEntryLink = new StaffEntryLink(currentVoiceEntry);
            staffEntryLink.LinkStaffEntries.Add(currentStaffEntry);
            currentStaffEntry.Link = staffEntryLink;
            var tsClone = Fraction.createFromFraction(currentVoiceEntry.Timestamp);
            // The vertical container is looked up by the voice entry's timestamp, so
            // createVoiceEntry must have run before this call.
            var verticalContainer = currentMeasure.getVerticalContainerByTimestamp(tsClone);
            currentStaffEntry = verticalContainer[index];
            // An empty slot gets a new staff entry for the given staff, stored back at the same
            // index so later lookups find it.
            if (currentStaffEntry == null)
            {
                currentStaffEntry = new SourceStaffEntry(verticalContainer, currentStaff);
                verticalContainer[index] = currentStaffEntry;
            }

            // The current voice entry is added to the target staff entry, so it appears under both
            // linked staff entries.
            currentStaffEntry.VoiceEntries.Add(currentVoiceEntry);
            staffEntryLink.LinkStaffEntries.Add(currentStaffEntry);
            currentStaffEntry.Link = staffEntryLink;
            return currentStaffEntry;
        }

        /// <summary>
        /// This method check for unclosed Ties (often due to rest note(s).
        /// </summary>
		public void checkOpenTies()
        {
            // Drops open ties whose end time, start timestamp plus duration, is before the
            // duration of the measure holding their start note. Example: in a measure of duration
            // 1, a tie starting at 1/2 with duration 1/4 ends at 3/4 and is removed; one reaching
            // 1 or beyond stays open for the next measure.
            List<int> removeTieFromTieDictList = new List<int>();
            var openTieDictArray = openTieDict.ToArray();
            for (int i = 0; i < openTieDictArray.Length; i++)
            {
                var tieItem = openTieDictArray[i];
                var tie = tieItem.Value;
                //if end timestamp is smaller than the measures absolute timestamp, add the tie item to the removal list
                if (Fraction.plus(tie.StartNote.ParentStaffEntry.Timestamp, tie.Duration) <
                    tie.StartNote.ParentStaffEntry.VerticalContainerParent.ParentMeasure.Duration)
                {
                    removeTieFromTieDictList.Add(tieItem.Key);
                }
            }
            //remove the ties that where added to the removelist
            for (int i = 0; i < removeTieFromTieDictList.Count; i++)
            {
                var tieKey = removeTieFromTieDictList[i];
                openTieDict.Remove(tieKey);
            }
        }

        /// <summary>
        /// This method check if a voice entry already exist.
        /// </summary>
        public bool hasVoiceEntry()
        {
            // True once createVoiceEntry has run; no code here resets currentVoiceEntry to null.
            return currentVoiceEntry != null;
        }

        /// <summary>
        /// Parses the duration type of a note into a Fraction.
        /// </summary>
        /// <exception cref="MusicSheetReadingException">Invalid note type.</exception>
        public Fraction getNoteDurationFromType(String type)
        {
            // Maps a MusicXML note type to its length as a fraction of a whole note, e.g. "eighth"
            // gives 1/8 and "breve" gives 2/1; both "32th" and "32nd" give 1/32. Any other string,
            // including an empty one, throws a MusicSheetReadingException.
            bool isNoteType = true;
            switch (type)
            {
                case "1024th":
                    return new Fraction(1, 1024, 0, isNoteType);
                case "512th":
                    return new Fraction(1, 512, 0, isNoteType);
                case "256th":
                    return new Fraction(1, 256, 0, isNoteType);
                case "128th":
                    return new Fraction(1, 128, 0, isNoteType);
                case "64th":
                    return new Fraction(1, 64, 0, isNoteType);
                case "32th":
                case "32nd":
                    return new Fraction(1, 32, 0, isNoteType);
                case "16th":
                    return new Fraction(1, 16, 0, isNoteType);
                case "eighth":
                    return new Fraction(1, 8, 0, isNoteType);
                case "quarter":
                    return new Fraction(1, 4, 0, isNoteType);
                case "half":
                    return new Fraction(1, 2, 0, isNoteType);
                case "whole":
                    return new Fraction(1, 1, 0, isNoteType);
                case "breve":
                    return new Fraction(2, 1, 0, isNoteType);
                case "long":
                    return new Fraction(4, 1, 0, isNoteType);
                case "maxima":
                    return new Fraction(8, 1, 0, isNoteType);
                default:
                    string message = TextTranslation.translateText(
                        "ReaderErrorMessages/NoteDurationError", "Invalid note duration.");
                    throw new MusicSheetReadingException(message, 0L);
            }
        }

        /// <summary>
        /// read the notation for ornaments and link it to the current note
        /// </summary>
        /// <returns>the encoded ornament</returns>
        private OrnamentContainer readOrnaments(IXmlElement notationNode)
        {
            // Returns the reader's result for the ornaments child, or null when there is none.
            IXmlElement ornamentsNode = null;
            if ((ornamentsNode = notationNode.element("ornaments")) != null)
            {
                return articulationReader.readOrnament(ornamentsNode);
            }
            return null;
        }

        /// <summary>
        /// Add a Note to the voice.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="noteDuration"></param>
        /// <param name="isCue"></param>
        /// <param name="chord"></param>
        /// <param name="guitarPro"></param>
        /// <returns></returns>
        private Note addSingleNote(IXmlElement node, Fraction noteDuration, bool isCue, bool chord,
            bool guitarPro, StemEnum stemDirectionXml, PSColor? stemColorXml, PSColor? noteheadColorXml)
        {
            // Reads pitch, accidental display, unpitched position, playback instrument and
            // notehead from the note's children, then builds the note and adds it to the current
            // entry. Missing values keep their defaults: C, octave 0 and no accidental. Each child
            // is read inside its own try, so a bad child is logged and skipped and the note is
            // still built.
            var methodInfo = MethodInfo.GetCurrentMethod();
            AccidentalEnum accidental = AccidentalEnum.NONE;
            NoteEnum noteEnum = NoteEnum.C;
            short halfTone = 0;
            string instrumentRefId = null;
            var childNodes = node.elements().ToArray();
            var hasNaturalAccidental = false;
            var hasParenthesis = false;
            Note.NoteHeadShape noteHeadShape = Note.NoteHeadShape.NORMAL;
            bool filled = false;
            for (int i = 0, len = childNodes.Length; i < len; i++)
            {
                var xmlNode = childNodes[i];
                try
                {

                    if (xmlNode.Name == "pitch")
                    {
                        // Inside pitch, each failed child rethrows a MusicSheetReadingException
                        // after recording an error; the catch at the end of this inner loop logs
                        // it and moves on to the next pitch child.
                        var elements = xmlNode.elements().ToArray();
                        for (int j = 0, len1 = elements.Length; j < len1; ++j)
                        {
                            var xmlNode1 = elements[j];
                            try
                            {
                                if (xmlNode1.Name == "step")
                                {
                                    try
                                    {
                                        // A step letter outside C to B leaves noteEnum unchanged.
                                        switch (xmlNode1.Value)
                                        {
                                            case "C": noteEnum = NoteEnum.C; break;
                                            case "D": noteEnum = NoteEnum.D; break;
                                            case "E": noteEnum = NoteEnum.E; break;
                                            case "F": noteEnum = NoteEnum.F; break;
                                            case "G": noteEnum = NoteEnum.G; break;
                                            case "A": noteEnum = NoteEnum.A; break;
                                            case "B": noteEnum = NoteEnum.B; break;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        string message = TextTranslation.translateText(
                                            "ReaderErrorMessages/NotePitchError", "Invalid pitch while reading note.");
                                        musicSheet.SheetErrors.addErrorMessageInTempList(message);
                                        Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodInfo.DeclaringType.Name}: {methodInfo.Name}", message, e);

                                        throw new MusicSheetReadingException("", e);
                                    }
                                }
                                // --- Pitch Alteration ---
                                else if (xmlNode1.Name == "alter")
                                {
                                    // xmlNode.Value === '-1(b)/1(#)/-2/2' ===> accident.Value
                                    try
                                    {
                                        // The number is cast to int before the enum cast, so a
                                        // fractional alter such as 0.5 becomes 0 and -1.5 becomes
                                        // -1.
                                        accidental = (AccidentalEnum)((int)StringToNumberConverter.toNumber(xmlNode1.Value));
                                    }
                                    catch (Exception e)
                                    {
                                        string message = TextTranslation.translateText(
                                            "ReaderErrorMessages/NoteAlterationError", "Invalid alteration while reading note.");
                                        musicSheet.SheetErrors.addErrorMessageInTempList(message);
                                        Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodInfo.DeclaringType.Name}: {methodInfo.Name}", message, e);

                                        throw new MusicSheetReadingException("", e);
                                    }
                                }
                                // --- Octave ---
                                else if (xmlNode1.Name == "octave")
                                {
                                    // xmlNode.Value === 0-9 ===> halfTone
                                    try
                                    {
                                        // This holds the MusicXML octave number, not half tones;
                                        // it is shifted into the internal octave range after the
                                        // loop.
                                        halfTone = (short)StringToNumberConverter.toInteger(xmlNode1.Value);
                                    }
                                    catch (Exception e)
                                    {
                                        string message = TextTranslation.translateText(
                                            "ReaderErrorMessages/NoteOctaveError", "Invalid octave value while reading note.");
                                        musicSheet.SheetErrors.addErrorMessageInTempList(message);
                                        Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodInfo.DeclaringType.Name}: {methodInfo.Name}", message, e);
                                        throw new MusicSheetReadingException("", e);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.DefaultLogger.logError(LogLevel.BEGINNER, methodInfo.DeclaringType.Name + ": " + methodInfo.Name, e);
                            }
                        }
                    }
                    else if (xmlNode.Name == "accidental")
                    {   // <xs:enumeration value="natural"/>
                        // Only a natural accidental and parentheses are recorded here; the
                        // accidental itself comes from the pitch's alter element.
                        if (xmlNode.Value == "natural")
                        {
                            hasNaturalAccidental = true;
                        }

                        if (xmlNode.attribute("parentheses") != null && xmlNode.attribute("parentheses").Value == "yes")
                        {
                            hasParenthesis = true;
                        }
                    }
                    else if (xmlNode.Name == "unpitched")
                    {
                        IXmlElement displayStep = null;
                        if ((displayStep = xmlNode.element("display-step")) != null)
                        {
                            // Enum.Parse takes the display-step text as an enum name and throws
                            // for any other text; the outer catch then logs it and keeps the
                            // previous step.
                            noteEnum = (NoteEnum)Enum.Parse(typeof(NoteEnum), displayStep.Value);
                        }

                        IXmlElement displayOctave = null;
                        if ((displayOctave = xmlNode.element("display-octave")) != null)
                        {
                            halfTone = (short)StringToNumberConverter.toInteger(displayOctave.Value);

                            // Example: with guitarPro set, a display-octave of 3 is stored as 4
                            // before the octave shift below.
                            if (guitarPro) halfTone++; // GuitarPro starts with 0, MusicXML with 1
                        }
                    }
                    else if (xmlNode.Name == "instrument")
                    {
                        // The playback instrument id is the value of the element's first
                        // attribute, whatever that attribute is named.
                        if (xmlNode.FirstAttribute != null)
                        {
                            instrumentRefId = xmlNode.FirstAttribute.Value;
                        }
                    }
                    else if (xmlNode.Name == "notehead")
                    {
                        // A filled attribute sets filled only when present; the notehead text
                        // picks the shape.
                        string value = xmlNode.Value;
                        if (xmlNode.attribute("filled") != null)
                        {
                            filled = xmlNode.attribute("filled").Value == "yes";
                        }
                        noteHeadShape = shapeTypeXmlToShape(value);
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.logError(LogLevel.BEGINNER, $"{methodInfo.DeclaringType.Name}: {methodInfo.Name}", ex);
                }
            }

            // Converts the MusicXML octave to the internal octave by subtracting
            // Pitch.XmlOctaveDifference.
            halfTone -= Pitch.XmlOctaveDifference;
            var pitch = new Pitch(noteEnum, halfTone, accidental);

            var noteDurationClone = Fraction.createFromFraction(noteDuration);
            // Normal heads shorter than a half note are drawn filled: a quarter, 1/4 < 1/2,
            // becomes filled while a half note keeps the value read from XML. Other head shapes
            // keep that value at every length.
            if (filled == false && noteDurationClone < new Fraction(1, 2, 0, true) && noteHeadShape == Note.NoteHeadShape.NORMAL)
            {
                filled = true;
            }

            // The note gets the current voice entry and staff entry from the fields set by read.
            var note = new Note(currentVoiceEntry, currentStaffEntry, noteDurationClone, pitch, hasParenthesis,
                            hasNaturalAccidental, noteHeadShape, filled, isCue);
            if (noteheadColorXml != null)
            {
                note.Color = noteheadColorXml.Value;
            }
            note.StemDirectionXml = stemDirectionXml;
            // Stem color is set on the voice entry, so it applies to the entry as a whole, not to
            // this note alone.
            if (stemColorXml != null)
            {
                currentVoiceEntry.StemColorXml = stemColorXml;
            }
            note.PlaybackInstrumentId = instrumentRefId;

            currentVoiceEntry.Notes.Add(note);

            // Set again for every note of the entry, so the last chord note read decides the
            // stored stem direction.
            currentVoiceEntry.WantedStemDirectionXml = stemDirectionXml; //store xml-stem-direction for later processing

            // Grace notes take their length from the type element instead of the duration passed
            // in.
            if (currentVoiceEntry.IsGrace)
            {
                handleGraceNote(node, note);
            }

            // Chord notes after the first skip beam handling, so each voice entry enters a beam
            // once, through its first note.
            if (node.elements("beam").Any() && !chord)
            {
                createBeam(node, note);
            }

            return note;
        }

        /// <summary>
        /// Matching ignores case, and any name not listed, such as "slash", falls back to a normal
        /// head.
        /// </summary>
        private static Note.NoteHeadShape shapeTypeXmlToShape(string shapeTypeXml)
        {
            // From music xml schema... value=*BlackNormal* "x" "circle-x" "diamond" ...*Note: X-Shape from red in GP5 file is "circle-x"
            switch (shapeTypeXml.ToLower())
            {
                case "normal": return Note.NoteHeadShape.NORMAL;
                case "x": return Note.NoteHeadShape.X;
                case "circle-x": return Note.NoteHeadShape.CIRCLEX;
                case "diamond": return Note.NoteHeadShape.DIAMOND;
                case "triangle": return Note.NoteHeadShape.TRIANGLE;
                default: return Note.NoteHeadShape.NORMAL;
            }
        }

        /// <summary>
        /// Rests are built with a null pitch, so later code that compares pitches must handle
        /// rests.
        /// </summary>
        private Note addRestNote(Fraction noteDuration, PSColor? noteheadColor)
        {
            var noteDurationClone = Fraction.createFromFraction(noteDuration);
            var note = new Note(currentVoiceEntry, currentStaffEntry, noteDurationClone, null);
            if (noteheadColor != null)
            {
                note.Color = noteheadColor.Value;
            }
            currentVoiceEntry.Notes.Add(note);

            // A rest inside an open beam goes to the beam's extended note list, not its main
            // notes, so the beam can span it.
            if (openBeam.beam != null) // erstmal bei Pause hinzufügen
                openBeam.beam.ExtendedNoteList.Add(note);

            return note;
        }

        /// <summary>
        /// Keeps track of open beam levels by their number attribute. A begin with no level open
        /// starts a new beam; a begin on a level already open closes the existing beam and starts
        /// another; a begin on a further level only records it. An end removes its level and the
        /// beam closes once none remain. Example: note 1 begins levels 1 and 2, note 2 ends 2, note
        /// 3 ends 1 and closes the beam with all three notes.
        /// </summary>
        private void createBeam(IXmlElement node, Note note)
        {
            try
            {
                OpenBeam openBeam = this.openBeam;

                // Grace notes use the grace tracker so they never join or close the main beam.
                if (note.ParentVoiceEntry.IsGrace)
                {
                    openBeam = openGraceBeam;
                }

                if (openBeam.beam != null)
                {
                    // While a beam is open every beamed note joins it before its own beam elements
                    // are read, so continue values need no handling below.
                    openBeam.beam.addNoteToBeam(note);
                }

                var beamNotes = node.elements("beam");
                foreach (IXmlElement tempNode in beamNotes)
                {
                    string value = tempNode.Value.ToLower();

                    if (value == "begin")
                    {
                        IXmlAttribute numberAttribute = tempNode.attribute("number");

                        if (numberAttribute != null)
                        {
                            int localBeamNumber = StringToNumberConverter.toInteger(numberAttribute.Value);

                            // When the first begin starts a beam, a second begin on the same note
                            // only adds its level.
                            if (openBeam.beamIds.Count == 0)
                            {
                                openBeam.beam = new Beam();

                                openBeam.beam.addNoteToBeam(note);
                            }
                            else if (openBeam.beamIds.Contains(localBeamNumber))
                            {
                                if (openBeam.beam != null)
                                {
                                    // A begin on a level already open means the previous beam
                                    // ended without its end tag; closeOpenBeam decides how that
                                    // beam is finished.
                                    closeOpenBeam(openBeam);
                                }

                                openBeam.beam = new Beam();

                                openBeam.beam.addNoteToBeam(note);
                            }


                            // The level is recorded on every begin that carries a number,
                            // including the case that restarted the beam.
                            openBeam.beamIds.Add(localBeamNumber);
                        }
                    }
                    else if (value == "end")
                    {
                        IXmlAttribute numberAttribute = tempNode.attribute("number");

                        if (numberAttribute != null)
                        {
                            int localBeamNumber = StringToNumberConverter.toInteger(numberAttribute.Value);

                            // Removing a level that was never opened leaves the count as it was.
                            openBeam.beamIds.Remove(localBeamNumber);

                            if (openBeam.beamIds.Count == 0)
                            {
                                openBeam.close();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is recorded and wrapped in a MusicSheetReadingException, which
                // read's catch turns into an ignored note.
                string message = TextTranslation.translateText(
                      "ReaderErrorMessages/BeamError", "Error while reading beam.");
                musicSheet.SheetErrors.addErrorMessageInTempList(message);

                throw new MusicSheetReadingException("", e);
            }
        }

        /// <summary>
        /// Finishes a beam whose end tag was missing. A beam with one note is removed from that
        /// note. If the current note is the beam's last note it simply closes. Otherwise, for the
        /// entry of this voice in the next vertical container, same staff-entry slot, of the
        /// current measure, the first note joins the beam when it is an eighth or shorter (1/16 ≤
        /// 1/8 joins, 1/4 does not) and the beam is closed.
        /// </summary>
        private void closeOpenBeam(OpenBeam openBeam)
        {
            if (openBeam.beam.Notes.Count == 1)
            {
                var note = openBeam.beam.Notes[0];
                note.NoteBeam = null;
                openBeam.close();
            }
            else
            {
                var lastNote = openBeam.beam.Notes.Last();
                if (currentNote == lastNote)
                {
                    openBeam.close();
                }
                else
                {
                    // check if the beam should be continued/connected over the next measure. This is always true if there are less then 2 staff entries in the next ver.container
                    var currentSourceStaffEntry = lastNote.ParentStaffEntry;
                    // The last beamed note's container index and its slot within that container
                    // locate the same staff's entry in the following container.
                    var currentIndex = currentMeasure.getVerticalContainerIndexByTimestamp(currentSourceStaffEntry.Timestamp);
                    var indexOfSourceStaffEntry = currentSourceStaffEntry.VerticalContainerParent.StaffEntries.IndexOf(currentSourceStaffEntry);
                    // If the last note is already in the last container of the measure, there is
                    // nothing to extend into and the beam closes.
                    if (currentIndex < currentMeasure.VerticalSourceStaffEntryContainers.Count - 1)
                    {
                        var nextVerticalContainerStaffEntry = currentMeasure.VerticalSourceStaffEntryContainers[currentIndex + 1][indexOfSourceStaffEntry];
                        if (nextVerticalContainerStaffEntry != null)
                        {
                            for (int i = 0, len = nextVerticalContainerStaffEntry.VoiceEntries.Count; i < len; i++)
                            {
                                var ve = nextVerticalContainerStaffEntry.VoiceEntries[i];
                                // Only entries of this generator's voice are considered; other
                                // voices in the same staff entry are passed over.
                                if (ve.ParentVoice == GetVoice)
                                {
                                    var firstNoteOfNextMeasure = ve.Notes[0];
                                    if (firstNoteOfNextMeasure.Length <= new Fraction(1, 8, 0, true))
                                    {
                                        openBeam.beam.addNoteToBeam(firstNoteOfNextMeasure);
                                        openBeam.close();
                                    }
                                    else
                                    {
                                        openBeam.close();
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        openBeam.close();
                    }
                }

            }
        }

        /// <summary>
        /// reads the length of grace notes from the type attribute
        /// </summary>
        /// <param name="node"></param>
        /// <param name="note"></param>
        private void handleGraceNote(IXmlElement node, Note note)
        {
            // Reads the first type element, sets the grace note's length from it and forces the
            // numerator to 1. Example: "eighth" stays 1/8, while "breve" gives 2/1 and becomes
            // 1/1. An unknown type records an error and throws a MusicSheetReadingException.
            if (node.elements("type").Any())
            {
                var noteTypes = node.elements("type");
                if (noteTypes.Any())
                {
                    string value = noteTypes.First().Value;

                    try
                    {
                        note.Length = getNoteDurationFromType(value);
                        note.Length.Numerator = 1;
                    }
                    catch (Exception e)
                    {
                        string message = TextTranslation.translateText(
                          "ReaderErrorMessages/NoteDurationError", "Invalid note duration.");
                        musicSheet.SheetErrors.addErrorMessageInTempList(message);
                        MethodBase methodBase = MethodInfo.GetCurrentMethod();
                        Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodBase.DeclaringType.Name}: {methodBase.Name}", message, e);
                        throw new MusicSheetReadingException("", e);
                    }
                }
            }
        }

        //timeModificationNode is always closed but the tupletNode is sometimes open
        private int addTuplet(IXmlElement node, IEnumerable<IXmlElement> tupletNodeList)
        {
            // Handles a note carrying tuplet elements. With two or more, each start replaces any
            // tuplet open under the same number and each stop adds the note and removes its
            // tuplet. With exactly one, a start reuses an open tuplet of that number or makes one,
            // and a stop adds the note and removes it. Each tuplet keeps a list of note groups
            // plus a parallel list of note-type lengths.
            var methodInfo = MethodInfo.GetCurrentMethod();
            //check if tupletNodeList not only contains timeModificationNode
            if (tupletNodeList != null && tupletNodeList.Count() > 1)
            {
                //noteTupletNums is in timeModificationNode
                IXmlElement timeModificationNode = node.element("time-modification");
                // actual-notes gives the count of notes in the tuplet, e.g. 3 for a triplet;
                // without it the tuplet is made with 0.
                if (timeModificationNode != null) timeModificationNode = timeModificationNode.element("actual-notes");

                //operation for both start and stop tupletNode
                var tupletNodeArray = tupletNodeList.ToArray();
                for (int i = 0, len = tupletNodeArray.Length; i < len; i++)
                {
                    var tempNode = tupletNodeArray[i];
                    // Tuplet elements without attributes carry no type and are skipped.
                    if (tempNode == null
                        || !tempNode.attributes().Any())
                    {
                        continue;
                    }

                    string tupletType = tempNode.attribute("type").Value;

                    // check type value to check if tuplet is opening
                    if (tupletType == "start")
                    {
                        //check number attribute in tupletTag to decide which tuplet this note belongs to
                        int tupletNumber = 1;
                        if (tempNode.attribute("number") != null)
                        {
                            tupletNumber = StringToNumberConverter.toInteger(tempNode.attribute("number").Value);
                        }

                        int wantedTupletNum = 0;
                        if (timeModificationNode != null)
                        {
                            try
                            {
                                wantedTupletNum = StringToNumberConverter.toInteger(timeModificationNode.Value);
                            }
                            catch (Exception e)
                            {
                                string message = TextTranslation.translateText(
                                "ReaderErrorMessages/TupletNoteDurationError", "Invalid tuplet note duration.");
                                musicSheet.SheetErrors.addErrorMessageInTempList(message);
                                Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodInfo.DeclaringType.Name}: {methodInfo.Name}", message, e);
                                throw new MusicSheetReadingException("", e);
                            }
                        }

                        var newTuplet = new Tuplet(wantedTupletNum);

                        //remove invalid tuplet stack from dictionary
                        if (tupletDict.ContainsKey(tupletNumber))
                        {
                            tupletDict.Remove(tupletNumber);
                            if (tupletDict.Count == 0)
                            {
                                openTupletNumber = 0;
                            }
                            else if (tupletDict.Count > 1)
                            {
                                openTupletNumber--;
                            }
                        }

                        //add and update tupletStack
                        tupletDict.Add(tupletNumber, newTuplet);

                        // Each group in Notes holds the notes at one time position of the tuplet;
                        // the matching entry in Fractions holds that position's type length, or
                        // null when the note has no type.
                        var tempNoteList = new List<Note>();
                        tempNoteList.Add(currentNote);

                        //set tuplet note information into the new tuplet stack
                        newTuplet.Notes.Add(tempNoteList);
                        newTuplet.Fractions.Add(getTupletNoteDurationFromType(node));

                        currentNote.NoteTuplet = newTuplet;
                        openTupletNumber = tupletNumber;
                    }
                    else if (tupletType == "stop")
                    {
                        // Stops without a number attribute close tuplet 1.
                        int tupletNumber = 1;
                        if (tempNode.attribute("number") != null)
                        {
                            tupletNumber = StringToNumberConverter.toInteger(tempNode.attribute("number").Value);
                        }

                        //tuplet stack should be existing, but same time check the dictionary data are completed
                        if (tupletDict.ContainsKey(tupletNumber))
                        {
                            var tempTuplet = tupletDict[tupletNumber];

                            var tempNoteList = new List<Note>();
                            tempNoteList.Add(currentNote);

                            //set tuplet note information into the new tuplet stack, timeMode is always used in first tupletNode
                            tempTuplet.Notes.Add(tempNoteList);
                            tempTuplet.Fractions.Add(getTupletNoteDurationFromType(node));

                            currentNote.NoteTuplet = tempTuplet;

                            //remove the Tuplet number and loop end
                            tupletDict.Remove(tupletNumber);
                            if (tupletDict.Count == 0)
                            {
                                openTupletNumber = 0;
                            }
                            else if (tupletDict.Count > 1)
                            {
                                openTupletNumber--;
                            }
                        }
                    }
                }
            }
            //if tupletNodeList only contain timeModificationNode
            else if (tupletNodeList.First() != null)
            {
                var tempNode = tupletNodeList.First();
                if (tempNode.HasAttributes)
                {
                    string tupletType = tempNode.attribute("type").Value;
                    int tupletNumber = 1;
                    // Set only when a number attribute is present but fails to parse; a missing
                    // attribute keeps number 1 without setting this flag.
                    bool usedDefaultTupletNum = false;

                    try
                    {
                        if (tempNode.attribute("number") != null)
                        {
                            tupletNumber = StringToNumberConverter.toInteger(tempNode.attribute("number").Value);
                        }
                    }
                    catch (Exception e)
                    {
                        usedDefaultTupletNum = true;
                        Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodInfo.DeclaringType.Name}: {methodInfo.Name}", e);
                    }

                    if (tupletType == "start")
                    {
                        //noteTupletNums is in timeModificationNode
                        int noteTupletNums = 0;
                        IXmlElement timeModificationNode = node.element("time-modification");
                        if (timeModificationNode != null)
                        {
                            timeModificationNode = timeModificationNode.element("actual-notes");
                        }

                        if (timeModificationNode != null)
                        {
                            try
                            {
                                noteTupletNums = StringToNumberConverter.toInteger(timeModificationNode.Value);
                            }
                            catch (Exception e)
                            {
                                string message = TextTranslation.translateText(
                                "ReaderErrorMessages/TupletNoteDurationError", "Invalid tuplet note duration.");
                                musicSheet.SheetErrors.addErrorMessageInTempList(message);
                                MethodBase methodBase = MethodInfo.GetCurrentMethod();
                                Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodBase.DeclaringType.Name}: { methodBase.Name}", message, e);
                                throw new MusicSheetReadingException("", e);
                            }
                        }

                        // no number? At first time a tuplet occurs it's treated as tuplet ONE (the only one), but if there more than one, second... is number 2
                        if (usedDefaultTupletNum)
                        {
                            // Example: with openTupletNumber at 1, a start whose number cannot be
                            // read opens tuplet 2.
                            openTupletNumber++;
                            tupletNumber = openTupletNumber;
                        }

                        Tuplet tempTuplet;
                        // Unlike the branch for several elements, a start on an open number adds
                        // to that tuplet instead of replacing it.
                        if (tupletDict.ContainsKey(tupletNumber))
                        {
                            tempTuplet = tupletDict[tupletNumber];
                        }
                        else
                        {
                            tempTuplet = new Tuplet(noteTupletNums);
                            tupletDict.Add(tupletNumber, tempTuplet);
                        }

                        var tempNoteList = new List<Note>();
                        tempNoteList.Add(currentNote);

                        tempTuplet.Notes.Add(tempNoteList);
                        tempTuplet.Fractions.Add(getTupletNoteDurationFromType(node));

                        currentNote.NoteTuplet = tempTuplet;

                        //Tuplet Start
                        openTupletNumber = tupletNumber;
                    }
                    else if (tupletType == "stop")
                    {
                        // A stop whose number cannot be read closes the most recently started
                        // tuplet.
                        if (usedDefaultTupletNum)
                        {
                            tupletNumber = openTupletNumber;
                        }

                        if (tupletDict.ContainsKey(tupletNumber))
                        {
                            var tempTuplet = tupletDict[tupletNumber];

                            var tempNoteList = new List<Note>();
                            tempNoteList.Add(currentNote);

                            tempTuplet.Notes.Add(tempNoteList);
                            tempTuplet.Fractions.Add(getTupletNoteDurationFromType(node));

                            currentNote.NoteTuplet = tempTuplet;

                            // The count is checked before the removal below. Example: tuplets 1
                            // and 2 open, stopping 2 lowers openTupletNumber from 2 to 1 and
                            // leaves tuplet 1 open; with only tuplet 1 open, stopping it removes
                            // it while openTupletNumber keeps its value.
                            if (tupletDict.Count == 0)
                            {
                                openTupletNumber = 0;
                            }
                            else if (tupletDict.Count > 1)
                            {
                                openTupletNumber--;
                            }

                            tupletDict.Remove(tupletNumber);
                        }
                    }

                }
            }
            // Returns the field itself, which read writes back to the same field.
            return openTupletNumber;
        }

        /// <summary>
        /// Places a note that has time-modification but no tuplet element. With any tuplet open,
        /// the tuplet under openTupletNumber is used: a note at the same timestamp as the last
        /// group's first note joins that group as a chord note, otherwise a new group with the
        /// note's type length is added. A missing key throws, is recorded, and is rethrown to
        /// read's catch.
        /// </summary>
        private void handleTimeModificationNode(IXmlElement noteNode)
        {
            //timeModificationNode always exist in each tuplet notes
            if (tupletDict.Count != 0)
            {
                try
                {
                    var tuplet = tupletDict[openTupletNumber];
                    //check tupletDict is not null
                    var lastNoteList = tuplet.Notes.Last();
                    var lastVoiceEntry = lastNoteList[0].ParentVoiceEntry;

                    List<Note> lastNote;
                    // Timestamps are compared through the first note's voice entry, so chord notes
                    // share one group. Example: a second chord note at 1/3 joins the group of the
                    // first note at 1/3.
                    if (lastVoiceEntry.Timestamp == currentVoiceEntry.Timestamp)
                    {
                        lastNote = lastNoteList;
                    }
                    else
                    {
                        lastNote = new List<Note>();
                        tuplet.Notes.Add(lastNote);
                        tuplet.Fractions.Add(getTupletNoteDurationFromType(noteNode));
                    }

                    lastNote.Add(currentNote);
                    currentNote.NoteTuplet = tuplet;
                }
                catch (Exception e)
                {
                    string message = TextTranslation.translateText(
                    "ReaderErrorMessages/TupletNumberError", "Invalid tuplet number.");
                    musicSheet.SheetErrors.addErrorMessageInTempList(message);
                    MethodBase methodBase = MethodInfo.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodBase.DeclaringType.Name}: {methodBase.Name}", message, e);
                    throw;
                }
            }
            //fill the rest part of tuplet cell, except the first Note
            else if (currentVoiceEntry.Notes.Count > 0)
            {
                // With no tuplet open, the note joins the last group of the tuplet held by the
                // first note of its own entry, so chord notes follow the tuplet already given to
                // that entry's first note.
                var firstTupletNote = currentVoiceEntry.Notes[0];
                if (firstTupletNote.NoteTuplet != null)
                {
                    var tempTuplet = firstTupletNote.NoteTuplet;
                    var tempTupletNote = tempTuplet.Notes.Last();
                    tempTupletNote.Add(currentNote);

                    currentNote.NoteTuplet = tempTuplet;
                }
            }
        }

        /// <summary>
        /// Uses the note's tied elements to update the open-tie dictionary. A single start replaces
        /// any open tie with the same note name and octave and opens a new one under the smallest
        /// free key; a single stop adds the note to the matching tie and closes it; a stop and a
        /// start together add the note and keep the tie open. Both note-adding cases move
        /// maxTieNoteFraction forward to the note's end when it is later.
        /// </summary>
        private void handleTie(IEnumerable<IXmlElement> tieNodeList, Fraction measureStartAbsoluteTimestamp, ref Fraction maxTieNoteFraction)
        {
            if (tieNodeList != null)
            {
                //if first time - tieNodeList just has 1 count
                if (tieNodeList.Count() == 1)
                {
                    var tempNode = tieNodeList.First();

                    // A tied element without attributes has no type and is ignored.
                    if (tempNode != null && tempNode.attributes().Any())
                    {
                        string tieType = tempNode.attribute("type").Value;

                        // Errors here are recorded and logged but not rethrown, so a bad tie
                        // leaves the note in place.
                        try
                        {
                            if (tieType == "start")
                            {
                                //override the open Tie Start information with new one, when first time use Tie create a new Tie end list
                                int tieKey = findCurrentNoteInTieDict(currentNote);
                                if (tieKey >= 0)
                                {
                                    openTieDict.Remove(tieKey);
                                }

                                //add in open Tie dictionary by finding index
                                int index = getNextAvailableNumberForTie();
                                var newTie = new Tie(currentNote);
                                openTieDict.Add(index, newTie);
                            }
                            else if (tieType == "stop")
                            {
                                //closed Tie should be in the dictionary
                                int tieKey = findCurrentNoteInTieDict(currentNote);
                                // findCurrentNoteInTieDict returns -1 when nothing matches, and
                                // keys start at 1, so an unmatched stop does nothing.
                                if (openTieDict.ContainsKey(tieKey))
                                {
                                    var tie = openTieDict[tieKey];

                                    //fill the rest part of tie, except the first of tie notes
                                    tie.addNote(currentNote);

                                    // Example: a note at staff entry timestamp 3/4 with length 1/2
                                    // ends at 5/4, which becomes the new maximum when the old one
                                    // was 1.
                                    var endNoteTimestamp = Fraction.plus(currentStaffEntry.Timestamp, currentNote.Length);
                                    if (maxTieNoteFraction < endNoteTimestamp)
                                    {
                                        maxTieNoteFraction = endNoteTimestamp;
                                    }

                                    //remove dictionary object because of closed Tie
                                    openTieDict.Remove(tieKey);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            string message = TextTranslation.translateText(
                                "ReaderErrorMessages/TieError", "Error while reading tie.");
                            musicSheet.SheetErrors.addErrorMessageInTempList(message);
                            MethodBase methodBase = MethodInfo.GetCurrentMethod();
                            Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodBase.DeclaringType.Name}: {methodBase.Name}", message, e);
                        }
                    }
                }
                else if (tieNodeList.Count() == 2)
                {
                    // With two tied elements the note both ends and restarts a tie, so the tie
                    // gets the note but stays in the dictionary.
                    int tieKey = findCurrentNoteInTieDict(currentNote);
                    if (tieKey >= 0)
                    {
                        var tie = openTieDict[tieKey];

                        //fill the rest part of tie, except the first of tie notes
                        tie.addNote(currentNote);

                        // Same end-time update as a single stop, so the caller sees how far the
                        // continued tie reaches so far.
                        var endNoteTimestamp = Fraction.plus(currentStaffEntry.Timestamp, currentNote.Length);
                        if (maxTieNoteFraction < endNoteTimestamp)
                        {
                            maxTieNoteFraction = endNoteTimestamp;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the smallest positive key not in use: an empty dictionary gives 1, keys 1 and 3
        /// give 2, and keys 1 and 2 give 3.
        /// </summary>
        private int getNextAvailableNumberForTie()
        {
            var tieNumberList = new List<int>(openTieDict.Keys.ToList());
            //return 1 if this is first time a Tie Object is add
            if (tieNumberList.Count == 0)
            {
                return 1;
            }

            //find next available index of open Tie. e.g 1,3 -> return 2
            tieNumberList.Sort();
            // After sorting, the first position i whose key is not i + 1 shows the gap; with no
            // gap the number after the largest key is used.
            for (int i = 0; i < tieNumberList.Count; i++)
            {
                if ((i + 1) != tieNumberList[i])
                {
                    return i + 1;
                }
            }

            return tieNumberList[tieNumberList.Count - 1] + 1;
        }

        /// <summary>
        /// Finds an open tie by the tie's Pitch, comparing note name and octave but not accidental,
        /// and returns the key of the first match in dictionary order or -1. Because it reads
        /// candidateNote.Pitch, it needs a note with a pitch.
        /// </summary>
        private int findCurrentNoteInTieDict(Note candidateNote)
        {
            var openTieDictArray = openTieDict.ToArray();
            for (int i = 0, len = openTieDictArray.Length; i < len; i++)
            {
                var tieItem = openTieDictArray[i];
                if (tieItem.Value.Pitch.FundamentalNote == candidateNote.Pitch.FundamentalNote
                    && tieItem.Value.Pitch.Octave == candidateNote.Pitch.Octave)
                {
                    return tieItem.Key;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the type length for a tuplet group, e.g. 1/8 for "eighth", or null when the note
        /// has no type element; an unknown type records an error and throws a
        /// MusicSheetReadingException.
        /// </summary>
        private Fraction getTupletNoteDurationFromType(IXmlElement xmlNode)
        {
            //fraction of single notes - 1/8
            if (xmlNode.element("type") != null)
            {
                var noteType = xmlNode.element("type");
                if (noteType != null)
                {
                    string value = noteType.Value;

                    try
                    {
                        return getNoteDurationFromType(value);
                    }
                    catch (Exception e)
                    {
                        string message = TextTranslation.translateText(
                            "ReaderErrorMessages/NoteDurationError", "Invalid note duration.");
                        musicSheet.SheetErrors.addErrorMessageInTempList(message);
                        MethodBase methodBase = MethodInfo.GetCurrentMethod();
                        Logger.DefaultLogger.logError(LogLevel.STANDARD, $"{methodBase.DeclaringType.Name}: {methodBase.Name}", message, e);
                        throw new MusicSheetReadingException("", e);
                    }
                }
            }
            // A null here becomes a null entry in the tuplet's Fractions list.
            return null;
        }
    }
}
