/*
 * Converts one instrument's MusicXML measures into score data, one measure per readNextXmlMeasure
 * call, in stored order. A write position in whole notes, computed as duration / (4 * divisions),
 * moves forward with notes and forward elements and back with backup elements; chord notes reuse
 * the previous note's start. Notes go to VoiceGenerator objects chosen by voice number, directions
 * and dynamics to one ExpressionReader per staff, and barline and word repetitions to the
 * repetition reader. Attributes become pending clef, key and time instructions that the save
 * methods place into a measure's first or last instruction entries, tracking the active clef, key
 * and rhythm across calls.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.Exceptions;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SolnoLor.MusicalScore.ScoreIO {
  /// <summary>
  /// Calls must come in measure order: each readNextXmlMeasure call consumes the next stored
  /// measure element and relies on state left by earlier calls, such as the divisions value, the
  /// active clefs and key, previousMeasure and the list of pending instructions.
  /// </summary>
  internal class InstrumentReader {
    public readonly Instrument instrument;
    /// <summary>
    /// The measure list is copied into a new List so appendMeasures can extend it without touching
    /// the caller's sequence. ActiveKey starts as a placeholder with zero fifths and mode none,
    /// while activeKeyHasBeenInitialized stays false, so the first key read from the file is still
    /// written into the score even when it also has zero fifths.
    /// </summary>
    internal InstrumentReader(RepetitionInstructionReader repetitionInstructionReader, IEnumerable<IXmlElement> xmlMeasureList, Instrument instrument) {
      this.repetitionInstructionReader = repetitionInstructionReader;
      this.xmlMeasureList = new List<IXmlElement>(xmlMeasureList);
      this.musicSheet = instrument.GetMusicSheet;
      this.instrument = instrument;
      this.ActiveKey = new KeyInstruction(0, KeyEnum.none);
      // Both arrays are indexed by the instrument-local staff number minus one, so staff 1 maps to
      // index 0; their size is taken from the staff count at construction.
      this.activeClefs = new ClefInstruction[instrument.Staves.Count];
      this.activeClefsHaveBeenInitialized = new bool[instrument.Staves.Count];
      for (int i = 0; i < instrument.Staves.Count; i++) {
        this.activeClefsHaveBeenInitialized[i] = false;
      }
      this.createExpressionGenerators(instrument.Staves.Count);
      // One slur reader is shared by every voice generator this reader creates.
      this.slurReader = MusicSymbolModuleFactory.createSlurReader(musicSheet);
    }

    /// <summary>
    /// Appended measures are read by later readNextXmlMeasure calls, because the read position is
    /// an index into this same list. The end-of-part handling in readNextXmlMeasure is keyed to the
    /// list's last index at the moment a measure is read.
    /// </summary>
    public void appendMeasures(IEnumerable<IXmlElement> xmlMeasureList) {
      this.xmlMeasureList.AddRange(xmlMeasureList);
    }

    /// <summary>
    /// Key currently in force; replaced in saveAbstractInstructionList and passed to the chord
    /// symbol reader when a harmony element is read.
    /// </summary>
    public KeyInstruction ActiveKey {
      get;
      private set;
    }

    /// <summary>
    /// Reset to zero at the start of each measure and passed by reference to every
    /// VoiceGenerator.read call of that measure, so after a measure it holds whatever value the
    /// voice generators left in it.
    /// </summary>
    public Fraction MaxTieNoteFraction {
      get {
        return maxTieNoteFraction;
      }
    }

    /// <summary>
    /// Keyed by the XML voice number alone, not by staff, so a voice number reused on a second
    /// staff of the same instrument maps to the same generator.
    /// </summary>
    Dictionary<int, VoiceGenerator> voiceGeneratorsDict = new Dictionary<int, VoiceGenerator>();
    /// <summary>
    /// First generator created for each staff; later voices on that staff are built with this
    /// generator's voice passed to their constructor.
    /// </summary>
    Dictionary<Staff, VoiceGenerator> staffMainVoiceGeneratorDict = new Dictionary<Staff, VoiceGenerator>();

    /// <summary>
    /// Divisions per quarter note; zero means not yet known and triggers the lookup at the start of
    /// readNextXmlMeasure. Durations become whole-note fractions as duration / (4 * divisions).
    /// </summary>
    int divisions = 0;
    /// <summary>
    /// Position in xmlMeasureList of the next measure to read; advanced at the end of every
    /// readNextXmlMeasure call, including calls whose measure raised a logged error.
    /// </summary>
    int currentXmlMeasureIndex = 0;
    /// <summary>
    /// Set once the first key instruction has been written; while it is false,
    /// saveAbstractInstructionList writes any key it meets and the last measure adds a default key.
    /// </summary>
    bool activeKeyHasBeenInitialized = false;

    /// <summary>
    /// May be null, in which case repetition handling for measures, directions and barlines is
    /// skipped.
    /// </summary>
    private readonly RepetitionInstructionReader repetitionInstructionReader;

    List<IXmlElement> xmlMeasureList;

    readonly MusicSheet musicSheet;
    readonly SlurReader slurReader;

    /// <summary>
    /// Global index of this instrument's first staff in the sheet, recomputed per measure; the
    /// local staff index is added to it to address the per-staff arrays of SourceMeasure.
    /// </summary>
    int inSourceMeasureInstrumentIndex;

    SourceMeasure currentMeasure;
    /// <summary>
    /// Measure read by the previous call; clef changes found at the start of a later measure are
    /// written to its last instruction entries.
    /// </summary>
    SourceMeasure previousMeasure;
    Staff currentStaff;
    /// <summary>
    /// Staff entry of the last note read; saveAbstractInstructionList may attach a mid-measure clef
    /// to it while it holds no notes.
    /// </summary>
    SourceStaffEntry currentStaffEntry;

    /// <summary>
    /// Clef last written per staff; pending clefs are compared with it so repeated clefs are
    /// dropped instead of written again.
    /// </summary>
    ClefInstruction[] activeClefs;
    /// <summary>
    /// True once a clef for the staff has been placed in the first instruction entries; staves
    /// still false when the last measure is read get a default treble clef.
    /// </summary>
    bool[] activeClefsHaveBeenInitialized;

    Fraction maxTieNoteFraction;

    /// <summary>
    /// Chord symbol from a harmony element, held until the next note and then attached to that
    /// note's staff entry; a second harmony element before any note replaces it.
    /// </summary>
    ChordSymbolContainer openChordSymbolContainer = null;

    /// <summary>
    /// One reader per staff, index = staff number minus one.
    /// </summary>
    ExpressionReader[] expressionReaders;

    /// <summary>
    /// Generator for the note being read; kept across notes so a chord note without a voice element
    /// continues the previous note's voice.
    /// </summary>
    VoiceGenerator currentVoiceGenerator;

    //the earliest abstract instructions will be at the lowest position of the list
    List<KeyValuePairClass<int, AbstractNotationInstruction>> abstractInstructions = new List<KeyValuePairClass<int, AbstractNotationInstruction>>();

    /// <summary>
    /// Time signature in force; set from rhythm instructions, copied to the sheet's playback
    /// setting on every note, and used to scale the beat position of directions.
    /// </summary>
    public RhythmInstruction ActiveRhythm {
      get;
      set;
    }

    /// <summary>
    /// Reads the next stored measure into currentMeasure and returns true, or returns false without
    /// side effects once all measures have been read. measureStartAbsoluteTimestamp is only passed
    /// on to the voice generators, while positions inside the measure start at zero. Errors inside
    /// the measure are logged and queued as sheet errors and true is still returned, except when
    /// the divisions check sets measurePartMissingWarning, which leads to a
    /// MusicSheetReadingException.
    /// </summary>
    public bool readNextXmlMeasure(SourceMeasure currentMeasure, Fraction measureStartAbsoluteTimestamp, bool guitarPro) {
      if (currentXmlMeasureIndex >= xmlMeasureList.Count) {
        return false;
      }
      this.currentMeasure = currentMeasure;

      inSourceMeasureInstrumentIndex = musicSheet.getGlobalStaffIndexOfFirstStaff(this.instrument);
      if (repetitionInstructionReader != null) {
        // Lets the repetition reader associate what it finds with this measure and its index
        // before any barline or direction of the measure is handled.
        repetitionInstructionReader.prepareReadingMeasure(currentMeasure, currentXmlMeasureIndex);
      }
      // measureStartTimestamp is the running write position inside the measure;
      // currentNoteTimestamp is the start of the last note that was neither grace nor chord. Both
      // start at zero for every measure.
      Fraction measureStartTimestamp = new Fraction(0, 1, 0, true);
      Fraction currentNoteTimestamp = new Fraction(0, 1, 0, true);
      bool measurePartMissingWarning = false;
      maxTieNoteFraction = new Fraction(0, 1, 0, true);
      // Carried from note to note so that a chord note following a grace note is also treated as
      // grace.
      bool previousNoteGrace = false;
      MethodBase method = MethodBase.GetCurrentMethod();
      try {
        IXmlElement[] childNodes = this.xmlMeasureList[this.currentXmlMeasureIndex].elements().ToArray<IXmlElement>();
        // Divisions are looked up only while no value is known; this search looks at the first
        // attributes element of the measure only, and later attributes elements update the value
        // inside the loop below.
        if (this.divisions == 0) {
          IXmlElement divisionsNode = null;
          try {
            foreach (IXmlElement node in childNodes) {
              if (node.Name == "attributes") {
                divisionsNode = node.element("divisions");
                break;
              }
            }
          } catch (System.Exception e) {
            Logger.DefaultLogger.logError(LogLevel.DEBUG, method.DeclaringType.Name + ": " + method.Name, "Trying to find divisions in measure", e);
          }
          if (divisionsNode != null) {
            try {
              this.divisions = divisionsNode.Value.toInteger();
            } catch (System.Exception divEx) {
              string msg = TextTranslation.translateText("ReaderErrorMessages/DivisionError", "Invalid divisions value at Instrument: ");
              Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, divEx);
              // Try to read the divisions from the note-type
              this.divisions = this.readDivisionsFromNotes();
              // The value derived from the notes is used and recorded as a sheet error naming the
              // instrument.
              if (this.divisions > 0) {
                this.musicSheet.SheetErrors.Errors.Add(msg + this.instrument.Name);
              } else {
                measurePartMissingWarning = true;
                throw new MusicSheetReadingException(msg + this.instrument.Name);
              }
            }
          } else {
            //no divisions found!!
            this.divisions = this.readDivisionsFromNotes();
            // With no divisions element in the first attributes, divisions come from the notes; if
            // readDivisionsFromNotes throws, the exception reaches the outer catch with
            // measurePartMissingWarning still false and is only logged there.
            if (this.divisions == 0) {
              string msg = TextTranslation.translateText("ReaderErrorMessages/DivisionError", "No divisions found at Instrument: ");
              measurePartMissingWarning = true;
              throw new MusicSheetReadingException(msg + this.instrument.Name);
            }
          }
        }

        // Children are handled strictly in document order, since forward and backup move the
        // shared write position, and attributes, harmony and direction elements act on the notes
        // that follow them.
        foreach (IXmlElement node in childNodes) {
          if (node.Name == "note") {
            // check if note is a cue-note or commentary
            if (node.HasAttributes) {
              // A note carrying both print-object and print-spacing attributes is skipped
              // entirely, whatever their values, so it neither advances the write position nor
              // creates entries.
              if (node.attribute("print-object") != null && node.attribute("print-spacing") != null) {
                continue;
              }
            }
            int staffNumber = 1;
            // The staff element is only read when the instrument has more than one staff. A staff
            // number outside 1 to Staves.Count makes the indexer below throw, which the outer
            // catch logs, abandoning the rest of the measure.
            if (this.instrument.Staves.Count > 1) {
              try {
                if (node.element("staff") != null) {
                  staffNumber = node.element("staff").Value.toInteger();
                }
              } catch (System.Exception e) {
                Logger.DefaultLogger.logError(LogLevel.DEBUG, method.DeclaringType.Name + ": " + method.Name, e);
              }
            }

            currentStaff = this.instrument.Staves[staffNumber - 1];

            // A chord element marks a note that shares the start time of the previous note.
            bool chord = node.element("chord") != null;

            if (node.element("voice") != null) {
              int voiceNum = node.element("voice").Value.toInteger();

              currentVoiceGenerator = this.getOrCreateVoiceGenerator(voiceNum, staffNumber - 1);
            } else {
              // Without a voice element a non-chord note goes to voice 1 on its staff; a chord
              // note keeps the previous note's generator unless there is none yet.
              if (!chord || this.currentVoiceGenerator == null) {
                //create the main voice 
                currentVoiceGenerator = this.getOrCreateVoiceGenerator(1, staffNumber - 1);
              }
            }

            int duration = 0;
            Fraction noteDurationFraction = new Fraction(0, 1, 0, true);

            bool wholeMeasureRest = false;
            // Example with divisions 24: a duration of 12 gives 12 / 96 = 1/8. A note without a
            // duration element keeps duration 0 and a zero fraction, and is then treated as grace
            // below.
            if (node.element("duration") != null) {
              try {
                duration = node.element("duration").Value.toInteger();
                noteDurationFraction = new Fraction(duration, 4 * this.divisions, 0, true);

                // if duration = 0 (no duration given) -> use duration of <type> node instead
                if (duration == 0) {
                  // A duration element of 0 falls back to the note type, converted by the current
                  // voice generator.
                  noteDurationFraction = this.getNoteDurationFromTypeNode(node);
                }
                if (node.element("time-modification") != null) {
                  // tuplet duration
                  noteDurationFraction = this.getNoteDurationForTuplet(node);
                  // With a time-modification the tuplet value is what the write position advances
                  // by; wholeMeasureRest then makes the read below receive duration / (4 *
                  // divisions) again instead.
                  wholeMeasureRest = true;
                }
              } catch (System.Exception e) {
                string msg = TextTranslation.translateText("ReaderErrorMessages/NoteDurationError", "Invalid Note Duration.");
                musicSheet.SheetErrors.addErrorMessageInTempList(msg);
                Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
                // A duration that fails to parse drops the note: it gets no voice entry and the
                // write position does not move.
                continue;
              }
            }

            bool rest = (node.element("rest") != null);

            // Grace status comes from a grace element, from a zero or absent duration, or from
            // being a chord note directly after a grace note.
            bool isGraceNote = (node.element("grace") != null) || (duration == 0) || (previousNoteGrace && chord);
            bool isGraceNoteStealTimePrevious = false;

            IXmlElement graceNode = node.element("grace");
            // Only slash="yes" on the grace element sets isGraceNoteStealTimePrevious, which is
            // passed to the new voice entry.
            if (graceNode != null && graceNode.attributes().Any()) {
              if (graceNode.attribute("slash") != null) {
                string slash = graceNode.attribute("slash").Value;
                if (slash == "yes") {
                  isGraceNoteStealTimePrevious = true;
                }
              }
            }

            bool isCueNote = false;
            // Cue status comes from a cue element or from a type element whose size attribute is
            // "cue".
            IXmlElement cueNode = node.element("cue");
            if (cueNode != null) {
              isCueNote = true;
            }

            IXmlElement noteTypeNode = node.element("type");
            if (noteTypeNode != null) {
              IXmlAttribute type = noteTypeNode.attribute("size");

              if (type != null && type != null) {
                if (type.Value == "cue") {
                  isCueNote = true;
                }
              }
            }

            StemEnum stemEnum = StemEnum.StemUndefined;
            PSColor? graphicalStemColor = null;
            IXmlElement stemElement = node.element("stem");
            if (stemElement != null) {
              // Unknown stem values fall back to StemUndefined, the same value a note without a
              // stem element gets.
              switch (stemElement.Value) {
                case "down":
                  stemEnum = StemEnum.StemDown;
                  break;
                case "up":
                  stemEnum = StemEnum.StemUp;
                  break;
                case "double":
                  stemEnum = StemEnum.StemDouble;
                  break;
                case "none":
                  stemEnum = StemEnum.StemNone;
                  break;
                default:
                  stemEnum = StemEnum.StemUndefined;
                  break;
              }
              var colorAttribute = stemElement.attribute("color");
              if (colorAttribute != null) {
                graphicalStemColor = parseXmlColor(colorAttribute.Value);
              }
            }
            PSColor? graphicalNoteheadColor = null;
            IXmlElement noteheadElement = node.element("notehead");
            if (noteheadElement != null) {
              var colorAttribute = noteheadElement.attribute("color");
              if (colorAttribute != null) {
                graphicalNoteheadColor = parseXmlColor(colorAttribute.Value);
              }
            }
            PSColor? graphicalColor = null;
            // A color attribute on the note itself supplies the stem and notehead colors only
            // where their own elements gave none.
            IXmlAttribute colorAttr = node.attribute("color");
            if (colorAttr != null) {
              graphicalColor = parseXmlColor(colorAttr.Value);
              if (!graphicalNoteheadColor.HasValue) {
                graphicalNoteheadColor = graphicalColor;
              }
              if (!graphicalStemColor.HasValue) {
                graphicalStemColor = graphicalColor;
              }
            }

            // Non-chord notes start at the write position, chord notes where the previous
            // non-grace, non-chord note started. Example with divisions 1: a quarter note at 0
            // moves the write position to 1/4, and a following chord note is still placed at 0.
            Fraction timestamp = Fraction.createFromFraction(measureStartTimestamp);
            if (chord) {
              timestamp = Fraction.createFromFraction(currentNoteTimestamp);
            }

            // Staff entries are looked up per timestamp and staff, so notes of different voices
            // starting together land in one entry.
            currentStaffEntry = this.currentMeasure.findOrCreateStaffEntry(timestamp, currentStaff);
            // A chord note joins the previous voice entry of its generator; any other note, or a
            // generator with no entry yet, opens a new one.
            if (!currentVoiceGenerator.hasVoiceEntry() || !chord) {
              currentVoiceGenerator.createVoiceEntry(timestamp, currentStaffEntry, isGraceNote, isGraceNoteStealTimePrevious);
            }

            // Grace and chord notes do not advance time. currentNoteTimestamp is set before the
            // advance, so it records this note's start.
            if (!isGraceNote && !chord) {
              currentNoteTimestamp = Fraction.createFromFraction(measureStartTimestamp);
              measureStartTimestamp.add(Fraction.createFromFraction(noteDurationFraction));
            }

            if (chord) {
              // A chord note can reuse an entry that belongs to a different staff; the voice
              // generator then returns the entry to use, given the staff's global index.
              if (currentStaffEntry != null && currentStaffEntry.ParentStaff != currentStaff) {
                currentStaffEntry = currentVoiceGenerator.checkForStaffEntryLink(inSourceMeasureInstrumentIndex + staffNumber - 1, currentStaff, currentStaffEntry,
                currentMeasure);
              }
            }
            // A staff entry at timestamp zero with no notes yet; passed as beginOfMeasure so that
            // pending clefs go to the measure's first instruction entries instead of onto this
            // entry.
            bool isTextNote = (currentStaffEntry != null && currentStaffEntry.Timestamp != null &&
                               currentStaffEntry.Timestamp == new Fraction(0, 1, 0, true) && !currentStaffEntry.hasNotes());

            // Pending instructions are flushed before every note, so a clef from an attributes
            // element between notes is placed before the note that follows it.
            saveAbstractInstructionList(this.instrument.Staves.Count, isTextNote);

            // The held chord symbol belongs to the first note after the harmony element and is
            // cleared once attached.
            if (openChordSymbolContainer != null) {
              currentStaffEntry.ChordContainer = openChordSymbolContainer;
              openChordSymbolContainer = null;
            }

            if (ActiveRhythm != null) {
              musicSheet.SheetPlaybackSetting.Rhythm = ActiveRhythm.Rhythm;
            }
            if (wholeMeasureRest) {
              noteDurationFraction = new Fraction(duration, 4 * this.divisions, 0, true);
            }
            // maxTieNoteFraction is passed by reference, so the generator can update the
            // per-measure value shared by all voices.
            this.currentVoiceGenerator.read(node, noteDurationFraction, rest, isCueNote, currentStaffEntry, currentMeasure, measureStartAbsoluteTimestamp,
                                  ref this.maxTieNoteFraction, chord, guitarPro, stemEnum, graphicalStemColor, graphicalNoteheadColor);

            // Dynamics inside a note's notations element are read by the expression reader of the
            // note's staff and anchored at currentNoteTimestamp, not at the write position.
            var notationsNode = node.element("notations");
            if (notationsNode != null && notationsNode.element("dynamics") != null) {
              ExpressionReader expressionReader = this.expressionReaders[this.readExpressionStaffNumber(node) - 1];
              if (expressionReader != null) {
                expressionReader.readExpressionParameters(node, instrument, divisions, measureStartTimestamp,
                                                          currentNoteTimestamp, currentMeasure.MeasureNumber, false);
                expressionReader.read(node, currentMeasure, currentNoteTimestamp);
              }
            }
            previousNoteGrace = isGraceNote;


          } else if (node.Name == "attributes") {
            try {
              // get measure divisions
              IXmlElement divisionsNode = node.element("divisions");
              if (divisionsNode != null) {
                // A later attributes element can change divisions for the following notes; a value
                // that fails to parse is only logged and the old value stays.
                this.divisions = divisionsNode.Value.toInteger();
              }
            } catch (System.Exception divEx) {
              Logger.DefaultLogger.logError(LogLevel.DEBUG, method.DeclaringType.Name + ": " + method.Name, divEx);
            }

            // Clef, key and time children are only queued here; they are placed by the save calls
            // below or before the next note.
            this.addAbstractInstruction(node, guitarPro);

            // The queue is flushed with beginOfMeasure true only while the write position is zero
            // and the attributes element comes before the first note, follows a backup, or the
            // measure has no notes.
            if (measureStartTimestamp == new Fraction(0, 1, 0, true) && isAttributesNodeAtBeginOfMeasure(this.xmlMeasureList[this.currentXmlMeasureIndex], node)) {
              //only save the instruction if there hasnt been a previous instruction
              this.saveAbstractInstructionList(this.instrument.Staves.Count, true);
            }
            // An attributes element with no note after it sends changed clefs to the measure's
            // last instruction entries.
            if (isAttributesNodeAtEndOfMeasure(this.xmlMeasureList[this.currentXmlMeasureIndex], node)) {
              //only save the instruction if there hasnt been a previous instruction
              this.saveClefInstructionAtEndOfMeasure();
            }

          } else if (node.Name == "forward") {
            // Forward moves the write position without creating entries; a missing or unparsable
            // duration throws to the outer catch.
            int forwardDivisions = node.element("duration").Value.toInteger();
            measureStartTimestamp.add(new Fraction(forwardDivisions, 4 * this.divisions, 0, true));
          } else if (node.Name == "backup") {
            // Backup moves both positions back, each clamped at zero. Example with divisions 2:
            // after four quarter notes the write position is 8 / 8 = 1, and a backup of 8 returns
            // it to 0 for the next voice.
            int backupDivisions = node.element("duration").Value.toInteger();
            measureStartTimestamp.sub(new Fraction(backupDivisions, 4 * this.divisions, 0, true));
            if (measureStartTimestamp.isNegative()) {
              measureStartTimestamp = new Fraction(0, 1, 0, true);
            }
            currentNoteTimestamp.sub(new Fraction(backupDivisions, 4 * this.divisions, 0, true));
            if (currentNoteTimestamp.isNegative()) {
              currentNoteTimestamp = new Fraction(0, 1, 0, true);
            }
          } else if (node.Name == "direction") {
            // Beat position of the direction: the write position capped at 1, divided by the time
            // signature's value when one is active. In 3/4, a position of 1/2 gives 0.5 / 0.75,
            // about 0.67; with no active rhythm the capped position is used as is.
            float beat = Math.Min(1.0f, measureStartTimestamp.RealValue);
            if (this.ActiveRhythm != null && this.ActiveRhythm.Rhythm != null) {
              beat /= this.ActiveRhythm.Rhythm.RealValue;
            }

            IXmlElement directionType = node.element("direction-type");

            bool wordRepetition = false;
            // read words "D.C." "D.S." "Fine" ...
            if (this.repetitionInstructionReader != null && directionType != null) {
              // When the repetition reader reports that it handled the direction, no expression is
              // read from it.
              wordRepetition =
                  this.repetitionInstructionReader.handleRepetitionInstructionsFromWordsOrSymbols(directionType,
                                                                                                  beat);
            }

            // read expressions (staff minus)
            if (!wordRepetition) {

              // Falls back to the first staff's reader when the staff number is beyond the
              // instrument's staves.
              ExpressionReader expressionReader = this.expressionReaders[0];
              int directionStaffNumber = this.readExpressionStaffNumber(node) - 1;
              if (directionStaffNumber < expressionReaders.Length) {
                expressionReader = expressionReaders[directionStaffNumber];
              }
              if (expressionReader != null) {
                // Octave shifts are anchored at the start of the last note and other directions at
                // the write position; the last readExpressionParameters argument is true only for
                // octave shifts.
                if (directionType != null && directionType.element("octave-shift") != null) {

                  expressionReader.readExpressionParameters(node, instrument, divisions, measureStartTimestamp,
                                                            currentNoteTimestamp, this.currentMeasure.MeasureNumber,
                                                            true);
                  expressionReader.addOctaveShift(node, currentMeasure, Fraction.createFromFraction(currentNoteTimestamp));
                } else {
                  expressionReader.readExpressionParameters(node, instrument, divisions, measureStartTimestamp,
                                                            currentNoteTimestamp, this.currentMeasure.MeasureNumber,
                                                            false);
                  expressionReader.read(node, currentMeasure, measureStartTimestamp);
                }
              }
            }
          } else if (node.Name == "barline") {
            // Barlines are only examined for repetitions; a barline that ends the piece also
            // forces a system break after the measure.
            if (this.repetitionInstructionReader != null) {
              bool endsPiece = false;
              this.repetitionInstructionReader.handleLineRepetitionInstructions(node, out endsPiece);
              if (endsPiece) {
                this.currentMeasure.BreakSystemAfter = true;
                this.currentMeasure.EndsPiece = true;
              }
            }
          } else if (node.Name == "sound") {

          } else if (node.Name == "harmony") {

            // The chord symbol is read against the key active at this point and waits in
            // openChordSymbolContainer for the next note.
            openChordSymbolContainer = ChordSymbolReader.readChordSymbol(node, musicSheet, ActiveKey);
          }
        }
        // check for instructions at the end of the last xml measure whose abstractNotationInstructions have already been saved
        if (currentXmlMeasureIndex == xmlMeasureList.Count - 1) {
          // check if there are any clefs to set beginning in an empty measure
          for (int i = 0; i < this.instrument.Staves.Count; i++) {
            // Any staff that never got a clef receives a default treble clef in the sheet's first
            // measure; the index passed is the global staff index.
            if (!this.activeClefsHaveBeenInitialized[i]) {
              this.createDefaultClefInstruction(this.musicSheet.getGlobalStaffIndexOfFirstStaff(this.instrument) + i);
            }
          }

          // A part without any key gets a default key of zero fifths, major.
          if (!this.activeKeyHasBeenInitialized) {
            this.createDefaultKeyInstruction();
          }
          // open expressions may have no stop element inside XML
          for (int i = 0; i < this.expressionReaders.Length; i++) {
            ExpressionReader expressionReader = this.expressionReaders[i];
            if (expressionReader != null) {
              // Closes expressions still open at the end of the part, using the final write
              // position.
              expressionReader.checkForOpenExpressions(currentMeasure, measureStartTimestamp);
            }
          }
        }
        // Every generator is finalized after every measure, including generators whose voices had
        // no notes in this measure.
        foreach (VoiceGenerator currentVoiceGen in this.voiceGeneratorsDict.Values) {
          currentVoiceGen.finalizeReadingMeasure();
        }
      } catch (System.Exception e) {
        // Only failures raised after setting measurePartMissingWarning are rethrown; any other
        // exception is logged and queued as a sheet error, and the partly read measure is kept.
        if (measurePartMissingWarning) {
          throw new MusicSheetReadingException(e.Message, e);
        } else {
          string msg = TextTranslation.translateText("ReaderErrorMessages/MeasureError", "Error while reading Measure.");
          musicSheet.SheetErrors.addErrorMessageInTempList(msg);
          Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
        }
      }
      // Advancing even after a logged error means a failed measure is skipped, not retried.
      previousMeasure = currentMeasure;
      currentXmlMeasureIndex++;
      return true;
    }

    /// <summary>
    /// Expects a leading character plus six or eight hex digits; the first character is skipped
    /// without being checked. Eight digits put alpha first: "#80FF0000" gives alpha 128, red 255,
    /// green and blue 0, while six digits give alpha 255. Any other length returns null.
    /// </summary>
    public PSColor? parseXmlColor(string xmlString) {
      // expecting format '#RRGGBB' or '#AARRGGBB'
      if (xmlString.Length != 7 && xmlString.Length != 9) {
        return null;
      }
      int startIndex = 1;
      byte[] rgb_parsed = new byte[3];
      byte alpha = 255;
      if (xmlString.Length == 9) {
        // byte.TryParse sets its output to 0 on failure, so an invalid pair yields 0 for that
        // channel, alpha included, rather than an error.
        byte.TryParse(xmlString.Substring(startIndex, 2), System.Globalization.NumberStyles.HexNumber, null, out alpha);
        startIndex += 2;
      }
      for (int i = 0; i < 3; i++) {
        byte.TryParse(xmlString.Substring(startIndex, 2), System.Globalization.NumberStyles.HexNumber, null, out rgb_parsed[i]);
        startIndex += 2;
      }
      return new PSColor(alpha, rgb_parsed[0], rgb_parsed[1], rgb_parsed[2]);
    }

    /// <summary>
    /// Runs checkOpenTies on each voice generator of the instrument, in dictionary order.
    /// </summary>
    public void doCalculationsAfterDurationHasBeenSet() {
      for (int i = 0; i < voiceGeneratorsDict.Count; i++) {
        KeyValuePair<int, VoiceGenerator> pair = voiceGeneratorsDict.ElementAt(i);
        VoiceGenerator voiceGen = pair.Value;
        voiceGen.checkOpenTies();
      }
    }

    /// <summary>
    /// A known voice number returns its generator and adds its voice to this staff if missing; an
    /// unknown voice on a staff that already has a main generator gets a new generator built with
    /// that main voice; otherwise the new generator becomes the staff's main one. Example on two
    /// staves: voice 1 on staff 1 becomes main there, voice 2 on staff 1 is built with voice 1's
    /// voice, voice 5 on staff 2 becomes staff 2's main.
    /// </summary>
    private VoiceGenerator getOrCreateVoiceGenerator(int voiceId, int staffId) {
      VoiceGenerator voiceGenerator;
      Staff staff = this.instrument.Staves[staffId];
      // voice generator for the voice id already exists
      if (this.voiceGeneratorsDict.ContainsKey(voiceId)) {
        voiceGenerator = this.voiceGeneratorsDict[voiceId];

        // enure the voice is linked with the staff
        if (!staff.Voices.Contains(voiceGenerator.GetVoice)) {
          staff.Voices.Add(voiceGenerator.GetVoice);
        }
        return voiceGenerator;
      }
      // a voice generator with a different id for the staff already exists
      if (this.staffMainVoiceGeneratorDict.ContainsKey(staff)) {
        VoiceGenerator mainVoiceGenerator = this.staffMainVoiceGeneratorDict[staff];
        // create a voice generator that takes its voice entries from the main voice generator
        voiceGenerator = new VoiceGenerator(staff, voiceId, this.slurReader, mainVoiceGenerator.GetVoice);
        voiceGeneratorsDict.Add(voiceId, voiceGenerator);
        return voiceGenerator;
      }
      // create a new VoiceGenerator which gets registered
      voiceGenerator = new VoiceGenerator(staff, voiceId, slurReader, null);
      voiceGeneratorsDict.Add(voiceId, voiceGenerator);
      staffMainVoiceGeneratorDict.Add(staff, voiceGenerator);
      return voiceGenerator;
    }

    private void createExpressionGenerators(int numberOfStaves) {
      this.expressionReaders = new ExpressionReader[numberOfStaves];
      for (int i = 0; i < numberOfStaves; i++) {
        // Reader i is created for staff number i + 1.
        this.expressionReaders[i] = MusicSymbolModuleFactory.createExpressionGenerator(musicSheet, instrument, i + 1);
      }
    }

    private void createDefaultClefInstruction(int staffIndex) {
      SourceMeasure beginOfInstrumentMeasure;
      if (this.musicSheet.SourceMeasures.Count > 0) {
        beginOfInstrumentMeasure = this.musicSheet.SourceMeasures[0];
      } else {
        beginOfInstrumentMeasure = this.currentMeasure;
      }
      ClefInstruction clefInstruction = new ClefInstruction(ClefEnum.G, 0, 2);

      SourceStaffEntry sourceStaffEntry;

      if (beginOfInstrumentMeasure.FirstInstructionsStaffEntries[staffIndex] == null) {
        sourceStaffEntry = new SourceStaffEntry(null, null);
        beginOfInstrumentMeasure.FirstInstructionsStaffEntries[staffIndex] = sourceStaffEntry;
      } else {
        sourceStaffEntry = beginOfInstrumentMeasure.FirstInstructionsStaffEntries[staffIndex];
        sourceStaffEntry.removeFirstInstructionOfType<ClefInstruction>();
      }
      clefInstruction.Parent = sourceStaffEntry;
      sourceStaffEntry.Instructions.Insert(0, clefInstruction);
    } //createDefaultClefInstruction

    /// <summary>
    /// Writes zero fifths, major, into the first instruction entry of every staff of the instrument
    /// in the sheet's first measure, or the current one if none exists, replacing any key and
    /// keeping a leading clef in front of it.
    /// </summary>
    private void createDefaultKeyInstruction() {
      SourceMeasure beginOfInstrumentMeasure;
      if (this.musicSheet.SourceMeasures.Count > 0) {
        beginOfInstrumentMeasure = this.musicSheet.SourceMeasures[0];
      } else {
        beginOfInstrumentMeasure = this.currentMeasure;
      }
      KeyInstruction keyInstruction = new KeyInstruction(0, KeyEnum.major);
      for (int i = this.inSourceMeasureInstrumentIndex; i < this.inSourceMeasureInstrumentIndex + this.instrument.Staves.Count; i++) {
        if (beginOfInstrumentMeasure.FirstInstructionsStaffEntries[i] == null) {
          SourceStaffEntry sourceStaffEntry = new SourceStaffEntry(null, null);
          beginOfInstrumentMeasure.FirstInstructionsStaffEntries[i] = sourceStaffEntry;
          keyInstruction.Parent = sourceStaffEntry;
          sourceStaffEntry.Instructions.Add(keyInstruction);
        } else {
          SourceStaffEntry sourceStaffEntry = beginOfInstrumentMeasure.FirstInstructionsStaffEntries[i];
          keyInstruction.Parent = sourceStaffEntry;
          sourceStaffEntry.removeFirstInstructionOfType<KeyInstruction>();
          //insert key after clef but before everything else
          if (sourceStaffEntry.Instructions[0] is ClefInstruction) {
            sourceStaffEntry.Instructions.Insert(1, keyInstruction);
          } else {
            sourceStaffEntry.Instructions.Insert(0, keyInstruction);
          }
        }
      }
    } //createDefaultKeyInstruction

    /// <summary>
    /// Checks if the attributes node is at the beginning of the node list (i.e. measure) 
    /// </summary>
    /// <param name="parentNode"></param>
    /// <param name="attributesNode"></param>
    /// <returns></returns>
    private bool isAttributesNodeAtBeginOfMeasure(IXmlElement parentNode, IXmlElement attributesNode) {
      IXmlElement[] instrumentMeasureNodes = parentNode.elements().ToArray();
      // If the node is not found among the children, its index stays 0.
      int iAttributesIndex = 0;
      for (int i = 0; i < instrumentMeasureNodes.Length; i++) {
        if (instrumentMeasureNodes[i] == attributesNode) {
          iAttributesIndex = i;
          break;
        }
      }

      // An attributes element directly after a backup counts as a beginning; the caller also
      // requires the write position to be zero.
      if (iAttributesIndex > 0 && instrumentMeasureNodes[iAttributesIndex - 1].Name == "backup") {
        return true;
      }

      int iFirstNoteIndex = -1;
      for (int i = 0; i < instrumentMeasureNodes.Length; i++) {
        if (instrumentMeasureNodes[i].Name == "note") {
          iFirstNoteIndex = i;
          break;
        }
      }

      // Otherwise it is a beginning when it comes before the first note, or when the measure has
      // no note at all. Example: [attributes, note] gives 0 < 1, true; [note, attributes] gives
      // false.
      if ((iAttributesIndex < iFirstNoteIndex && iFirstNoteIndex > 0) || iFirstNoteIndex < 0) {
        return true;
      }

      return false;
    } //isAttributesNodeAtBeginOfMeasure

    /// <summary>
    /// Checks if the attributes node is at the end of the node list (i.e. measure) 
    /// </summary>
    /// <param name="parentNode"></param>
    /// <param name="attributesNode"></param>
    /// <returns></returns>
    private bool isAttributesNodeAtEndOfMeasure(IXmlElement parentNode, IXmlElement attributesNode) {
      IXmlElement[] instrumentMeasureNodes = parentNode.elements().ToArray();
      int attributesIndex = 0;
      for (int i = 0; i < instrumentMeasureNodes.Length; i++) {
        if (instrumentMeasureNodes[i] == attributesNode) {
          attributesIndex = i;
          break;
        }
      }

      // The search starts at the attributes element itself, so it finds the first note after it,
      // and the index stays 0 when there is none.
      int lastNoteIndex = 0;
      for (int i = attributesIndex; i < instrumentMeasureNodes.Length; i++) {
        if (instrumentMeasureNodes[i].Name == "note") {
          lastNoteIndex = i;
          break;
        }
      }

      // True only when no note follows and the element is not the first child: [note, note,
      // attributes] gives 2 > 0, true; [attributes, note] gives 0 > 1, false; a lone [attributes]
      // gives false.
      if (attributesIndex > lastNoteIndex) {
        return true;
      }

      return false;
    } //isAttributesNodeAtEndOfMeasure

    /// <summary>
    /// Returns the NoteDuration if the xmlNode has no DurationNode but a TypeNode instead, 
    /// otherwise a fraction of zero.
    /// </summary>
    /// <param name="xmlNode"></param>
    /// <returns></returns>
    private Fraction getNoteDurationFromTypeNode(IXmlElement xmlNode) {
      //if there is no DurationNode, try to read DurationNode from TypeNode instead
      if (xmlNode.element("type") != null) {
        // The type name is converted by the current voice generator, so currentVoiceGenerator has
        // to be set before this is called, as it is in the note loop.
        IXmlElement noteTypeNode = xmlNode.element("type");
        if (noteTypeNode != null) {
          string noteType = noteTypeNode.Value;
          return this.currentVoiceGenerator.getNoteDurationFromType(noteType);
        }
      }
      // Without a type element the result is zero; the 4 * divisions denominator does not change
      // that.
      return new Fraction(0, 4 * this.divisions, 0, true);
    } //getNoteDurationFromTypeNode


    /// <summary>
    /// Parses one attributes element into pending clef, key and rhythm instructions, each paired
    /// with a 1-based staff number; nothing is placed in the score here.
    /// </summary>
    private void addAbstractInstruction(IXmlElement node, bool guitarPro) {
      MethodBase method = MethodBase.GetCurrentMethod();
      // if attribute element only includes the divisions element -> Ignore
      if (node.element("divisions") != null) {
        if (node.elements().Count() == 1) {
          return;
        }
      }
      int transpose = 0;

      //First read transposition!
      IXmlElement transposeNode = node.element("transpose");
      // Transposition is stored in semitones: chromatic -2 with octave-change -1 gives -2 + (-12)
      // = -14. Every attributes element that gets this far sets the value, so one without a
      // transpose child sets it to 0.
      if (transposeNode != null) {
        IXmlElement chromaticNode = transposeNode.element("chromatic");
        if (chromaticNode != null) {
          transpose = chromaticNode.Value.toInteger();
        }

        IXmlElement octaveChangeNode = transposeNode.element("octave-change");
        if (octaveChangeNode != null) {
          transpose += octaveChangeNode.Value.toInteger() * 12;
        }
      }
      this.instrument.SourceGivenTranspose = transpose;

      IXmlElement[] clefs = node.elements("clef").ToArray();

      if (clefs.Length != 0) {
        for (int i = 0, len = clefs.Length; i < len; i++) {
          IXmlElement clefNode = clefs[i];
          ClefEnum clefEnum = ClefEnum.G;
          int line = 2; // begin from the bottom
          int number = 1;
          int nClefOctaveChange = 0;

          IXmlElement clefLineNode = clefNode.element("line");
          if (clefLineNode != null) {
            try {
              line = clefLineNode.Value.toInteger();
            } catch (System.Exception e) {
              string msg = TextTranslation.translateText("ReaderErrorMessages/ClefLineError", "Invalid clef line given -> using default clef line.");
              Logger.DefaultLogger.logError(LogLevel.DEBUG, method.DeclaringType.Name + ": " + method.Name, msg, e);
              musicSheet.SheetErrors.addErrorMessageInTempList(msg);
              line = 2;
            }
          }

          IXmlElement signNode = clefNode.element("sign");
          if (signNode != null) {
            try {
              clefEnum = (ClefEnum)Enum.Parse(typeof(ClefEnum), signNode.Value);
              if (!ClefInstruction.isSupportedClef(clefEnum)) {
                if (clefEnum == ClefEnum.TAB && guitarPro) {
                  nClefOctaveChange = -1;
                }
                string msg = TextTranslation.translateText("ReaderErrorMessages/ClefError", "Unsupported clef found -> using default clef.");
                musicSheet.SheetErrors.addErrorMessageInTempList(msg);
                Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg);
                clefEnum = ClefEnum.G;
                line = 2;
              }
            } catch (System.Exception e) {
              string msg = TextTranslation.translateText("ReaderErrorMessages/ClefError", "Invalid clef found -> using default clef.");
              musicSheet.SheetErrors.addErrorMessageInTempList(msg);
              Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
              clefEnum = ClefEnum.G;
              line = 2;
            }
          }

          IXmlElement clefOctaveNode = clefNode.element("clef-octave-change");
          if (clefOctaveNode != null) {
            try {
              nClefOctaveChange = clefOctaveNode.Value.toInteger();
            } catch (System.Exception e) {
              string msg = TextTranslation.translateText("ReaderErrorMessages/ClefOctaveError", "Invalid clef octave found -> using default clef octave.");
              musicSheet.SheetErrors.addErrorMessageInTempList(msg);
              Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
              nClefOctaveChange = 0;
            }
          }

          // read staff number (only for instruments with multiple staffs e.g. piano)    
          if (clefNode.HasAttributes) {
            // The staff number is read only when the first attribute of the clef is named number;
            // a number attribute in any other position is ignored, leaving staff 1.
            if (clefNode.attributes().First().Name == "number") {
              try {
                number = clefNode.attributes().First().Value.toInteger();
              } catch (System.Exception e) {
                string msg = TextTranslation.translateText("ReaderErrorMessages/ClefError", "Invalid clef found -> using default clef.");
                musicSheet.SheetErrors.addErrorMessageInTempList(msg);
                Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
                number = 1;
              }
            }
          }

          // create a new clef instruction
          ClefInstruction newClefInstruction = new ClefInstruction(clefEnum, nClefOctaveChange, line);

          // The pair's key is the 1-based staff number the clef applies to.
          abstractInstructions.Add(new KeyValuePairClass<int, AbstractNotationInstruction>(number, newClefInstruction));
        }
      }
      if (node.element("key") != null &&
          (int)this.instrument.MidiInstrumentId != (int)MidiInstrument.Percussion) { //No key signature for drums
        short key = 0;

        IXmlElement fifthsNode = node.element("key").element("fifths");
        if (fifthsNode != null) {
          try {
            key = (short)fifthsNode.Value.toInteger();
          } catch (System.Exception e) {
            string msg = TextTranslation.translateText("ReaderErrorMessages/KeyError", "Invalid key found -> set to default.");
            musicSheet.SheetErrors.addErrorMessageInTempList(msg);
            Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
            key = 0;
          }
        }

        // A missing mode gives KeyEnum.none and an unparsable one KeyEnum.major; a missing fifths
        // element gives 0.
        KeyEnum keyEnum = KeyEnum.none;
        IXmlElement modeNode = node.element("key");
        if (modeNode != null) {
          modeNode = modeNode.element("mode");
        }
        if (modeNode != null) {
          try {
            keyEnum = (KeyEnum)Enum.Parse(typeof(KeyEnum), modeNode.Value);
          } catch (System.Exception e) {
            string msg = TextTranslation.translateText("ReaderErrorMessages/KeyError", "Invalid key signature mode found -> set to default.");
            musicSheet.SheetErrors.addErrorMessageInTempList(msg);
            Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
            keyEnum = KeyEnum.major;
          }
        }

        KeyInstruction key_instruction = new KeyInstruction(key, keyEnum);
        // Key instructions are queued for staff 1 only; saveAbstractInstructionList places them in
        // every staff of the instrument.
        abstractInstructions.Add(new KeyValuePairClass<int, AbstractNotationInstruction>(1, key_instruction));
      }

      if (node.element("time") != null) {
        RhythmSymbolEnum symbol = RhythmSymbolEnum.NONE;

        IXmlElement timeNode = node.element("time");
        if (timeNode != null) {
          // Only the first attribute of the first time element is checked for a symbol, and only
          // common and cut are recognized.
          if (timeNode.HasAttributes) {
            if (timeNode.attributes().First() != null) {
              var symbolAttribute = timeNode.attributes().First();
              if (symbolAttribute.Name == "symbol") {
                if (symbolAttribute.Value == "common") {
                  symbol = RhythmSymbolEnum.COMMON;
                } else if (symbolAttribute.Value == "cut") {
                  symbol = RhythmSymbolEnum.CUT;
                }
              }
            }
          }
        }
        int numerator = 0;
        int denominator = 0;
        // senza-misura is looked for in the first time element, while beats and beat-type come
        // from the last one.
        bool isSenzaMisura = timeNode != null && timeNode.element("senza-misura") != null;
        IXmlElement finalTimeNode = node.elements("time").ToArray().Last();
        List<IXmlElement> beatsNode = new List<IXmlElement>();
        List<IXmlElement> beatTypeNode =  new List<IXmlElement>();
        beatsNode.AddRange(finalTimeNode.elements("beats"));
        beatTypeNode.AddRange(finalTimeNode.elements("beat-type"));

        if (!isSenzaMisura) {
          try {
            // Matching lists of beats and beat-type children are combined over the largest
            // denominator, after numerators like "3+2" are summed. Example: 3/8 and 2/4 give
            // denominator 8 and numerator 3 + (8 / 4) * 2 = 7, so 7/8.
            if (beatsNode != null && beatsNode.Count > 0 && beatTypeNode != null && beatsNode.Count == beatTypeNode.Count) {
              int len = beatsNode.Count;
              Fraction[] fractions = new Fraction[len];

              // find common denominator
              int commonDenominator = 0;

              for (int i = 0; i < len; i++) {
                string numeratorText = beatsNode[i].Value;
                int currentNumerator = 0;
                int currentDenominator = 0;

                if (numeratorText.IndexOf("+") != -1) {

                  // stuff like "6+5"
                  string[] multipleBeats = numeratorText.Split('+');

                  int lenght = multipleBeats.Length;
                  for (int j = 0; j < lenght; j++) {
                    string singleBeat = multipleBeats[j];
                    currentNumerator += singleBeat.toInteger();
                  }
                } else {
                  currentNumerator = numeratorText.toInteger();
                }
                currentDenominator = beatTypeNode[i].Value.toInteger();

                commonDenominator = Math.Max(commonDenominator, currentDenominator);
                fractions[i] = new Fraction(currentNumerator, currentDenominator, 0, false);
              }
              for (int i = 0; i < len; i++) {
                if (fractions[i].Denominator == commonDenominator) {
                  numerator += fractions[i].Numerator;
                } else {
                  numerator += (commonDenominator / fractions[i].Denominator) * fractions[i].Numerator;
                }
              }
              denominator = commonDenominator;
            } else {
              //no 'time-signature-sets'
              numerator = node.element("time").element("beats").Value.toInteger();
              denominator = node.element("time").element("beat-type").Value.toInteger();
            }
          } catch (System.Exception e) {
            string msg = TextTranslation.translateText("ReaderErrorMessages/RhythmError", "Invalid rhythm found -> set to default.");
            musicSheet.SheetErrors.addErrorMessageInTempList(msg);
            Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
            numerator = 4;
            denominator = 4;
          }
          Fraction fract = new Fraction(numerator, denominator, 0, false);

          // A common or cut symbol is kept only when the signature compares equal to 4/4 or 2/2;
          // otherwise it is reset to NONE.
          if ((symbol != RhythmSymbolEnum.NONE) && (fract != new Fraction(4, 4, 0, true) && fract != new Fraction(2, 2, 0, true))) {
            symbol = RhythmSymbolEnum.NONE;
          }

          RhythmInstruction rhythmInstruction = new RhythmInstruction(fract, symbol);
          abstractInstructions.Add(new KeyValuePairClass<int, AbstractNotationInstruction>(1, rhythmInstruction));
        } else {
          // Senza misura is stored as 4/4 with no symbol.
          RhythmInstruction rhythmInstruction = new RhythmInstruction(new Fraction(4, 4, 0, false), RhythmSymbolEnum.NONE);
          abstractInstructions.Add(new KeyValuePairClass<int, AbstractNotationInstruction>(1, rhythmInstruction));
        } //senzaMisura

      }//time != null
    } //addAbstractInstruction

    /// <summary>
    /// Places pending instructions into staff entries and updates the active clef, key and rhythm.
    /// Iterating from the end lets the loop remove the pair being visited without shifting pairs
    /// not yet visited. Keys and rhythms always leave the list; a clef that fits none of the cases
    /// below stays queued for a later call.
    /// </summary>
    private void saveAbstractInstructionList(int numberOfStaves, bool beginOfMeasure) {
      //This code is to make sure that the clef will be set in the correct measure
      for (int i = this.abstractInstructions.Count - 1; i >= 0; i--) {
        //if there is a clef and previous measure doesnt contain this clef:
        //save it to last measure
        KeyValuePairClass<int, AbstractNotationInstruction> currentInstruction = this.abstractInstructions[i];
        if (currentInstruction.Value is ClefInstruction) {
          ClefInstruction clefInstruction = (ClefInstruction)currentInstruction.Value;
          // In the first XML measure every pending clef is placed; later only one that differs
          // from its staff's active clef under the != comparison, with staff numbers beyond the
          // instrument's staves left aside.
          if (this.currentXmlMeasureIndex == 0 || (currentInstruction.Key <= this.activeClefs.Length && clefInstruction != this.activeClefs[currentInstruction.Key - 1])) {
            // Mid-measure case: the current staff entry belongs to the clef's staff and holds no
            // notes, so the clef is attached to it, replacing any clef it already had.
            if (!beginOfMeasure && this.currentStaffEntry != null && !this.currentStaffEntry.hasNotes() &&
              this.instrument.Staves.IndexOf(this.currentStaffEntry.ParentStaff) == currentInstruction.Key - 1) {
              ClefInstruction clef = clefInstruction;
              clef.Parent = this.currentStaffEntry;
              this.currentStaffEntry.removeFirstInstructionOfType<ClefInstruction>();
              this.currentStaffEntry.Instructions.Add(clef);
              this.activeClefs[currentInstruction.Key - 1] = clefInstruction;
              this.abstractInstructions.Remove(currentInstruction);
            } else if (beginOfMeasure) {
              if (this.currentMeasure != null) {
                ClefInstruction clef = clefInstruction;
                int instrumentStaffIndex = this.inSourceMeasureInstrumentIndex + currentInstruction.Key - 1;
                SourceStaffEntry currentInstructionStaffEntry = this.currentMeasure.FirstInstructionsStaffEntries[instrumentStaffIndex];
                // First XML measure: the clef goes into the measure's first instruction entry,
                // created when missing or inserted in front when that entry does not start with a
                // clef; if it already starts with one, the clef goes into a new last instruction
                // entry of the measure instead.
                if (this.currentXmlMeasureIndex == 0) {
                  if (currentInstructionStaffEntry == null) {
                    SourceStaffEntry firstInstructionsStaffEntry = new SourceStaffEntry(null, null);
                    this.currentMeasure.FirstInstructionsStaffEntries[this.inSourceMeasureInstrumentIndex + currentInstruction.Key - 1]
                      = firstInstructionsStaffEntry;
                    clef.Parent = firstInstructionsStaffEntry;
                    firstInstructionsStaffEntry.Instructions.Add(clef);
                    activeClefsHaveBeenInitialized[currentInstruction.Key - 1] = true;
                  } else if (currentInstructionStaffEntry != null &&
                           !(currentInstructionStaffEntry.Instructions[0] is ClefInstruction)) {
                    clef.Parent = currentInstructionStaffEntry;
                    currentInstructionStaffEntry.removeFirstInstructionOfType<ClefInstruction>();
                    currentInstructionStaffEntry.Instructions.Insert(0, clef);
                    activeClefsHaveBeenInitialized[currentInstruction.Key - 1] = true;
                  } else {
                    SourceStaffEntry firstInstructionsStaffEntry = new SourceStaffEntry(null, null);
                    currentMeasure.LastInstructionsStaffEntries[this.inSourceMeasureInstrumentIndex + currentInstruction.Key - 1]
                      = firstInstructionsStaffEntry;
                    clef.Parent = firstInstructionsStaffEntry;
                    firstInstructionsStaffEntry.Instructions.Add(clef);
                  }
                } else if (!this.activeClefsHaveBeenInitialized[currentInstruction.Key - 1]) {
                  SourceMeasure firstMeasure = this.musicSheet.SourceMeasures[0];
                  SourceStaffEntry currentFirstMeasureStaffEntry;
                  if (firstMeasure.FirstInstructionsStaffEntries[instrumentStaffIndex] == null) {
                    currentFirstMeasureStaffEntry = new SourceStaffEntry(null, null);
                  } else {
                    currentFirstMeasureStaffEntry = firstMeasure.FirstInstructionsStaffEntries[instrumentStaffIndex];
                    currentFirstMeasureStaffEntry.removeFirstInstructionOfType<ClefInstruction>();
                  }
                  clef.Parent = currentFirstMeasureStaffEntry;
                  currentFirstMeasureStaffEntry.Instructions.Insert(0, clef);
                  activeClefsHaveBeenInitialized[currentInstruction.Key - 1] = true;
                } else {
                  SourceStaffEntry lastInstructionStaffEntry = new SourceStaffEntry(null, null);

                  previousMeasure.LastInstructionsStaffEntries[instrumentStaffIndex] = lastInstructionStaffEntry;
                  clef.Parent = lastInstructionStaffEntry;
                  lastInstructionStaffEntry.Instructions.Add(clef);
                }
                // Only clefs that were placed become active and leave the queue.
                activeClefs[currentInstruction.Key - 1] = clefInstruction;
                abstractInstructions.Remove(currentInstruction);
              }
            }
          } else if (currentInstruction.Key <= this.activeClefs.Length &&
                     clefInstruction == this.activeClefs[currentInstruction.Key - 1]) {
            abstractInstructions.Remove(currentInstruction);
          }
        } //currentInstruction.Value is ClefInstruction

        if (currentInstruction.Value is KeyInstruction) {
          KeyInstruction keyInstruction = (KeyInstruction)currentInstruction.Value;
          // Only the fifths value is compared, so once a key has been set, a key that differs only
          // in mode counts as unchanged. The first key of the part is always written: into the
          // sheet's first measure if it arrives after the first XML measure, otherwise into the
          // current one.
          if (ActiveKey == null || ActiveKey.Key != keyInstruction.Key || !this.activeKeyHasBeenInitialized) {
            ActiveKey = keyInstruction;
            abstractInstructions.Remove(currentInstruction);
            SourceMeasure firstInstructionMeasure;
            if (!this.activeKeyHasBeenInitialized) {
              this.activeKeyHasBeenInitialized = true;
              if (currentXmlMeasureIndex > 0) {
                firstInstructionMeasure = this.musicSheet.SourceMeasures[0];
              } else {
                firstInstructionMeasure = currentMeasure;
              }
            } else {
              firstInstructionMeasure = currentMeasure;
            }
            if (firstInstructionMeasure != null) {
              // The key is inserted for every staff of the instrument, after a leading clef if
              // present and first otherwise, creating the staff entry when missing.
              for (int j = this.inSourceMeasureInstrumentIndex; j < this.inSourceMeasureInstrumentIndex + numberOfStaves; j++) {
                KeyInstruction keyClone = keyInstruction;
                SourceStaffEntry firstInstructionStaffEntry;
                if (firstInstructionMeasure.FirstInstructionsStaffEntries[j] == null) {
                  firstInstructionStaffEntry = new SourceStaffEntry(null, null);
                  firstInstructionMeasure.FirstInstructionsStaffEntries[j] = firstInstructionStaffEntry;
                  keyClone.Parent = firstInstructionStaffEntry;
                  firstInstructionStaffEntry.Instructions.Add(keyClone);
                } else {
                  firstInstructionStaffEntry = firstInstructionMeasure.FirstInstructionsStaffEntries[j];
                  keyClone.Parent = firstInstructionStaffEntry;
                  firstInstructionStaffEntry.removeFirstInstructionOfType<KeyInstruction>();
                  if (firstInstructionStaffEntry.Instructions.Count == 0) {
                    firstInstructionStaffEntry.Instructions.Add(keyClone);
                  } else {
                    if (firstInstructionStaffEntry.Instructions[0] is ClefInstruction) {
                      firstInstructionStaffEntry.Instructions.Insert(1, keyClone);
                    } else {
                      firstInstructionStaffEntry.Instructions.Insert(0, keyClone);
                    }
                  }


                }

              }
            }
          } else {
            abstractInstructions.Remove(currentInstruction);
          }
        } //currentInstruction.Value is KeyInstruction

        if (currentInstruction.Value is RhythmInstruction) {
          RhythmInstruction rhythmInstruction = (RhythmInstruction)currentInstruction.Value;
          // A rhythm that differs from the active one under != becomes active and is appended to
          // the current measure's first instruction entry of every staff, replacing an earlier
          // rhythm there.
          if (ActiveRhythm == null || ActiveRhythm != rhythmInstruction) {
            ActiveRhythm = rhythmInstruction;
            abstractInstructions.Remove(currentInstruction);
            if (this.currentMeasure != null) {
              for (int j = this.inSourceMeasureInstrumentIndex; j < this.inSourceMeasureInstrumentIndex + numberOfStaves; j++) {
                RhythmInstruction rhythmClone = rhythmInstruction;
                SourceStaffEntry currentFirstMeasureStaffEntry;
                if (this.currentMeasure.FirstInstructionsStaffEntries[j] == null) {
                  currentFirstMeasureStaffEntry = new SourceStaffEntry(null, null);
                  this.currentMeasure.FirstInstructionsStaffEntries[j] = currentFirstMeasureStaffEntry;
                } else {
                  currentFirstMeasureStaffEntry = this.currentMeasure.FirstInstructionsStaffEntries[j];
                  currentFirstMeasureStaffEntry.removeFirstInstructionOfType<RhythmInstruction>();
                }
                rhythmClone.Parent = currentFirstMeasureStaffEntry;
                currentFirstMeasureStaffEntry.Instructions.Add(rhythmClone);
              }
            }
          } else {
            abstractInstructions.Remove(currentInstruction);
          }
        }//currentInstruction.Value is RhythmInstruction
      }//intructionsList loop
    } //saveAbstractInstructionList

    private void saveClefInstructionAtEndOfMeasure() {
      //This code is to make sure that the clef will be set in the correct measure
      for (int i = this.abstractInstructions.Count - 1; i >= 0; i--) {
        //if there is a clef and previous measure doesnt contain this clef:
        //save it to last measure
        KeyValuePairClass<int, AbstractNotationInstruction> currentInstruction = this.abstractInstructions[i];

        if (currentInstruction.Value is ClefInstruction) {
          ClefInstruction clefInstruction = currentInstruction.Value as ClefInstruction;
          if (activeClefs[currentInstruction.Key - 1] == null ||
              (activeClefs[currentInstruction.Key - 1] != null &&
               (clefInstruction.ClefType != activeClefs[currentInstruction.Key - 1].ClefType ||
                (clefInstruction.ClefType == activeClefs[currentInstruction.Key - 1].ClefType && clefInstruction.Line != activeClefs[currentInstruction.Key - 1].Line)))) {
            SourceStaffEntry firstInstructionsStaffEntry = new SourceStaffEntry(null, null);
            currentMeasure.LastInstructionsStaffEntries[this.inSourceMeasureInstrumentIndex + currentInstruction.Key - 1]
              = firstInstructionsStaffEntry;
            ClefInstruction clef = clefInstruction;
            clef.Parent = firstInstructionsStaffEntry;
            firstInstructionsStaffEntry.Instructions.Add(clef);
            activeClefs[currentInstruction.Key - 1] = clefInstruction;
            abstractInstructions.Remove(currentInstruction);
          }
        }
      }
    }
    /// <summary>
    /// Scales the type-based duration by normal-notes / actual-notes. If the voice generator gives
    /// 1/8 for an eighth, a triplet with actual 3 and normal 2 yields 2/3 * 1/8 = 1/12. Without
    /// both actual-notes and normal-notes the result is zero.
    /// </summary>
    private Fraction getNoteDurationForTuplet(IXmlElement xmlNode) {
      Fraction nFraction = new Fraction(0, 1, 0, true);
      Fraction noteFrac = this.getNoteDurationFromTypeNode(xmlNode);
      if (xmlNode.element("time-modification") != null) {
        IXmlElement tupletNode = xmlNode.element("time-modification");
        if (tupletNode != null) {
          if (tupletNode.element("actual-notes") != null && tupletNode.element("normal-notes") != null) {
            IXmlElement actualNode = tupletNode.element("actual-notes");
                    IXmlElement normalNode = tupletNode.element("normal-notes");
                    if (actualNode != null && normalNode != null) {
              int numerator = actualNode.Value.toInteger();
              int denominator = normalNode.Value.toInteger();

              nFraction = Fraction.multiply(new Fraction(denominator, numerator, 0, true), noteFrac);
            }
          }
        }
      }
      return nFraction;
    } //getNoteDurationForTuplet

    /// <summary>
    /// Returns the 1-based staff from the staff element, or 1 when it is absent or fails to parse;
    /// the failing case also queues a sheet error. The value is not checked against the number of
    /// staves here.
    /// </summary>
    private int readExpressionStaffNumber(IXmlElement xmlNode) {
      int staffNumber = 1;
      if (xmlNode.element("staff") != null) {
          IXmlElement staffNode = xmlNode.element("staff");
          if (staffNode != null) {
              try
              {
                  staffNumber = staffNode.Value.toInteger();
              }
              catch (System.Exception e)
              {
                  string msg = TextTranslation.translateText("ReaderErrorMessages/ExpressionStaffError", "Invalid Expression staff number -> set to default.");
                  musicSheet.SheetErrors.addErrorMessageInTempList(msg);
                  var method = MethodBase.GetCurrentMethod();
                  Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{method.DeclaringType.Name}: {method.Name}", msg, e);
                  staffNumber = 1;
              }
          }
      }
      return staffNumber;
    } //readExpressionStaffNumber

    /// <summary>
    /// Read all measures to find the measures in which divisions appear where possible
    /// Add type.varDivision.division to fraction of note (type:type of note; varDivision:time-modification; division:denominator of fraction)
    /// return this division
    /// </summary>
    private int readDivisionsFromNotes() {
      // Scans measures from the current one onward for a non-tuplet note with both duration and
      // type, deriving divisions per quarter as (duration / 4) times that note value's count per
      // whole note, with integer division. Example: an eighth with duration 12 gives (12 / 4) * 8
      // = 24, while a quarter with duration 2 gives (2 / 4) * 4 = 0 and the search moves on.
      // Running past the last measure throws MusicSheetReadingException.
      int nDivisions = 0;
      int iDiv = currentXmlMeasureIndex;
      bool divisionsFound = false;
      while (!divisionsFound) {
        IXmlElement[] childNodes = this.xmlMeasureList[iDiv].elements().ToArray<IXmlElement>();
        foreach (IXmlElement node in childNodes) {
          if (node.Name == "note") {
            if (node.element("time-modification") == null) {
              if (node.element("duration") != null && node.element("type") != null) {
                IXmlElement durationNode = node.element("duration");
                IXmlElement typeNode = node.element("type");
                if (durationNode != null && typeNode != null) {
                  string sType = typeNode.Value;
                  int nDuration = 0;
                  try {
                    nDuration = durationNode.Value.toInteger();
                  } catch (System.Exception e) {
                    var method = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.DEBUG, method.DeclaringType.Name + ": " + method.Name, e);
                    // A duration that fails to parse moves on to the next note of the same
                    // measure.
                    continue;
                  }
                  switch (sType) {
                    case "1024th":
                      nDivisions = ((nDuration / 4) * 1024);
                      break;
                    case "512th":
                      nDivisions = ((nDuration / 4) * 512);
                      break;
                    case "256th":
                      nDivisions = ((nDuration / 4) * 256);
                      break;
                    case "128th":
                      nDivisions = ((nDuration / 4) * 128);
                      break;
                    case "64th":
                      nDivisions = ((nDuration / 4) * 64);
                      break;
                    case "32nd":
                      nDivisions = ((nDuration / 4) * 32);
                      break;
                    case "16th":
                      nDivisions = ((nDuration / 4) * 16);
                      break;
                    case "eighth":
                      nDivisions = ((nDuration / 4) * 8);
                      break;
                    case "quarter":
                      nDivisions = ((nDuration / 4) * 4);
                      break;
                    case "half":
                      nDivisions = ((nDuration / 4) * 2);
                      break;
                    case "whole":
                      nDivisions = (nDuration / 4);
                      break;
                    case "breve":
                      nDivisions = ((nDuration / 4) / 2);
                      break;
                    case "long":
                      nDivisions = ((nDuration / 4) / 4);
                      break;
                    case "maxima":
                      nDivisions = ((nDuration / 4) / 8);
                      break;
                    // An unknown type name leaves nDivisions at zero, so the note is passed over.
                    default:
                      break;
                  }
                  if (nDivisions > 0) {
                    divisionsFound = true;
                    // This break leaves the foreach loop; the breaks inside the switch only leave
                    // the switch.
                    break; //break foreach loop
                  } //if nDivisions
                } //durationNode, typeNode
              } //durationNode, typeNode
            } //timeModificationNode
          } //node 'note'
        } //for loop node
        // A measure with no usable note moves the search to the next measure.
        if (nDivisions == 0) { //no divisions found in measure
          iDiv++;
          //limit: next measure must not be more than number of measures
          if (iDiv == xmlMeasureList.Count) {
            string sWarning = TextTranslation.translateText("ReaderErrorMEssages/DivisionsError", "Invalid divisions value at Instrument: ");
            throw new MusicSheetReadingException(sWarning + this.instrument.Name);
          } //if
        } //if nDivisions
      }//while loop divisionsFound
      return nDivisions;
    }//readDivisionsFromNotes

    /// <summary>
    /// A reference-type pair that does not override Equals, so List.Remove in the save methods
    /// removes exactly the pair being visited, even when another pair holds equal values.
    /// </summary>
    class KeyValuePairClass<T, U> {
      public KeyValuePairClass(T key, U value) {
        Key = key;
        Value = value;
      }
      public T Key;
      public U Value;
    }

  }//class InstrumentReader
}//namespace
