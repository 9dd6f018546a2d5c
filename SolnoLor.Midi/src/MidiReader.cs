/*
 * Converts a MIDI stream into a MusicSheet by inferring note values, meter, pickup, key and clef
 * from raw tick data. readMusicSheet runs the steps in a fixed order. First, parseMidiEvents turns
 * each track's events into time events carrying note entries, and fills the length histograms and
 * pitch-class counts. Next, mapNoteLengths and calculateNoteDurations turn tick lengths into
 * fractions of a whole note, and calculateMeasureDuration picks beats per measure and a pickup
 * offset. createMusicSheet then builds the measures, one instrument with one staff and one voice
 * per note-bearing track, and the notes, before adding tuplets, tied splits and rests. The
 * instance fields carry each step's results to the next; the collections are emptied and the
 * scalar fields rewritten on every read, so one reader holds the state of one conversion at a
 * time.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using SolnoLor.Midi.File;
using SolnoLor.Midi.Messages;
using SolnoLor.Midi.Sequencing;
using SolnoLor.RenderingCommon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SolnoLor.Midi
{
    /// <summary>
    /// Converts a midi file into a simple music sheet
    /// </summary>
    public class MidiReader : ISheetReader
    {
        /// <summary>
        /// Pairs of (ticks from a note's start to the first note-on after that note ended, how
        /// often that distance occurred), sorted most frequent first at the end of parseMidiEvents.
        /// </summary>
        List<KeyValuePair<int, int>> onToOnDurationDict = new List<KeyValuePair<int, int>>();
        /// <summary>
        /// Pairs of (ticks from a note-on to its matching note-off, how often that held length
        /// occurred), also sorted most frequent first; mapNoteLengths walks it in that order.
        /// </summary>
        List<KeyValuePair<int, int>> onToOffDurationDict = new List<KeyValuePair<int, int>>();
        /// <summary>
        /// Maps a held length to the on-to-on length that mapNoteLengths matched it with;
        /// setMidiNoteLength then times such notes by the matched distance. Its keys come from
        /// distinct dictionary keys, so Add never meets a duplicate.
        /// </summary>
        Dictionary<float, float> lengthCorrelationDict = new Dictionary<float, float>();
        /// <summary>
        /// Counts note-ons per pitch class over all tracks, the MIDI key modulo 12, so keys 0 to
        /// 11; GetBestKey scores every key against these counts.
        /// </summary>
        Dictionary<int, int> keyDict = new Dictionary<int, int>();
        /// <summary>
        /// One entry per file track that held at least one note-on, in file order; the position in
        /// this list is the instrument, staff and first-instruction index used later.
        /// </summary>
        private List<MidiInstrumentTrack> instruments = new List<MidiInstrumentTrack>();
        /// <summary>
        /// Handed to every Instrument built in CreateInstrumentsAndNotes; it stays null unless
        /// initialize ran first.
        /// </summary>
        private IInstrumentController solnoLorInterface;
        /// <summary>
        /// The parsed file of the current read; the title and track name lookups read its tracks,
        /// so a read must have set it first.
        /// </summary>
        Sequence sequence;
        /// <summary>
        /// Fraction of a whole note that baseLength ticks stand for; calculateBaseNoteDuration sets
        /// it to 1/4 in every case.
        /// </summary>
        Fraction baseFraction;
        /// <summary>
        /// Ticks per quarter note, taken from the file's division value.
        /// </summary>
        float baseLength;
        /// <summary>
        /// Ticks per measure, beats per measure times baseLength; for example 3 × 480 = 1440.
        /// </summary>
        float measureLength;
        /// <summary>
        /// Ticks of the pickup offset chosen by calculateMeasureDuration; 0 when there is none.
        /// </summary>
        float measureOffset;
        /// <summary>
        /// Tempo from the first tempo event seen; 0 means none was found.
        /// </summary>
        int microsecondsPerQuarterNote;
        /// <summary>
        /// If there is a measure offset and theoretical offset fractional nominator is fractional, add this
        /// </summary>
        Fraction implicitMeasureDuration;
        /// <summary>
        /// Full measure length as a fraction of a whole note, built as beats times baseFraction, so
        /// 3 beats give 3/4.
        /// </summary>
        Fraction measureDuration;
        /// <summary>
        /// Key picked by GetBestKey in createSourceMeasures; CreateInstrumentsAndNotes reads it to
        /// respell notes, so the measures have to be created first.
        /// </summary>
        KeyInstruction keyInstruction;

        /// <summary>
        /// Stores the controller that later goes into each Instrument; call it before converting a
        /// file.
        /// </summary>
        public void initialize(IInstrumentController solnoLorInterface)
        {
            this.solnoLorInterface = solnoLorInterface;
        }
        /// <summary>
        /// Splits every pitched, not yet tied note into displayable tied pieces, visiting each note
        /// of each staff entry in every measure; rests have no pitch and are left as they are. The
        /// index loops re-read Count on every pass, so entries and notes added by a split are
        /// visited too. Those pieces already have a listed length and fit their measure, so
        /// splitting them returns at once.
        /// </summary>
        private static void CreateNoteTies(MusicSheet sheet)
        {
            foreach (SourceMeasure sourceMeasure in sheet.SourceMeasures)
            {
                for (int vIndex = 0; vIndex < sourceMeasure.VerticalSourceStaffEntryContainers.Count; vIndex++)
                {
                    VerticalSourceStaffEntryContainer vseContainer = sourceMeasure.VerticalSourceStaffEntryContainers[vIndex];
                    for (int sIndex = 0; sIndex < vseContainer.StaffEntries.Count; sIndex++)
                    {
                        SourceStaffEntry staffEntry = vseContainer.StaffEntries[sIndex];
                        if (staffEntry != null)
                        {
                            for (int voIndex = 0; voIndex < staffEntry.VoiceEntries.Count; voIndex++)
                            {
                                VoiceEntry ve = staffEntry.VoiceEntries[voIndex];
                                for (int j = 0; j < ve.Notes.Count; j++)
                                {
                                    Note note = ve.Notes[j];
                                    if (note.NoteTie != null)
                                    {
                                        continue;
                                    }
                                    if (note.Pitch != null)
                                    {
                                        splitNoteIntoTiedGraphicalNotes(note, sheet.SourceMeasures);
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }

        // note lengths that can be displayed graphically, longest first
        private static List<Fraction> graphicalFractions = new List<Fraction>() {
            new Fraction(1,1,0, true),
            new Fraction(3,4,0, true),
            new Fraction(2,3,0, true),
            new Fraction(1,2,0, true),
            new Fraction(3,8,0, true),
            new Fraction(1,3,0, true),
            new Fraction(1,4,0, true),
            new Fraction(3,16,0, true),
            new Fraction(1,6,0, true),
            new Fraction(1,8,0, true),
            new Fraction(3,32,0, true),
            new Fraction(1,12,0, true),
            new Fraction(1,16,0, true),
            new Fraction(3,64,0, true),
            new Fraction(1,24,0, true),
            new Fraction(1,32,0, true),
            new Fraction(1,48,0, true),
            new Fraction(1,64,0, true),
            };

        /// <summary>
        /// Cuts a note greedily into pieces of listed lengths, each time taking the longest listed
        /// length that still fits in the rest of the current measure. Whatever is left carries into
        /// the following measures, starting at their timestamp 0. The first piece takes the
        /// original note's place in its voice entry and starts a Tie; later pieces go into voice
        /// entries found or created at their own timestamps and join that tie. Example: a 5/8 note
        /// at 0 in a 4/4 measure becomes a 1/2 at 0 tied to a 1/8 at 1/2.
        /// </summary>
        private static void splitNoteIntoTiedGraphicalNotes(Note note, List<SourceMeasure> measures)
        {
            List<Fraction> toBeCleanedFraction = new List<Fraction>();
            List<Fraction> totalCleanedFraction = new List<Fraction>();
            // Note timestamps are relative to their measure, so the measure's duration bounds how
            // much of the note fits before the next measure.
            SourceMeasure parentMeasure = note.ParentStaffEntry.VerticalContainerParent.ParentMeasure;
            Fraction tsOfNote = Fraction.createFromFraction(note.ParentVoiceEntry.Timestamp);
            Fraction remainingLength = Fraction.createFromFraction(note.Length);
            Tie curTie = null;

            while (parentMeasure != null)
            {
                Fraction remainingInMeasure = remainingLength;
                // Caps the part in this measure at what is left of the measure. Example: a 3/4
                // note at 3/4 in a 4/4 measure gets 1/4 here and 1/2 in the next measure.
                if (Fraction.plus(tsOfNote, remainingInMeasure) > parentMeasure.Duration)
                {
                    remainingInMeasure = Fraction.minus(parentMeasure.Duration, tsOfNote);
                }
                // Keeps the in-measure amount, because the loop below wears remainingInMeasure
                // down to 0 while remainingLength must still drop by this much afterwards.
                Fraction remainingLengthTemp = Fraction.createFromFraction(remainingInMeasure);

                Fraction curFraction;
                while (remainingInMeasure.RealValue > 0)
                {
                    // Fallback piece of one unit of the timestamp's denominator, used when less
                    // than 1/64 remains and no listed length fits.
                    curFraction = new Fraction(1,tsOfNote.Denominator, 0, true);
                    foreach (var fraction in graphicalFractions)
                    {
                        // we want longest notes first
                        if (fraction <= remainingInMeasure)
                        {
                            curFraction = Fraction.createFromFraction(fraction);
                            break;
                        }
                    }
                    // no split needed if the note already has a displayable length
                    if (curFraction >= note.Length)
                        return;

                    //create the notes and measures  
                    SourceStaffEntry graphicalSourceStaffEntry = parentMeasure.findOrCreateStaffEntry(tsOfNote, note.ParentStaff);
                    // Each piece after the first lands in the entry at its own timestamp in the
                    // same voice, so every piece is a separate note in the sheet.
                    VoiceEntry graphicalVoiceEntry = parentMeasure.findOrCreateVoiceEntry(graphicalSourceStaffEntry, note.ParentVoiceEntry.ParentVoice, out _);

                    Note graphicalNote = new Note(graphicalVoiceEntry, graphicalSourceStaffEntry, curFraction, note.Pitch);
                    if (curTie == null)
                    {
                        curTie = new Tie(graphicalNote);
                        // Replacing at the same index keeps the voice entry's note order and takes
                        // the unsplit note out.
                        Int32 indexInVoiceEntry = note.ParentVoiceEntry.Notes.IndexOf(note);
                        note.ParentVoiceEntry.Notes[indexInVoiceEntry] = graphicalNote;
                    }
                    else
                    {
                        graphicalVoiceEntry.Notes.Add(graphicalNote);
                        curTie.addNote(graphicalNote);
                    }
                    // Advancing the timestamp by the piece just placed makes the next piece start
                    // where this one ends.
                    tsOfNote.add(curFraction);
                    remainingInMeasure.sub(curFraction);
                    toBeCleanedFraction.Add(curFraction);
                }
                totalCleanedFraction.AddRange(toBeCleanedFraction);
                remainingLength.sub(remainingLengthTemp);
                // Any length left spills into the next measure from its start; a null next measure
                // ends the outer loop.
                if (remainingLength.RealValue > 0)
                {
                    tsOfNote = new Fraction(0, 1, 0, true);
                    parentMeasure = parentMeasure.getNextMeasure(measures);
                }
                else
                {
                    break;
                }
                toBeCleanedFraction.Clear();
            }
        }

        /// <summary>
        /// Scores each major key by how well the pitch-class counts fit its accidentals, treating
        /// each NoteEnum value as a pitch class. For every note a key alters, the counts of the
        /// unaltered pitch class are subtracted. The counts of the class one half tone up are added
        /// for sharp keys (Key &gt; 0), and one half tone down for the others. Example: with class
        /// 5 counted 10 times and class 6 counted 30 times, a sharp key altering class 5 gains -10
        /// + 30 = 20 from it.
        /// </summary>
        public KeyInstruction GetBestKey()
        {
            List<KeyValuePair<KeyInstruction, int>> KeyDict = new List<KeyValuePair<KeyInstruction, int>>();
            List<KeyInstruction> listOfKeys = KeyInstruction.getAllPossibleMajorKeyInstructions();
            //calculate how many of the notes fit the key
            foreach (KeyInstruction curKey in listOfKeys)
            {
                int sharedKeyValues = 0;
                List<NoteEnum> keyAccidentals = curKey.getFundamentalNotesOfAccidentals();
                foreach (NoteEnum note in keyAccidentals)
                {
                    if (keyDict.ContainsKey((int)note))
                    {
                        sharedKeyValues -= keyDict[(int)note];
                    }
                    if (curKey.Key > 0) // sharp
                    {
                        int tempNote = ((int)note + 1) % 12;
                        if (keyDict.ContainsKey(tempNote))
                        {
                            sharedKeyValues += keyDict[tempNote];
                        }
                    }
                    else
                    {
                        // Stepping down wraps below 0 to 11, as the sharp case wraps 12 to 0 with
                        // the modulo.
                        int tempNote = (int)note - 1;
                        if (tempNote < 0)
                        {
                            tempNote += 12;
                        }
                        if (keyDict.ContainsKey(tempNote))
                        {
                            sharedKeyValues += keyDict[tempNote];
                        }
                    }
                }
                KeyDict.Add(new KeyValuePair<KeyInstruction, int>(curKey, sharedKeyValues));
            }

            // OrderByDescending is stable, so among equal scores the key that
            // getAllPossibleMajorKeyInstructions lists first wins.
            KeyDict = KeyDict.OrderByDescending(x => x.Value).ToList();
            KeyInstruction bestKey = KeyDict[0].Key;
            return bestKey;
        }
        /// <summary>
        /// Picks the clef whose reference value, its pitch's half-tone value plus 12, lies closest
        /// to the track's average MIDI key. Example: an average key of 64 is 3 away from a value of
        /// 67 and 12 away from one of 52, so the clef with 67 wins.
        /// </summary>
        public ClefInstruction GetNearestClef(MidiInstrumentTrack track)
        {
            float keyDistance = 0;
            List<KeyValuePair<ClefInstruction, float>> ClefDict = new List<KeyValuePair<ClefInstruction, float>>();
            // Tracks built by parseMidiEvents always hold at least their initial time event, so
            // this branch runs for them.
            if (track.TimeEvents.Count > 0)
            {
                List<ClefInstruction> listOfClefs = ClefInstruction.getAllPossibleClefs();
                //find the clef where the majority of notes are as close to the line as possible
                foreach (ClefInstruction curClef in listOfClefs)
                {
                    keyDistance = Math.Abs(track.AverageKey - (curClef.ClefPitch.getHalfTone() + 12));
                    ClefDict.Add(new KeyValuePair<ClefInstruction, float>(curClef, keyDistance));
                }
            }
            ClefDict = ClefDict.OrderBy(x => x.Value).ToList();
            ClefInstruction bestClef = ClefDict[0].Key;
            // Returns a new clef rather than the listed one, since createSourceMeasures sets its
            // Parent for a single staff.
            ClefInstruction musicSheetClefInstruction = new ClefInstruction(bestClef.ClefType, bestClef.OctaveOffset, bestClef.Line);
            return musicSheetClefInstruction;
        }

        /// <summary>
        /// Goes through Meta messages in Midi file and looks for track names. This often gets used as title name.
        /// </summary>
        /// <returns>track name or empty if not found</returns>
        public string checkForTitle()
        {
            // Tracks are searched in file order and each track from its first event, so the first
            // track name found anywhere wins, even one in a track without notes.
            ArrayList fileTracks = sequence.GetTracks;
            foreach (Sequence.TrackInfo track in fileTracks)
            {
                for (int j = 0; j < track.trk.Count; j++)
                {
                    if (track.trk[j].Message is MetaMessage)
                    {
                        MetaMessage metaMsg = (MetaMessage)track.trk[j].Message;
                        if (metaMsg.Type == MetaType.TrackName)
                        {
                            return metaMsg.GetDataAsString();
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Goes through Meta messages in Midi file and looks for a copyright notice. This often holds the composer.
        /// </summary>
        /// <returns>copyright text or empty if not found</returns>
        public string checkForComposer()
        {
            ArrayList fileTracks = sequence.GetTracks;
            foreach (Sequence.TrackInfo track in fileTracks)
            {
                for (int j = 0; j < track.trk.Count; j++)
                {
                    if (track.trk[j].Message is MetaMessage)
                    {
                        MetaMessage metaMsg = (MetaMessage)track.trk[j].Message;
                        if (metaMsg.Type == MetaType.Copyright)
                        {
                            return metaMsg.GetDataAsString();
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Goes through Meta messages in Midi file and looks for track names. 
        /// </summary>
        /// <param name="instrumentIndex">corresponding openscore instrument index</param>
        /// <returns>track name or empty if not found</returns>
        public string getTrackName(int instrumentIndex)
        {
            // Only the file track at position instrumentIndex + 1 is searched, so index 0 reads
            // the second file track.
            ArrayList fileTracks = sequence.GetTracks;
            foreach (Sequence.TrackInfo track in fileTracks)
            {
                if (fileTracks.IndexOf(track) == instrumentIndex + 1)
                {
                    for (int j = 0; j < track.trk.Count; j++)
                    {
                        if (track.trk[j].Message is MetaMessage)
                        {
                            MetaMessage metaMsg = (MetaMessage)track.trk[j].Message;
                            if (metaMsg.Type == MetaType.TrackName)
                            {
                                return metaMsg.GetDataAsString();
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads a Midi file from the given stream.
        /// </summary>
        /// <param name="stream">stream to be read</param>
        /// <returns>generated music sheet</returns>
        private MusicSheet readMusicSheet(Stream stream)
        {
            //Initialize
            onToOnDurationDict.Clear();
            // Every collection the steps below fill is emptied first, so a second read on the same
            // reader does not see counts from the first; the scalar fields are overwritten further
            // on.
            onToOffDurationDict.Clear();
            lengthCorrelationDict.Clear();
            keyDict.Clear();
            instruments.Clear();


            //Read midi file
            MidiFileReader reader = new MidiFileReader(stream);
            // sequence has to be set before parseMidiEvents and before the title and track name
            // lookups, which read its tracks.
            sequence = reader.Sequence;





            // The returned value is the tick of the last note-off in any track; it sizes the sheet
            // below.
            int totalTicks = parseMidiEvents();
            // Needs both histograms from parseMidiEvents and must run before
            // calculateNoteDurations, which reads the correlations stored here.
            mapNoteLengths();
            // Wraps the on-to-on histogram, most frequent length first, for
            // calculateBaseNoteDuration.
            List<NoteLengthEntry> entries = groupNoteLengths(onToOnDurationDict);

            // The file's division is taken as ticks per quarter note; every later conversion
            // between ticks and fractions scales by it.
            baseLength = sequence.Division;

            //Calculate base note length
            baseFraction = calculateBaseNoteDuration(entries, baseLength);

            //Calculate all other note lengths
            calculateNoteDurations(baseLength, baseFraction);

            // This local int holds the pickup in beats; its tick value goes into the field of the
            // same name below.
            int measureOffset;
            //Calculate measure duration
            int numerator = calculateMeasureDuration(baseLength, out measureOffset);
            int completeNumerator = numerator * baseFraction.Numerator;
            int offsetNumerator = measureOffset * baseFraction.Numerator;
            int denominator = baseFraction.Denominator;
            // Pickup length as a fraction: one beat of offset with a 1/4 base gives 1/4, while 0
            // beats gives a zero numerator, which createSourceMeasures reads as no pickup.
            implicitMeasureDuration = new Fraction(measureOffset * baseFraction.Numerator, denominator, 0, true);
            measureDuration = new Fraction(numerator * baseFraction.Numerator, denominator, 0, false);
            this.measureLength = numerator * baseLength;
            // Beats become ticks here. The measure count that follows adds the pickup's excess so
            // that shifted notes still fit. Example: 5000 ticks with 1920-tick measures and a
            // 480-tick offset give ceil((5000 + 1440) / 1920) = 4 measures, against ceil(5000 /
            // 1920) = 3 without an offset.
            this.measureOffset = measureOffset * baseLength;

            //estimate number of measures needed and create measures; a pickup shifts the notes by the excess length
            int measureNumber = (int)Math.Ceiling((totalTicks + (this.measureOffset > 0 ? this.measureLength - this.measureOffset : 0)) / this.measureLength);

            //Create Music Sheet
            MusicSheet sheet = createMusicSheet(measureNumber);
            // Microseconds per quarter note are converted to beats per minute. Example: 500000
            // gives 60 / 0.5 = 120 bpm, the default of a file without a tempo event.
            if (microsecondsPerQuarterNote == 0)
                microsecondsPerQuarterNote = 500000;
            // Math.Round gives whole beats per minute, so 520000 microseconds, about 115.4 bpm,
            // becomes 115.
            sheet.DefaultStartTempoInBpm = (float)Math.Round(60.0f / (microsecondsPerQuarterNote / 1000000.0f));

            return sheet;
        }

        /// <summary>
        /// checks each note-to-note length and tries to match it with a note-to-note off length that in turn has a 
        /// pre-defined note length
        /// </summary>
        private void mapNoteLengths()
        {
            List<KeyValuePair<int, int>> noteLengthDict = new List<KeyValuePair<int, int>>(onToOnDurationDict);
            List<KeyValuePair<int, int>> noteOffDict = new List<KeyValuePair<int, int>>(onToOffDurationDict);
            // Held lengths are taken most frequent first, and for each one the on-to-on lengths
            // are scanned most frequent first as well.
            foreach (KeyValuePair<int, int> pair in noteOffDict)
            {
                float matchDistance = float.MaxValue;
                float match = 0;
                int matchIndex = int.MaxValue;
                for (int x = 0; x < noteLengthDict.Count; x++)
                {
                    KeyValuePair<int, int> noteLength = noteLengthDict[x];
                    // Both lists are sorted by count, so once an on-to-on length occurs less than
                    // 30% as often as the held length, every later one is rarer still and the scan
                    // stops.
                    if (noteLength.Value < 0.3 * pair.Value)
                    {
                        // note length and note on->off should be proportional
                        break;
                    }
                    float deviation = Math.Abs(noteLength.Key - (float)pair.Key);
                    // A match needs the held length between 80% and 103% of the on-to-on length,
                    // and the closest such length wins. Example: a note held 432 ticks against an
                    // on-to-on length of 480 lies within (384, 494.4) and deviates by 48.
                    if ((pair.Key > 0.8f * noteLength.Key) && (pair.Key < 1.03 * noteLength.Key) && (matchDistance > deviation))
                    {
                        matchDistance = deviation;
                        match = noteLength.Key;
                        matchIndex = x;
                    }

                }

                // A match of 0 means none was found; setMidiNoteLength then uses the held length
                // as it stands.
                if (match > 0)
                {
                    lengthCorrelationDict.Add(pair.Key, match);
                }
            }
        }

        /// <summary>
        /// assembles all the logically sorted data structures into a renderable, logical representation that 
        /// music sheet, musxml, etc classes all play nicely with.
        /// 
        /// 
        /// main portions
        ///         createSourceMeasures -> 
        ///               create measures, 
        ///               create measure instructions
        ///
        ///          createInstrumentsAndNotes -> 
        ///                for each instrument:
        ///                    create source staff entry, 
        ///                    create time event -> create and add notes and lyrics
        ///</summary>
        /// <param name="numberOfMeasures"></param>
        /// <returns></returns>
        private MusicSheet createMusicSheet(int numberOfMeasures)
        {
            // Measures come first because notes are placed by looking up the measure at their
            // timestamp. Tuplets are formed before CreateNoteTies replaces long notes with tied
            // pieces, and rests are filled last, so gaps are measured against the final notes.
            MusicSheet sheet = new MusicSheet();

            // When the sheet is made through createIMusicSheet, this label's text is replaced
            // afterwards with the given title or the file name.
            Label title = new Label(checkForTitle());
            sheet.Title = title;

            //Create measures
            createSourceMeasures(numberOfMeasures, sheet);

            //Create instruments
            CreateInstrumentsAndNotes(sheet);

            sheet.fillStaffList();

            //Format notes:
            createTuplets(sheet);
            CreateNoteTies(sheet);
            CreateRestNotes(sheet);


            return sheet;
        }

        /// <summary>
        /// Creates the SourceMeasures and adds the clef, key and rhythm instructions
        /// to the first measure of each instrument.
        /// </summary>
        /// <param name="numberOfMeasures"></param>
        /// <param name="sheet"></param>
        private void createSourceMeasures(int numberOfMeasures, MusicSheet sheet)
        {
            int curMeasureNumber = 1;

            // Each measure is created with the instrument count, and FirstInstructionsStaffEntries
            // is indexed by instrument below.
            SourceMeasure measure = new SourceMeasure(instruments.Count);
            sheet.addMeasure(measure);

            //If there is an initial offset (like snippets from a song) create a zero measure:
            if (implicitMeasureDuration.Numerator > 0)
            {
                // With a pickup, the first measure is numbered 0 and covers only the pickup,
                // ending where measure 1 begins. Example: a 4/4 measure with a 1/4 pickup puts
                // this measure at 3/4 with duration 1/4, and measure 1 at 4/4.
                curMeasureNumber = 0;
                measure.ImplicitMeasure = true;
                measure.AbsoluteTimestamp = Fraction.minus(measureDuration, implicitMeasureDuration);
                measure.Duration = implicitMeasureDuration;
            }
            else
            {
                measure.AbsoluteTimestamp = new Fraction(0, 1, 0, true);
                measure.Duration = measureDuration;
            }
            measure.MeasureNumber = curMeasureNumber;

            // The key is chosen once for the whole sheet, and the same instance goes into every
            // instrument's first entry.
            keyInstruction = GetBestKey();

            //Generate instructions for first measure:
            for (int instIndex = 0; instIndex < instruments.Count; instIndex++)
            {
                ClefInstruction clefInstruction = GetNearestClef(instruments[instIndex]);
                SourceStaffEntry srcStaffEntry = new SourceStaffEntry(null, null);
                measure.FirstInstructionsStaffEntries[instIndex] = srcStaffEntry;
                clefInstruction.Parent = srcStaffEntry;
                // The clef goes in at position 0, so it comes before the key and time instructions
                // added after it.
                srcStaffEntry.Instructions.Insert(0, clefInstruction);
                keyInstruction.Parent = srcStaffEntry;
                srcStaffEntry.Instructions.Add(keyInstruction);
                // The time signature shown is the inferred measureDuration; time signature events
                // from the file do not feed into it here.
                RhythmInstruction measureTime = new RhythmInstruction(measureDuration, RhythmSymbolEnum.NONE);
                measureTime.Parent = srcStaffEntry;
                srcStaffEntry.Instructions.Add(measureTime);
            }
            curMeasureNumber++;

            // Later measures start at i full measures from 0, so with a pickup, measure 1 starts
            // exactly where the pickup ends, and numbering continues from there.
            for (int i = 1; i < numberOfMeasures; i++)
            {
                measure = new SourceMeasure(instruments.Count);
                measure.MeasureNumber = curMeasureNumber;
                measure.AbsoluteTimestamp = new Fraction(measureDuration.Numerator * i, measureDuration.Denominator, 0, true);
                measure.Duration = measureDuration;
                sheet.addMeasure(measure);
                curMeasureNumber++;
            }
        }

        /// <summary>
        /// Groups notes whose length denominators are divisible by 3, 5, 7, 11 or 13 into tuplets.
        /// </summary>
        /// <param name="sheet"></param>
        private void createTuplets(MusicSheet sheet)
        {
            // A denominator divisible by one of these primes marks a non-binary note value, and
            // the first prime that divides it picks the tuplet kind: 1/12 gives 3 and 1/10 gives
            // 5.
            int[] primes = new int[] { 3, 5, 7, 11, 13 };
            foreach (SourceMeasure measure in sheet.SourceMeasures)
            {
                for (int staffNum = 0; staffNum < sheet.getCompleteNumberOfStaves(); staffNum++)
                {
                    // Only the first voice entry of each staff entry is examined, both for
                    // starting a group and for extending it.
                    List<SourceStaffEntry> entriesOfStaff = measure.getEntriesPerStaff(staffNum);
                    for (int entryIdx = 0; entryIdx < entriesOfStaff.Count; entryIdx++)
                    {
                        SourceStaffEntry curStaffEntry = entriesOfStaff[entryIdx];
                        if (curStaffEntry.VoiceEntries.Count == 0)//Staff has only rests
                        {
                            //Fill with rests later in createRestNotes; continue with next entry:
                            continue;
                        }
                        
                        // One builder per staff entry. Its first note with a tuplet denominator
                        // starts it, and further notes of that entry join its first group only
                        // when their length equals that first note's length.
                        TupletBuilder tb = null;
                        foreach (Note note in curStaffEntry.VoiceEntries[0].Notes)
                        {
                            // Notes already in a finished tuplet are skipped, so no note joins two
                            // tuplets.
                            if (note.NoteTuplet != null)
                            {
                                continue;
                            }
                            foreach (int divisor in primes)
                            {
                                if (note.Length.Denominator % divisor == 0)
                                {
                                    if (tb != null)
                                    {
                                        if (Equals(note.Length, tb.TupletVoiceEntries[0][0].Length))
                                        {
                                            tb.TupletVoiceEntries[0].Add(note);
                                          
                                        }
                                    }
                                    else
                                    {
                                        tb = new TupletBuilder(divisor, note);
                                    }
                                    // Breaking after the first dividing prime counts a length such
                                    // as 1/15 once, under 3.
                                    break;
                                }
                            }
                        }
                        if (tb != null)
                        {
                            Fraction fraction = tb.smallestFraction;
                            // Later staff entries of the same staff in this measure are scanned in
                            // order. Notes with exactly the group's smallest length are added,
                            // grouped by timestamp, until the group is complete.
                            for (int cmpIdx = entryIdx + 1; cmpIdx < entriesOfStaff.Count; cmpIdx++)
                            {
                                SourceStaffEntry compareStaffEntry = entriesOfStaff[cmpIdx];
                                if (compareStaffEntry.VoiceEntries.Count == 0)//Staff has only rests
                                {
                                    continue;
                                }
                                foreach (Note note in compareStaffEntry.VoiceEntries[0].Notes)
                                {
                                    if (note.Length == fraction)
                                    {
                                        tb.Add(note);
                                    }
                                }

                                // Completion is checked after each later entry. A builder that
                                // never completes is dropped without marking its notes, so those
                                // notes can still join a group started from another entry.
                                if (tb.TupletIsComplete())
                                {
                                    tb.Finalize();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deconstructs back down to instruments and notes, to put them into a parent-child hierarchy in the correct measure
        /// </summary>
        /// <param name="sheet"></param>
        private void CreateInstrumentsAndNotes(MusicSheet sheet)
        {
            // With a pickup, every tick is shifted by the part of a full measure that the pickup
            // lacks, so tick 0 falls at the start of the implicit measure.
            float excessLength = 0;
            if (measureOffset > 0)
            {
                excessLength = measureLength - measureOffset;
            }

            for (int idx = 0; idx < instruments.Count; idx++)
            {
                MidiInstrumentTrack track = instruments[idx];
                if (!track.hasNotes)
                {
                    continue;
                }
                MidiInstrument midiInstrument = 0;
                // Convert.ToInt32 can throw on the stored id; the error is then logged and the
                // instrument stays at value 0. Negative ids are raised to 0.
                try
                {
                    // A MIDI program change holds the General MIDI program from 0, as the enum does.
                    midiInstrument = (MidiInstrument)Math.Max(0, Convert.ToInt32(track.MidiInstrumentId));
                }
                catch (Exception e)
                {
                    MethodBase methodbase = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.NORMAL, methodbase.DeclaringType.Name + ": " + methodbase.Name, e);
                }
                // Falls back to the enum name of the MIDI instrument when the track has no name.
                string trackName = getTrackName(idx);
                if (trackName == string.Empty)
                {
                    trackName = midiInstrument.ToString();
                }
                // The index idx also becomes the staff's IdInMusicSheet; each track gets one staff
                // and one voice.
                Instrument instrument = new Instrument(idx, trackName, solnoLorInterface, sheet, null);
                sheet.Instruments.Add(instrument);

                SubInstrument subInstrument = new SubInstrument(instrument);
                subInstrument.IdString = instrument.IdString;
                instrument.SubInstruments.Add(subInstrument);

                instrument.MidiInstrumentId = midiInstrument;
                //Staff
                Staff staff = new Staff(instrument, 1);
                staff.IdInMusicSheet = idx;
                instrument.Staves.Add(staff);
                //Voice
                Voice voice = new Voice(instrument, 1);
                staff.Voices.Add(voice);
                instrument.Voices.Add(voice);



                // Each time event with at least one note becomes one staff entry in the measure
                // holding its timestamp; lyrics on events without notes are not placed.
                foreach (MidiTimeEvent timeEvent in track.TimeEvents)
                {
                    MidiNoteEntry[] notes = timeEvent.commands.OfType<MidiNoteEntry>().ToArray();
                    if (notes.Length == 0)
                    {
                        continue;
                    }
                    int start = timeEvent.startOffset;
                    // Shifting by the excess length lines up a pickup measure. Example: a measure
                    // of 1920 ticks with a 480-tick offset gives an excess of 1440, so tick 0
                    // lands 1440 ticks into the span of measure 0, where the implicit measure starts.
                    int measureIndex = (int)Math.Floor((start + excessLength) / measureLength);
                    // Ticks are split into a measure index and the ticks into that measure, and
                    // the remainder becomes a fraction of the measure. Example: with 1920-tick 4/4
                    // measures and no pickup, tick 2400 gives index 1 and 480 ticks, 480 × 4 /
                    // (1920 × 4) = 1/4, so the timestamp is 4/4 + 1/4.
                    int excess = (int)((start + excessLength) - (measureLength * measureIndex));
                    Fraction excessFraction = new Fraction(excess * measureDuration.Numerator, (int)measureLength * measureDuration.Denominator, 0, true).quantize(64);
                    Fraction TimeStamp = Fraction.plus(new Fraction(measureIndex * measureDuration.Numerator, measureDuration.Denominator, 0, true), excessFraction);
                    SourceMeasure currentMeasure = sheet.findSourceMeasureFromTimeStamp(TimeStamp);
                    if (currentMeasure == null)
                        continue;
                    // The position counts from the start of the measure found, so a shorter implicit
                    // measure gets its notes from its start.
                    excessFraction = Fraction.minus(TimeStamp, currentMeasure.AbsoluteTimestamp);
                    SourceStaffEntry currentStaffEntry = currentMeasure.findOrCreateStaffEntry(excessFraction, staff);

                    VoiceEntry currentVoiceEntry;
                    // Notes at one timestamp share one voice entry: the first existing entry is
                    // reused, and otherwise a new one is made at the measure-relative position.
                    if (currentStaffEntry.VoiceEntries.Count == 0)
                    {
                        currentVoiceEntry = new VoiceEntry(excessFraction, voice, currentStaffEntry, false, false);
                    }
                    else
                    {
                        currentVoiceEntry = currentStaffEntry.VoiceEntries[0];
                    }

                    foreach (MidiNoteEntry mNoteEntry in timeEvent.commands.OfType<MidiNoteEntry>())
                    {
                        Pitch noteEntryPitch = null;
                        if (!mNoteEntry.isRest)
                        {
                            noteEntryPitch = Pitch.getPitch(mNoteEntry.key);
                            // Sharp spellings are respelled when the sheet's key has flats (Key <
                            // 0), so the notes match the key signature.
                            if (noteEntryPitch.Accidental == AccidentalEnum.SHARP && keyInstruction.Key < 0)
                                noteEntryPitch.doEnharmonicChange();
                        }
                        // Durations come from setMidiNoteLength and pass through quantize(64)
                        // before becoming the note length.
                        Note currentNote = new Note(currentVoiceEntry, currentStaffEntry, mNoteEntry.duration.quantize(64), noteEntryPitch);
                        currentVoiceEntry.Notes.Add(currentNote);
                    }

                    // Only verse 1 is used, and only the first lyric at a timestamp is kept; the
                    // verse number is registered once on the voice's parent.
                    foreach (LyricsEntry le in timeEvent.commands.OfType<LyricsEntry>())
                    {
                        int verseNum = 1;
                        if (!currentVoiceEntry.LyricsEntries.ContainsKey(verseNum))
                        {
                            currentVoiceEntry.LyricsEntries.Add(verseNum, le);
                            le.Parent = currentVoiceEntry;
                            if (!currentVoiceEntry.ParentVoice.Parent.LyricVersesNumbers.Contains(verseNum))
                            {
                                currentVoiceEntry.ParentVoice.Parent.LyricVersesNumbers.Add(verseNum);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the gaps between notes of each staff with rest notes.
        /// </summary>
        /// <param name="sheet"></param>
        private void CreateRestNotes(MusicSheet sheet)
        {
            // measureEntries gathers, per staff, (measure-relative start, length) pairs for the
            // rests of the current measure. notePositions holds the absolute end of the latest
            // note so far and carries across measures.
            List<List<KeyValuePair<Fraction, Fraction>>> measureEntries = new List<List<KeyValuePair<Fraction, Fraction>>>();
            List<Fraction> notePositions = new List<Fraction>();
            for (int i = 0; i < sheet.getCompleteNumberOfStaves(); i++)
            {
                measureEntries.Add(new List<KeyValuePair<Fraction, Fraction>>());
                notePositions.Add(new Fraction(0, 1, 0, true));
            }
            foreach (SourceMeasure measure in sheet.SourceMeasures)
            {
                int j = 0;
                // Containers are taken in their stored order; j is the staff index, and each staff
                // entry is compared with the end of the previous notes in its staff.
                foreach (VerticalSourceStaffEntryContainer vseContainer in measure.VerticalSourceStaffEntryContainers)
                {
                    j = 0;
                    foreach (SourceStaffEntry staffEntry in vseContainer.StaffEntries)
                    {
                        if (staffEntry != null)
                        {
                            Fraction entryStart = staffEntry.AbsoluteTimestamp;
                            Fraction compareValue = notePositions[j];
                            // A staff whose last note ended in an earlier measure counts its gap
                            // from this measure's start, so no rest spans a bar line.
                            if (measure.AbsoluteTimestamp > compareValue)
                            {
                                compareValue = measure.AbsoluteTimestamp;
                            }
                            Fraction restDuration = Fraction.minus(entryStart, compareValue);
                            // Gaps of 0.03 of a whole note or less are ignored; 0.03 lies just
                            // below 1/32 (0.03125), so a 1/32 gap still gets a rest.
                            if (restDuration.RealValue > 0.03)
                            {
                                List<KeyValuePair<Fraction, Fraction>> staffList = measureEntries[j];
                                staffList.Add(new KeyValuePair<Fraction, Fraction>(Fraction.minus(compareValue, measure.AbsoluteTimestamp), restDuration));
                            }
                            // The end is the latest among the entry's notes, so in a chord the
                            // longest note decides where a following rest may start.
                            Fraction noteMax = entryStart;
                            foreach (VoiceEntry ve in staffEntry.VoiceEntries)
                            {
                                foreach (Note note in ve.Notes)
                                {
                                    Fraction newEntry = Fraction.plus(entryStart, note.Length);
                                    if (noteMax < newEntry)
                                    {
                                        noteMax = newEntry;
                                    }
                                }
                            }
                            notePositions[j] = noteMax;
                        }
                        j++;
                    }
                }
                // After the last entry, each staff's tail up to the measure end gets a rest, with
                // a cutoff of 0.007, just below 1/128 (0.0078125). Example: a note ending at 1/2
                // in a 4/4 measure at 0 leaves a 1/2 rest at 1/2.
                Fraction measureEnd = Fraction.plus(measure.AbsoluteTimestamp, measure.Duration);
                j = 0;
                for (; j < notePositions.Count; j++)
                {
                    Fraction compareValue = notePositions[j];
                    if (measure.AbsoluteTimestamp > compareValue)
                    {
                        compareValue = measure.AbsoluteTimestamp;
                    }
                    Fraction restDuration = Fraction.minus(measureEnd, compareValue);
                    if (restDuration.RealValue > 0.007)
                    {
                        List<KeyValuePair<Fraction, Fraction>> staffList = measureEntries[j];
                        staffList.Add(new KeyValuePair<Fraction, Fraction>(Fraction.minus(compareValue, measure.AbsoluteTimestamp), restDuration));
                    }
                }
                // Rests are added after the walk, each into the staff entry at its position and
                // the first voice of its staff's instrument.
                j = 0;
                foreach (List<KeyValuePair<Fraction, Fraction>> staffList in measureEntries)
                {
                    foreach (KeyValuePair<Fraction, Fraction> pair in staffList)
                    {
                        Staff currentStaff = sheet.getStaffFromIndex(j);
                        SourceStaffEntry currentStaffEntry = measure.findOrCreateStaffEntry(pair.Key, currentStaff);
                        VoiceEntry currentVoiceEntry = measure.findOrCreateVoiceEntry(currentStaffEntry, currentStaff.ParentInstrument.Voices[0], out _);
                        currentVoiceEntry.Notes.Add(new Note(currentVoiceEntry, currentStaffEntry, pair.Value, null));
                    }
                    j++;
                }
                // The rest lists are emptied per measure, while notePositions carries over into
                // the next measure.
                foreach (List<KeyValuePair<Fraction, Fraction>> staffList in measureEntries)
                {
                    staffList.Clear();
                }
            }
        }



        /// <summary>
        /// Finds the best denominator to base note length on. Determined by which length in 2,3,4,6 measures per time stamp is 
        /// most likely to be a border between two measures.
        /// </summary>
        /// <param name="baseLength"></param>
        /// <param name="offset">fills in an offset for measure, if needed</param>
        /// <returns>Amount of 4th notes per measure</returns>
        private int calculateMeasureDuration(float baseLength, out int offset)
        {
            int bestMatch = 0;
            int bestMatchOffset = 0;
            int lowerRate = int.MaxValue;
            // Tolerance of 1/32 of a quarter, at least 1 tick: 480 ticks per quarter give 15.
            int epsilonLength = (int)Math.Max(1, baseLength / 32);
            // Candidate beats per measure; for each one, every pickup offset from 0 to beats - 1
            // is tried.
            List<int> measureLengths = new List<int>() { 2, 3, 4, 6 };
            foreach (int denominator in measureLengths)
            {
                float fullMeasureLength = denominator * baseLength;
                for (int offsetCount = 0; offsetCount < denominator; offsetCount++)
                {
                    float curOffset = offsetCount * baseLength;
                    int totalMatches = 0;
                    //count matches for offset
                    foreach (MidiInstrumentTrack track in instruments)
                    {
                        foreach (MidiTimeEvent timeEvent in track.TimeEvents)
                        {
                            foreach (MidiNoteEntry noteEvent in timeEvent.commands.OfType<MidiNoteEntry>())
                            {
                                totalMatches += getMeasureBorderHits(noteEvent, fullMeasureLength, curOffset, epsilonLength);
                            }
                        }
                    }
                    // Fewer notes crossing a bar line is better. The count is weighted by the beat
                    // count, and 4 beats get a 0.7 discount. Example: 10 crossings score 30 for 3
                    // beats but 28 for 4 beats, so 4 wins.
                    float result = totalMatches * denominator;
                    if (denominator == 4)
                    {
                        //Just a fallback, since 4 dividers are the default time signature.
                        //If wrongly used, such instrument would have quarter notes as smallest notes.
                        result *= 0.7f;
                    }
                    //If match ratio improved, adjust values:
                    if (lowerRate > result)
                    {
                        // The best score is stored truncated to an int and replaced only by a
                        // strictly lower one. On ties, the earlier candidate is kept, with fewer
                        // beats and the smaller offset.
                        lowerRate = (int)result;
                        bestMatchOffset = offsetCount;
                        bestMatch = denominator;
                    }
                }
            }
            // The offset is returned in beats; readMusicSheet turns it into ticks and fractions.
            offset = bestMatchOffset;
            return bestMatch;
        }

        /// <summary>
        /// Returns 1 if the given midiNote reaches or passes over a measure border, otherwise 0.
        /// A measure border is an intersection in the beat raster of the midi time events.
        /// </summary>
        /// <param name="note">the note to be determined if it hits a measure border or passes it</param>
        /// <param name="measureLength">measure length to base the calculation on</param>
        /// <param name="measureOffset">measure offset to base the calculation on</param>
        /// <param name="epsilonLength">epsilon length to tolerate small time spans without intersecting with a line</param>
        /// <returns></returns>
        private int getMeasureBorderHits(MidiNoteEntry note, float measureLength, float measureOffset, float epsilonLength)
        {
            int result = 0;
            // factor finds the first bar line at or after the note start, counted from the offset,
            // and diff is the number of ticks from the start to that line. Example: 1920-tick
            // measures, offset 0 and start 1900 give factor 1 and diff 20. correctedLength comes
            // from setMidiNoteLength, so calculateNoteDurations must run before this.
            int factor = (int)Math.Ceiling((note.timeEvent.startOffset - measureOffset) / (float)measureLength);
            float diff = (factor * measureLength) - (note.timeEvent.startOffset - measureOffset);
            // A start on a bar line, or within epsilon before it, ignores that line and counts
            // from the next one, so a note starting on the beat is not taken as crossing.
            if (diff < epsilonLength)
            {
                //Skip a line (or go to the next), is too near on the left side:
                while (diff + (measureLength * (result + 1)) < note.correctedLength - epsilonLength)
                {
                    result++;
                }
            }
            else
            {
                //Tolerance-corrected while-loop:
                while (diff + (measureLength * result) < note.correctedLength - epsilonLength)
                {
                    result++;
                }
            }
            // Each note adds at most 1, however many bar lines it spans. Example, with epsilon 15:
            // start 1900 and corrected length 500 give diff 20, and 20 < 485, so the note counts.
            // Start 1910 and length 100 give diff 10, which skips to the next line, and 1930 < 85
            // fails, so it doesn't count.
            return result > 0 ? 1 : 0;
        }

        /// <summary>
        /// calcuates any "non-natural" note lengths.
        /// </summary>
        /// <param name="baseLength">the base, natural note length to calculate from</param>
        /// <param name="baseFraction">the base note length, as a fraction</param>
        private void calculateNoteDurations(float baseLength, Fraction baseFraction)
        {
            List<PointF_2D> notesPerFraction = new List<PointF_2D>();
            foreach (MidiInstrumentTrack track in instruments)
            {
                foreach (MidiTimeEvent timeEvent in track.TimeEvents)
                {
                    foreach (MidiNoteEntry noteEvent in timeEvent.commands.OfType<MidiNoteEntry>())
                    {
                        float length = noteEvent.length;
                        float div = baseLength;
                        // For notes shorter than a quarter, div becomes the shortest halving of
                        // the base that is still at least the note's length. For example, 200
                        // ticks with a 480 base halve to 120 and double back to 240. Longer notes
                        // are skipped.
                        if (noteEvent.length < baseLength)
                        {
                            while (noteEvent.length < div)
                            {
                                div /= 2;
                            }
                            div *= 2;
                        }
                        else if (noteEvent.length > baseLength)
                        {
                            continue;
                        }
                        // A pair is kept only when the note fills more than 85% of div, so 200 /
                        // 240 ≈ 0.83 is left out.
                        if ((length / div) > 0.85)
                        {
                            notesPerFraction.Add(new PointF_2D(length, div));
                        }
                    }
                }
            }
            // This second pass sets duration and correctedLength on every note of every track.
            foreach (MidiInstrumentTrack track in instruments)
            {
                foreach (MidiTimeEvent timeEvent in track.TimeEvents)
                {
                    foreach (MidiNoteEntry noteEvent in timeEvent.commands.OfType<MidiNoteEntry>())
                    {
                        setMidiNoteLength(baseLength, baseFraction, noteEvent);
                    }
                }
            }
        }

        /// <summary>
        /// connects each midi note entry through a note length correlation dictionary that gives it an actual length correlation
        /// </summary>
        /// <param name="baseLength"></param>
        /// <param name="baseFraction"></param>
        /// <param name="note"></param>
        private void setMidiNoteLength(float baseLength, Fraction baseFraction, MidiNoteEntry note)
        {
            // Splits the length into whole quarters plus a remainder fraction. Example with 480
            // ticks per 1/4: 700 ticks give a ratio of 1.458, which is 1 whole base and a
            // remainder of 0.458. 0.458 misses both thresholds at 1/4, doubles to 0.917 at 1/8 and
            // matches there, so the duration is 1/4 + 1/8 = 3/8.
            Fraction decFraction;
            int currentBaseLengthCount;

            //Get the ratio of the specified note length and the base note length:
            float ratio = note.length / baseLength;

            //Use the correlated note-on to note-on length, if there is one
            if (lengthCorrelationDict.ContainsKey(note.length))
            {
                // A correlated on-to-on length replaces the held one, so a note released early is
                // timed by where the next note starts.
                ratio = lengthCorrelationDict[note.length] / baseLength;
            }

            //Get a fractional representation of the ratio:
            findLengthToBaseLengthFraction(ratio, baseFraction, out decFraction, out currentBaseLengthCount);

            note.duration = new Fraction(currentBaseLengthCount * baseFraction.Numerator, baseFraction.Denominator, 0, true);

            // && binds tighter than ||, so the remainder is dropped when more than 3 bases come
            // with a denominator above 16, or whenever the denominator exceeds 128.
            if (currentBaseLengthCount > 3 && decFraction.Denominator > 16 || decFraction.Denominator > 128)
            {
                decFraction = new Fraction(0, 1, 0, true);
            }
            note.duration.add(decFraction);

            // Turns the result back into ticks for getMeasureBorderHits. Example: 1 base plus 1/8
            // ÷ 1/4 gives 1.5 bases, × 480 = 720 ticks.
            note.correctedLength = (int)Math.Round((currentBaseLengthCount + (decFraction.RealValue / baseFraction.RealValue)) * baseLength);
        }

        /// <summary>
        /// Calculates the base note duration out of all note durations.
        /// </summary>
        /// <param name="list">note durations entries</param>
        /// <param name="ticksPerQuarterNote">size of the quarter note in ticks</param>
        /// <returns>the base note value, in fractional representation</returns>
        private Fraction calculateBaseNoteDuration(List<NoteLengthEntry> list, float ticksPerQuarterNote)
        {
            // The returned base is 1/4 in every case; the loop below only fills each entry's
            // fields.
            Fraction baseFraction = new Fraction(1, 4, 0, true);
            if (list.Count > 0)
            {
                //Calculate values for the entries in list
                float length = ticksPerQuarterNote;
                list[0].FractionalDuration = baseFraction;
                for (int i = 0; i < list.Count; i++)
                {
                    NoteLengthEntry entry = list[i];
                    Fraction calcFraction;
                    int countOfCurrentBaseLength;
                    // Each grouped on-to-on length is expressed as whole quarters plus a
                    // remainder, as in setMidiNoteLength, with the same rule for dropping fine
                    // remainders.
                    float ratio = entry.Length / length;
                    findLengthToBaseLengthFraction(ratio, baseFraction, out calcFraction, out countOfCurrentBaseLength);
                    entry.FractionalDuration = calcFraction;
                    entry.numberOfBaseDurations = countOfCurrentBaseLength;

                    entry.BaseMultipleFraction = new Fraction(countOfCurrentBaseLength * baseFraction.Numerator, baseFraction.Denominator, 0, true);
                    entry.TotalFraction = entry.BaseMultipleFraction;

                    if (countOfCurrentBaseLength > 3 && entry.FractionalDuration.Denominator > 16 || entry.FractionalDuration.Denominator > 128)
                    {
                        entry.FractionalDuration = new Fraction(0, 1, 0, true);
                    }
                    entry.TotalFraction.add(entry.FractionalDuration);
                }
            }
            //Return number of base length amount
            return baseFraction;
        }

        /// <summary>
        /// converts a decimal ratio to a fractional representation
        /// </summary>
        /// <param name="ratio"></param>
        /// <param name="baseFraction"></param>
        /// <param name="baseFractionalFraction"></param>
        /// <param name="baseFractionCounter"></param>
        private void findLengthToBaseLengthFraction(float ratio, Fraction baseFraction, out Fraction baseFractionalFraction, out int baseFractionCounter)
        {
            // Whole bases are counted off first. A ratio of exactly 1 stays at 0 bases and returns
            // the full base as its remainder, and a ratio of 2.0 gives 1 base plus a full base.
            baseFractionCounter = 0;
            //The base length frac minus the falling edge per 100 percent
            while (ratio > 1)
            {
                ratio--;
                baseFractionCounter++;
            }

            // limit caps how often the divisor may be halved: 4 times below one base, 2 times from
            // one to four bases, and once above four, so longer notes get coarser remainders.
            int limit = 4;

            if (baseFractionCounter >= 1)
            {
                limit = 2;
            }

            if (baseFractionCounter > 4)
            {
                limit = 1;
            }

            int denominatorIncreaseCount = 0;

            Fraction baseFractionDivisor = new Fraction(baseFraction.Numerator, baseFraction.Denominator, 0, true);
            while (true)
            {
                // Below one base, the ratio is matched to the whole divisor or to 7/8, 3/4, 2/3 or
                // 1/2 of it; from one base up, only to the whole divisor or half of it. Example:
                // 0.3 bases match nothing at 1/4, become 0.6 at 1/8 and match 2/3 of it, giving
                // 2/(3·8), a 1/12 value.
                if (baseFractionCounter < 1)
                {
                    //This base length equals at least the base fractional fraction
                    if (ratio > 0.88)
                    {
                        baseFractionalFraction = Fraction.createFromFraction(baseFractionDivisor);
                        break;
                    }
                    if (ratio > 0.8125)
                    {
                        baseFractionalFraction = new Fraction(7 * baseFractionDivisor.Numerator, 8 * baseFractionDivisor.Denominator, 0, true);
                        break;
                    }
                    if (ratio > 0.675)
                    {
                        baseFractionalFraction = new Fraction(3 * baseFractionDivisor.Numerator, 4 * baseFractionDivisor.Denominator, 0, true);
                        break;
                    }
                    if (ratio > 0.55)
                    {
                        baseFractionalFraction = new Fraction(2 * baseFractionDivisor.Numerator, 3 * baseFractionDivisor.Denominator, 0, true);
                        break;
                    }

                    if (ratio > 0.4687)
                    {
                        baseFractionalFraction = new Fraction(baseFractionDivisor.Numerator, 2 * baseFractionDivisor.Denominator, 0, true);
                        break;
                    }
                }
                else
                {
                    //This length count covers an additional base length amount, so this relates in a more sensitive equality mapping:
                    if (ratio > .75)
                    {
                        baseFractionalFraction = Fraction.createFromFraction(baseFractionDivisor);
                        break;
                    }

                    if (ratio > 0.4687)
                    {
                        baseFractionalFraction = new Fraction(baseFractionDivisor.Numerator, 2 * baseFractionDivisor.Denominator, 0, true);
                        break;
                    }
                }
                baseFractionDivisor = new Fraction(baseFractionDivisor.Numerator, 2 * baseFractionDivisor.Denominator, 0, true);
                ratio *= 2;
                denominatorIncreaseCount++;
                // Past the limit, the last halved divisor is returned whatever the ratio, so a
                // zero-length note with a 1/4 base ends at 1/4 halved five times, 1/128.
                if (denominatorIncreaseCount > limit)
                {
                    baseFractionalFraction = baseFractionDivisor;
                    break;
                }
            }
        }

        /// <summary>
        /// parses midi events into field level and dictionary objects. fills the timestamped keys right away (after a note on message. note off)
        /// </summary>
        /// <returns>number of ticks the sequence lasts</returns>
        private int parseMidiEvents()
        {
            // Reset once per read, before all tracks, so the first tempo event in any track wins.
            microsecondsPerQuarterNote = 0;
            // Histograms keyed by tick distance and shared by all tracks; they become the sorted
            // lists at the end.
            Dictionary<int, int> onToOnIndexDict = new Dictionary<int, int>();
            Dictionary<int, int> onToOffIndexDict = new Dictionary<int, int>();
            int maxTick = 0;

            ArrayList fileTracks = sequence.GetTracks;


            foreach (Sequence.TrackInfo fileTrack in fileTracks)
            {
                Track customReadingTrack = fileTrack.trk;
                // Per track, the time event where each key last started sounding; note-offs are
                // matched by key number only, across all channels of the track.
                Dictionary<int, MidiTimeEvent> onNoteTimeEvents = new Dictionary<int, MidiTimeEvent>();
                Dictionary<int, KeyValuePair<int, int>> onPauseTimeOffsetDict = new Dictionary<int, KeyValuePair<int, int>>();
                //Pass through all notes
                int aggregatedOffset = 0;
                int lastNoteOffAggregatedOffset = 0;
                // Starts of the notes that ended since the last note-on; the next note-on measures
                // its distance to each of them.
                List<int> unsettledNoteStarts = new List<int>();

                MidiInstrumentTrack instrumentTrack = new MidiInstrumentTrack();

                // The sum and count of note-on keys give the track's average key, which
                // GetNearestClef uses.
                int analyzedAverageKeys = 0;
                int totalAverageKeys = 0;

                // create the initial time event
                MidiTimeEvent activeTimeEvent = new MidiTimeEvent(aggregatedOffset);
                // An event at tick 0 is created up front, so every kept track has at least one
                // time event.
                instrumentTrack.TimeEvents.Add(activeTimeEvent);

                foreach (MidiEvent midiEvent in customReadingTrack.MidiEventsList)
                {
                    // Event ticks are summed, so aggregatedOffset is the absolute tick, and events
                    // at the same tick share one time event.
                    aggregatedOffset += midiEvent.Ticks;
                    //Create new time event if necessary
                    if (activeTimeEvent.startOffset != aggregatedOffset)
                    {
                        activeTimeEvent = new MidiTimeEvent(aggregatedOffset);
                        instrumentTrack.TimeEvents.Add(activeTimeEvent);
                    }
                    if (midiEvent.Message is ChannelMessage)
                    {
                        ChannelMessage cMsg = (ChannelMessage)midiEvent.Message;
                        // if event is note on, and second byte is 0 (which means volume == 0), convert to note off
                        if (cMsg.Command == ChannelCommand.NoteOn && cMsg.Data2 == 0)
                        {
                            cMsg.Command = ChannelCommand.NoteOff;
                        }

                        switch (cMsg.Command)
                        {
                            case ChannelCommand.NoteOn:
                                // first data byte is always the pitch of the note
                                int noteEventKey = cMsg.Data1;
                                analyzedAverageKeys += noteEventKey;
                                totalAverageKeys++;
                                int keyCorrelationDictValue = noteEventKey % 12;
                                if (keyDict.ContainsKey(keyCorrelationDictValue))
                                {
                                    keyDict[keyCorrelationDictValue]++;
                                }
                                else
                                {
                                    keyDict.Add(keyCorrelationDictValue, 1);
                                }
                                // keep track of where the note started, so its note off event can be assigned to it
                                if (onNoteTimeEvents.ContainsKey(noteEventKey))
                                {
                                    // A repeated note-on of a key that is still sounding replaces
                                    // its start, so only the later start gets a note entry when
                                    // the note-off comes.
                                    onNoteTimeEvents[noteEventKey] = activeTimeEvent;
                                }
                                else
                                {
                                    onNoteTimeEvents.Add(noteEventKey, activeTimeEvent);
                                }
                                // count the on-to-on durations of the notes that ended since the last note on
                                foreach (int prevNoteStart in unsettledNoteStarts)
                                {
                                    // Example: a note from tick 0 that ended at 400, followed by a
                                    // note-on at 480, adds 480 to the on-to-on histogram.
                                    int noteLength = aggregatedOffset - prevNoteStart;
                                    if (onToOnIndexDict.ContainsKey(noteLength))
                                    {
                                        onToOnIndexDict[noteLength]++;
                                    }
                                    else
                                    {
                                        onToOnIndexDict.Add(noteLength, 1);
                                    }
                                }
                                unsettledNoteStarts.Clear();
                                break;
                            case ChannelCommand.NoteOff:
                                int noteEndIndex = cMsg.Data1;
                                // A note-off without a known start is ignored.
                                if (onNoteTimeEvents.ContainsKey(noteEndIndex))
                                {
                                    MidiTimeEvent onNote = onNoteTimeEvents[noteEndIndex];
                                    unsettledNoteStarts.Add(onNote.startOffset);
                                    int offLength = aggregatedOffset - onNote.startOffset;
                                    if (onToOffIndexDict.ContainsKey(offLength))
                                    {
                                        onToOffIndexDict[offLength]++;
                                    }
                                    else
                                    {
                                        onToOffIndexDict.Add(offLength, 1);
                                    }
                                    onNoteTimeEvents.Remove(noteEndIndex);
                                    // The note entry goes to the time event where the note
                                    // started, not where it ended, and carries its held length in
                                    // ticks.
                                    onNote.commands.Add(new MidiNoteEntry
                                    {
                                        key = noteEndIndex,
                                        length = offLength,
                                        timeEvent = onNote
                                    });
                                    // maxTick is the latest note-off over all tracks, the sheet's
                                    // length in ticks.
                                    maxTick = Math.Max(maxTick, aggregatedOffset);
                                    lastNoteOffAggregatedOffset = aggregatedOffset;
                                }
                                break;
                            case ChannelCommand.ProgramChange:
                                // first data byte is the new program number (instrument ID)
                                int midiInstId = cMsg.Data1;
                                // The last program change in the track decides its instrument.
                                instrumentTrack.MidiInstrumentId = midiInstId;
                                break;
                            default:
                                break;
                        }
                    }
                    else if (midiEvent.Message is MetaMessage)
                    {
                        MetaMessage metaMsg = (MetaMessage)midiEvent.Message;
                        switch (metaMsg.Type)
                        {
                            case MetaType.Tempo:
                                // Only the first tempo in the file is kept. If no tempo event
                                // appears this stays 0, and the sheet gets MIDI's default tempo.
                                if (microsecondsPerQuarterNote == 0)
                                {
                                    microsecondsPerQuarterNote = MetaMessage.PackTempo(metaMsg);
                                }
                                break;
                            case MetaType.Copyright:
                                string copyRight = metaMsg.GetDataAsString();
                                break;
                            case MetaType.KeySignature:
                                int keyAccidentals = metaMsg.GetKeySignatureAccidentals();
                                int keyMode = metaMsg.GetKeySignatureMode();
                                KeyEnum keyEnum = KeyEnum.MAJOR;
                                if (keyMode == 1)//minor key
                                {
                                    keyEnum = KeyEnum.MINOR;
                                }
                                // Key signatures, time signatures and lyrics are stored as
                                // commands on the time event at their tick.
                                KeyInstruction ki = new KeyInstruction((short)keyAccidentals, keyEnum);
                                activeTimeEvent.commands.Add(ki);
                                break;
                            case MetaType.TimeSignature:
                                int nominator = metaMsg.GetTimeSignatureNumerator();
                                int denominator = metaMsg.GetTimeSignatureDenomiator();
                                RhythmInstruction ri = new RhythmInstruction(new Fraction(nominator, denominator, 0, false), RhythmSymbolEnum.NONE);
                                activeTimeEvent.commands.Add(ri);
                                break;
                            case MetaType.Text:
                                string text = metaMsg.GetDataAsString();
                                break;
                            case MetaType.Lyric:
                                string textMessage = metaMsg.GetDataAsString();
                                // Every lyric is created as verse 1; CreateInstrumentsAndNotes
                                // attaches it only where notes share its tick.
                                LyricsEntry le = new LyricsEntry(textMessage, 1, null, null);
                                activeTimeEvent.commands.Add(le);
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Tracks without any note-on are left out, so instrument indices count only
                // note-bearing tracks.
                if (totalAverageKeys > 0)
                {
                    instrumentTrack.hasNotes = true;
                    instrumentTrack.AverageKey = (float)analyzedAverageKeys / totalAverageKeys;
                    instruments.Add(instrumentTrack);
                }

            }


            // Sorting by count, most frequent first, is what the early break in mapNoteLengths
            // relies on.
            onToOnDurationDict = onToOnIndexDict.OrderByDescending(x => x.Value).ToList();
            onToOffDurationDict = onToOffIndexDict.OrderByDescending(x => x.Value).ToList();

            return maxTick;
        }

        /// <summary>
        /// groups the note length entries together into sortable lists
        /// </summary>
        /// <param name="dict"></param>
        private List<NoteLengthEntry> groupNoteLengths(List<KeyValuePair<int, int>> dict)
        {
            // Wraps each (length, count) pair in list order, so the most frequent length stays
            // first.
            List<NoteLengthEntry> entries = new List<NoteLengthEntry>();
            foreach (KeyValuePair<int, int> pair in dict)
            {
                entries.Add(new NoteLengthEntry(pair));
            }
            return entries;
        }

        /// <summary>
        /// estimates a note length by microsecond length
        /// </summary>
        /// <param name="lengthInMicroseconds"></param>
        /// <returns></returns>
        private Fraction estimateBaseNoteLength(float lengthInMicroseconds)
        {
            // Example: 300000 microseconds fall between 200000 and 400000 and give 1/8; exactly
            // 1000000 gives 1/4, and exactly 200000 gives 1/8.
            if (lengthInMicroseconds > 1000000)
            {
                return new Fraction(1, 2, 0, true);
            }
            else if (lengthInMicroseconds < 200000)
            {
                return new Fraction(1, 16, 0, true);
            }
            else if (lengthInMicroseconds < 400000)
            {
                return new Fraction(1, 8, 0, true);
            }
            else
            {
                return new Fraction(1, 4, 0, true);
            }
        }

        /// <summary>
        /// converts a midi file to an openscore music sheet
        /// </summary>
        public IMusicSheet createIMusicSheet(Stream sheet, string path, string title = null)
        {
            // The file is read in full first, and the path and title are set afterwards; a null or
            // empty title falls back to the file name without its extension.
            MusicSheet musicSheet = readMusicSheet(sheet);
            musicSheet.Path = path;
            if (string.IsNullOrEmpty(title))
            {
                musicSheet.Title.Text = Path.GetFileNameWithoutExtension(path);
            }
            else
            {
                musicSheet.Title.Text = title;
            }
            return musicSheet;
        }

        public LibrarySheet readMusicSheetParameters(ref LibrarySheet sheetObject, Stream sheet, string path)
        {
            // Runs the whole conversion to fill the caller's object, which is changed through ref
            // and also returned; its title comes from the file name only.
            MusicSheet s = readMusicSheet(sheet);
            sheetObject.Composer = s.ComposerString;
            sheetObject.Title = Path.GetFileNameWithoutExtension(path);
            sheetObject.BPM = s.UserStartTempoInBPM;
            sheetObject.Filename = path;
            sheetObject.ZoomLevel = s.PageWidth;
            return sheetObject;
        }

        /// <summary>
        /// Internal structure used for computing tuplet groups.
        /// </summary>
        private class TupletBuilder
        {
            /// <summary>
            /// The prime that started the group; the group is complete once its summed length's
            /// denominator no longer has this factor.
            /// </summary>
            public int DenomBase;
            /// <summary>
            /// Shortest length added so far; createTuplets only adds later notes of exactly this
            /// length.
            /// </summary>
            public Fraction smallestFraction;
            /// <summary>
            /// One inner list per timestamp, each holding the notes of one staff entry; the lists
            /// are kept in timestamp order.
            /// </summary>
            public List<List<Note>> TupletVoiceEntries = new List<List<Note>>();

            public TupletBuilder(int denom, Note start)
            {
                DenomBase = denom;
                smallestFraction = start.Length;
                List<Note> list = new List<Note>();
                list.Add(start);
                TupletVoiceEntries.Add(list);
            }

            /// <summary>
            /// A note earlier than the first group opens a new group at the front; a note at an
            /// existing group's timestamp joins that group, and any other note opens a group at the
            /// end.
            /// </summary>
            public void Add(Note note)
            {
                if (smallestFraction > note.Length)
                {
                    smallestFraction = note.Length;
                }
                Fraction tS = note.ParentStaffEntry.Timestamp;
                if (tS < TupletVoiceEntries.First()[0].ParentStaffEntry.Timestamp)
                {
                    List<Note> newList = new List<Note>();
                    newList.Add(note);
                    TupletVoiceEntries.Insert(0, newList);
                    return;
                }
                foreach (List<Note> tupletList in TupletVoiceEntries)
                {
                    if (Equals(tupletList[0].ParentStaffEntry.Timestamp, tS))
                    {
                        tupletList.Add(note);
                        return;
                    }
                }
                List<Note> list = new List<Note>();
                list.Add(note);
                TupletVoiceEntries.Add(list);
            }

            /// <summary>
            /// The sum counts one note per group and needs an even denominator that DenomBase does
            /// not divide.
            /// </summary>
            public bool TupletIsComplete()
            {
                Fraction Length = calcTotalLength();
                return Length.Denominator % 2 == 0 && Length.Denominator % DenomBase != 0;
            }

            /// <summary>
            /// Creates one tuplet with one note list per timestamp, and for each list a fraction
            /// twice its first note's length, so 1/12 gives 2/12. Setting NoteTuplet on every note
            /// makes createTuplets skip these notes afterwards.
            /// </summary>
            public void Finalize()
            {
                Tuplet tuplet = new Tuplet(TupletVoiceEntries.Count);
                foreach (List<Note> tupletList in TupletVoiceEntries)
                {
                    tuplet.Notes.Add(tupletList);
                    tuplet.Fractions.Add(new Fraction(tupletList[0].Length.Numerator * 2, tupletList[0].Length.Denominator, 0, true));
                    foreach (Note n in tupletList)
                    {
                        n.NoteTuplet = tuplet;
                    }
                }
            }

            /// <summary>
            /// Only each group's first note counts, so a chord in a group adds its length once.
            /// </summary>
            private Fraction calcTotalLength()
            {
                Fraction totalLength = new Fraction(0, 1, 0, true);
                foreach (List<Note> l in TupletVoiceEntries)
                {
                    totalLength.add(l[0].Length);
                }
                return totalLength;
            }
        }
    }
}
