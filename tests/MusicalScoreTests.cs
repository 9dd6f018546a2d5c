/*
 * Reads MusicXML through one shared MusicSheetReader, which runs dynamics and tempo calculators
 * after reading, and initialises the part manager before a sheet is used. The tests check the
 * structure of the sample score (instruments, measures, pitches, ties, tuplets, lyrics, key and
 * clef instructions) and that a zipped .mxl copy reads the same as the plain file. They also check
 * that a broken score gives null and logs an error, and that library parameters and transposition
 * come out right. Small inline scores are generated to check how repeats and jumps unroll, how
 * dynamics stay with their staff, how a dotted half's note head looks, and how note states are
 * reset. Playback order is found by stepping the part manager's iterator and recording each
 * measure it enters at timestamp 0.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GalmeTix.FileIO;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.FileIO;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// SolnoLor.MusicalScore, source side: reading MusicXML into a MusicSheet as the core and the library do it,
    /// unrolling repetitions, transposing.
    /// </summary>
    public class MusicalScoreTests
    {
        /// <summary>
        /// The path is relative, so it is resolved against the working directory of the test run.
        /// </summary>
        private const string TestScore = "data/MusicalScoreTest.musicxml";

        private static MusicSheetReader createReader()
        {
            // The after-reading modules run in the order listed: dynamics first, then tempos.
            return new MusicSheetReader(new List<IAfterSheetReadingModule> { new DynamicsCalculator(), new TemposCalculator() });
        }

        /// <summary>
        /// One reader reads every sheet, as the core keeps one.
        /// </summary>
        private static readonly MusicSheetReader reader = createReader();

        private static MusicSheet read(XDocument document, string path)
        {
            // A broken score yields null, which is passed back through; the ?. skips init in that
            // case.
            MusicSheet sheet = reader.createMusicSheet(new XDocumentElement(document.Root), path);
            // The part manager must be initialised before getIterator is used, as playedMeasures
            // does.
            sheet?.MusicPartManager.init();
            return sheet;
        }

        private static MusicSheet readXml(string xml)
        {
            return read(MusicXMLReader.loadXDocument(new MemoryStream(Encoding.UTF8.GetBytes(xml))), "inline.xml");
        }

        /// <summary>
        /// Indices of the measures in playback order.
        /// </summary>
        private static List<int> playedMeasures(MusicSheet sheet)
        {
            List<int> order = new List<int>();
            MusicPartManagerIterator iterator = sheet.MusicPartManager.getIterator();
            while (!iterator.EndReached)
            {
                // Each pass of the iterator through a measure adds its index once, when the entry
                // at timestamp 0 comes up. A null or empty entry list makes the comparison false,
                // and a measure with no entry at beat 0 is not counted.
                if (iterator.CurrentVoiceEntries?.Count > 0 && iterator.CurrentVoiceEntries[0].Timestamp.RealValue == 0)
                {
                    order.Add(iterator.CurrentMeasureIndex);
                }
                // The iterator follows playback order, so a backward repeat over measures 0 and 1
                // yields 0, 1, 0, 1, 2.
                iterator.moveToNext();
            }
            return order;
        }

        private static List<Note> notesOfStaff(SourceMeasure measure, int staffIndex)
        {
            // Flattens the given staff's entries into their notes, in entry order.
            return measure.getEntriesPerStaff(staffIndex).SelectMany(se => se.VoiceEntries).SelectMany(ve => ve.Notes).ToList();
        }

        private static string describe(MusicSheet sheet)
        {
            // A single string of pitch/length pairs, used to compare two sheets read from
            // different sources.
            return string.Join(" ", sheet.SourceMeasures.SelectMany(m => m.getNotes()).Select(n => n.Pitch + "/" + n.Length));
        }

        [Fact]
        public void ReadsMusicXmlScore()
        {
            TestLogger.Install();
            MusicSheet sheet;
            using (Stream stream = File.OpenRead(TestScore))
            {
                sheet = read(MusicXMLReader.loadXDocument(stream), TestScore);
            }

            Assert.Equal(new[] { "Flute", "Piano" }, sheet.Instruments.Select(i => i.Name));
            // The measure numbers come from the file, while the indices used below start at 0.
            Assert.Equal(new[] { 1, 2, 3, 4 }, sheet.SourceMeasures.Select(m => m.MeasureNumber));
            Assert.All(sheet.SourceMeasures, m => Assert.Equal(new Fraction(1, 1), m.Duration));
            // Each measure lasts one whole note, so the fourth measure starts at 3.
            Assert.Equal(new Fraction(3, 1), sheet.SourceMeasures[3].AbsoluteTimestamp);

            List<Note> first = notesOfStaff(sheet.SourceMeasures[0], 0);
            Assert.Equal(new[] { NoteEnum.C, NoteEnum.D, NoteEnum.E }, first.Select(n => n.Pitch.FundamentalNote));
            // Adding XmlOctaveDifference to Octave gives the octave number used in MusicXML, which
            // is 5 here.
            Assert.All(first, n => Assert.Equal(5, n.Pitch.Octave + Pitch.XmlOctaveDifference));
            Assert.Equal(new[] { new Fraction(1, 4), new Fraction(1, 4), new Fraction(1, 2) }, first.Select(n => n.Length));
            Assert.Equal("Hal", first[0].ParentVoiceEntry.LyricsEntries[1].Text);
            Assert.Equal(new Fraction(1, 1), notesOfStaff(sheet.SourceMeasures[0], 1).Single().Length);

            // E tied over the bar line, then a triplet with F sharp
            List<Note> second = notesOfStaff(sheet.SourceMeasures[1], 0);
            // Both halves of the tie share one NoteTie object.
            Assert.Same(first[2].NoteTie, second[0].NoteTie);
            // The tie lasts 3/4: the half-note E in measure 1 plus the quarter it continues into
            // in measure 2.
            Assert.Equal(new Fraction(3, 4), first[2].NoteTie.Duration);
            Assert.Equal(AccidentalEnum.SHARP, second[1].Pitch.Accidental);
            Assert.All(second.Skip(1).Take(3), n => Assert.Same(second[1].NoteTuplet, n.NoteTuplet));
            Assert.Equal(3, second[1].NoteTuplet.TupletLabelNumber);
            // An eighth-note triplet gives 1/8 × 2/3 = 1/12 per note.
            Assert.Equal(new Fraction(1, 12), second[2].Length);
            // The quarter E (1/4) plus three triplet notes (3 × 1/12 = 1/4) places the fifth entry
            // at 1/2.
            Assert.Equal(new Fraction(1, 2), second[4].ParentVoiceEntry.Timestamp);

            // key change to D major in the 2nd ending; the piano's bass clef shows at the end of measure 3
            Assert.Equal(0, sheet.SourceMeasures[0].FirstInstructionsStaffEntries[0].Instructions.OfType<KeyInstruction>().Single().Key);
            // Index 1 is the first piano staff, since the flute has staff 0; Key 2 gives D major's
            // two sharps.
            Assert.Equal(2, sheet.SourceMeasures[3].FirstInstructionsStaffEntries[1].Instructions.OfType<KeyInstruction>().Single().Key);
            // The clef change appears among the last instructions of measure 3, before the bar
            // line.
            Assert.Equal(ClefEnum.F, sheet.SourceMeasures[2].LastInstructionsStaffEntries[1].Instructions.OfType<ClefInstruction>().Single().ClefType);

            Assert.Equal(120, sheet.getExpressionsStartTempoInBPM());
            // Measure 3 (index 2) repeats back to the start; on the second pass measure index 2 is
            // skipped and the second ending, index 3, is played.
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 3 }, playedMeasures(sheet));
        }

        [Fact]
        public void ReadsCompressedMusicXmlLikeTheUncompressedFile()
        {
            TestLogger.Install();
            MemoryStream mxl = new MemoryStream();
            // leaveOpen is true so that disposing the archive writes it completely while keeping
            // mxl usable.
            using (ZipArchive zip = new ZipArchive(mxl, ZipArchiveMode.Create, true))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("META-INF/container.xml").Open()))
                {
                    // container.xml names the score entry that the reader should load.
                    writer.Write("<container><rootfiles><rootfile full-path=\"score.musicxml\"/></rootfiles></container>");
                }
                using (Stream entry = zip.CreateEntry("score.musicxml").Open())
                using (Stream file = File.OpenRead(TestScore))
                {
                    file.CopyTo(entry);
                }
            }
            // The stream must be rewound before it is read, because writing left it at the end.
            mxl.Position = 0;

            MusicSheet fromMxl = read(MusicXMLReader.extractSheetFromMxl(mxl), "score.mxl");
            MusicSheet fromXml;
            using (Stream stream = File.OpenRead(TestScore))
            {
                fromXml = read(MusicXMLReader.loadXDocument(stream), TestScore);
            }

            // Same pitches and lengths, and the same playback order, show that the .mxl path gives
            // the same sheet as the plain file.
            Assert.Equal(describe(fromXml), describe(fromMxl));
            Assert.Equal(playedMeasures(fromXml), playedMeasures(fromMxl));
        }

        [Fact]
        public void BrokenScoreGivesNullAndLogsTheError()
        {
            TestLogger logger = TestLogger.Install();

            // The part refers to id P2, which the part list does not declare, so reading fails and
            // returns null.
            MusicSheet sheet = readXml("<score-partwise><part-list><score-part id=\"P1\"/></part-list><part id=\"P2\"><measure/></part></score-partwise>");

            Assert.Null(sheet);
            // Errors is shared by test classes that run in parallel, and the logger appends to it
            // under the same lock.
            lock (logger.Errors)
                Assert.Contains(logger.Errors, e => e.StartsWith(nameof(MusicSheetReader)));
        }

        [Fact]
        public void ReadsTitleComposerAndInstrumentsForTheLibrary()
        {
            TestLogger.Install();
            LibrarySheet librarySheet = new LibrarySheet(TestScore);
            XDocument document;
            using (Stream stream = File.OpenRead(TestScore))
            {
                document = MusicXMLReader.loadXDocument(stream);
            }

            createReader().readMusicSheetParameters(ref librarySheet, new XDocumentElement(document.Root), TestScore);

            Assert.Equal("Test Piece", librarySheet.Title);
            Assert.Equal("Tester", librarySheet.Composer);
            Assert.Equal(new[] { "Flute", "Piano" }, librarySheet.InstrumentList.Select(i => i.Name));
        }

        [Fact]
        public void TransposingTheSheetMovesPitchesAndKey()
        {
            TestLogger.Install();
            MusicSheet sheet;
            using (Stream stream = File.OpenRead(TestScore))
            {
                sheet = read(MusicXMLReader.loadXDocument(stream), TestScore);
            }
            // Sets a transposition of two half tones, which sheet.Transpose then returns.
            sheet.setMusicSheetParameter(MusicSheetParameters.TRANSPOSE, 2);
            ITransposeCalculator calculator = new TransposeCalculator();
            // The key is passed by ref below, so transposeKey works on this KeyInstruction object
            // rather than on the instruction found in the sheet.
            KeyInstruction key = new KeyInstruction(sheet.SourceMeasures[3].FirstInstructionsStaffEntries[0].Instructions.OfType<KeyInstruction>().Single());
            Note note = notesOfStaff(sheet.SourceMeasures[3], 0).Single();

            // D moved up by two half tones gives E; the key is passed so the spelling follows the
            // key.
            Pitch transposed = calculator.transposePitch(note.Pitch, key, sheet.Transpose);
            calculator.transposeKey(ref key, sheet.Transpose);

            Assert.Equal(note.Pitch.getHalfTone() + 2, transposed.getHalfTone());
            Assert.Equal(NoteEnum.E, transposed.FundamentalNote);
            // D major (2 sharps) moved up a whole tone becomes E major (4 sharps).
            Assert.Equal(4, key.Key);
        }

        /// <summary>
        /// With divisions of 1, a duration of 1 is one quarter, which fills a 1/4 measure.
        /// </summary>
        private const string Quarter = "<note><pitch><step>C</step><octave>4</octave></pitch><duration>1</duration><type>quarter</type></note>";

        private static string words(string text)
        {
            return "<direction><direction-type><words>" + text + "</words></direction-type></direction>";
        }

        /// <summary>
        /// One part in 1/4, one quarter note per measure plus the given direction or barline XML.
        /// </summary>
        private static string score(params string[] measures)
        {
            // Only the first measure carries the divisions and the 1/4 time. Replace turns every
            // capital N into a quarter note, so any other XML passed in must contain no capital N.
            return "<score-partwise><part-list><score-part id=\"P1\"><part-name>P</part-name></score-part></part-list><part id=\"P1\">"
                + string.Concat(measures.Select((m, i) => "<measure number=\"" + (i + 1) + "\">"
                    + (i == 0 ? "<attributes><divisions>1</divisions><time><beats>1</beats><beat-type>4</beat-type></time></attributes>" : "")
                    + m.Replace("N", Quarter) + "</measure>"))
                + "</part></score-partwise>";
        }

        public static IEnumerable<object[]> Jumps()
        {
            // A backward repeat at the end of index 1 plays measures 0 and 1 twice, then 2.
            yield return new object[] { new[] { "N", "N<barline location=\"right\"><repeat direction=\"backward\"/></barline>", "N" }, new[] { 0, 1, 0, 1, 2 } };
            // D.C. al Fine goes back to the start and stops after the measure marked Fine (index
            // 1).
            yield return new object[] { new[] { "N", "N" + words("Fine"), "N" + words("D.C. al Fine") }, new[] { 0, 1, 2, 0, 1 } };
            // D.S. al Coda returns to the segno (index 1), and To Coda at index 2 then jumps to
            // the coda at index 4.
            yield return new object[] { new[] { "N", "<direction><direction-type><segno/></direction-type></direction>N", "N" + words("To Coda"),
                "N" + words("D.S. al Coda"), "<direction><direction-type><coda/></direction-type></direction>N" }, new[] { 0, 1, 2, 3, 1, 2, 4 } };
        }

        [Theory]
        [MemberData(nameof(Jumps))]
        public void RepeatsAndJumpsUnrollInPlaybackOrder(string[] measures, int[] expectedOrder)
        {
            TestLogger.Install();

            MusicSheet sheet = readXml(score(measures));

            Assert.Equal(expectedOrder, playedMeasures(sheet));
        }

        [Fact]
        public void DynamicOfAPianoStaysWithThatPianoWhenAnotherPianoFollows()
        {
            TestLogger.Install();
            string note = "<note><pitch><step>C</step><octave>4</octave></pitch><duration>1</duration><type>quarter</type></note>";

            // Both parts are named Piano. P1 has two staves and its p is placed on staff 2 after a
            // backup to beat 0, so it belongs to staff index 1, while P2 takes staff index 2.
            MusicSheet sheet = readXml("<score-partwise><part-list><score-part id=\"P1\"><part-name>Piano</part-name></score-part>"
                + "<score-part id=\"P2\"><part-name>Piano</part-name></score-part></part-list>"
                + "<part id=\"P1\"><measure number=\"1\"><attributes><divisions>1</divisions><time><beats>1</beats><beat-type>4</beat-type></time><staves>2</staves></attributes>"
                + note.Replace("</type>", "</type><staff>1</staff>") + "<backup><duration>1</duration></backup>"
                + "<direction><direction-type><dynamics><p/></dynamics></direction-type><staff>2</staff></direction>"
                + note.Replace("</type>", "</type><staff>2</staff>") + "</measure></part>"
                + "<part id=\"P2\"><measure number=\"1\"><attributes><divisions>1</divisions><time><beats>1</beats><beat-type>4</beat-type></time></attributes>"
                + note + "</measure></part></score-partwise>");

            // DynListStaves is indexed by staff, so the p appears on P1's lower staff only and not
            // on the following piano with the same name.
            Assert.Single(sheet.DynListStaves[1]);
            Assert.Empty(sheet.DynListStaves[2]);
        }

        [Fact]
        public void DottedHalfNoteHasAHollowHead()
        {
            TestLogger.Install();

            // With divisions of 2, a duration of 6 is three quarters, which exactly fills one 3/4
            // measure.
            MusicSheet sheet = readXml("<score-partwise><part-list><score-part id=\"P1\"><part-name>P</part-name></score-part></part-list><part id=\"P1\">"
                + "<measure number=\"1\"><attributes><divisions>2</divisions><time><beats>3</beats><beat-type>4</beat-type></time></attributes>"
                + "<note><pitch><step>C</step><octave>4</octave></pitch><duration>6</duration><type>half</type><dot/></note>"
                + "</measure></part></score-partwise>");

            Note note = notesOfStaff(sheet.SourceMeasures[0], 0).Single();
            Assert.Equal(new Fraction(3, 4), note.Length);
            // A dotted half is still a half note, so its head is not filled.
            Assert.False(note.HeadShapeFilled);
        }

        /// <summary>
        /// Resetting the note states walks the whole piece, also past a repeat back to the start.
        /// </summary>
        [Fact]
        public void ResettingNoteStatesReachesEveryNotePastARepeat()
        {
            TestLogger.Install();
            // The repeat gives playback 0, 1, 0, 1, 2, so the reset has to walk past the jump back
            // to the start.
            MusicSheet sheet = readXml(score("N", "N<barline location=\"right\"><repeat direction=\"backward\"/></barline>", "N"));
            List<Note> notes = sheet.SourceMeasures.SelectMany(m => m.getNotes()).ToList();
            // Every note is first set to PLAYED so that the reset has something to change.
            notes.ForEach(n => n.State = global::MusicalScore.Enums.NoteState.PLAYED);

            sheet.resetAllNoteStates();

            // Each note, including those in measures played twice, is back to Normal.
            Assert.All(notes, n => Assert.Equal(global::MusicalScore.Enums.NoteState.Normal, n.State));
        }
    }
}
