using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GalmeTix.FileIO;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.FileIO;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Rendering;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// Lays scores out as the core does (PsSheetCalculator through AdvancedMusicSheet) and checks
    /// the geometry: measures fill systems left to right, systems stack without overlap, notes
    /// follow time, expressions sit outside the staff.
    /// </summary>
    // Runs apart from the cores' tests: they share the static symbol sizes and text measurer.
    [Collection("Android host")]
    public class GraphicalLayoutTests
    {
        /// <summary>
        /// Every character is half as wide as the font is high.
        /// </summary>
        private class FixedWidthTextMeasurer : ITextMeasurer
        {
            public float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style) => 0.5f * (text ?? "").Length;
        }

        /// <summary>
        /// The score of the reading tests: flute and piano, four measures with a tie, a tuplet,
        /// lyrics, a tempo word, a repeat with two endings and a key and clef change.
        /// </summary>
        internal static string testScore() => File.ReadAllText("data/MusicalScoreTest.musicxml");

        internal static string singlePart(string measureContent) =>
            "<score-partwise version=\"3.1\"><part-list><score-part id=\"P1\"><part-name>Flute</part-name></score-part></part-list>"
            + "<part id=\"P1\"><measure number=\"1\"><attributes><divisions>1</divisions><time><beats>4</beats><beat-type>4</beat-type></time>"
            + $"<clef><sign>G</sign><line>2</line></clef></attributes>{measureContent}</measure></part></score-partwise>";

        internal static MusicSheet read(string xml)
        {
            TestLogger.Install();
            var reader = new MusicSheetReader(new List<IAfterSheetReadingModule> { new DynamicsCalculator(), new TemposCalculator() });
            XDocument document = MusicXMLReader.loadXDocument(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            MusicSheet sheet = reader.createMusicSheet(new XDocumentElement(document.Root), "test.xml");
            sheet.MusicPartManager.init();
            return sheet;
        }

        internal static AdvancedMusicSheet layout(MusicSheet sheet, float pageWidth, ITextMeasurer measurer = null)
        {
            measurer = measurer ?? new FixedWidthTextMeasurer();
            GraphicalLabel.TextMeasurer = measurer;
            MusicSheetCalculator.TextMeasurer = measurer;
            MusicSheetCalculator.TransposeCalculator = new TransposeCalculator();
            FontInfo.initialize(measurer);
            sheet.PageWidth = pageWidth;
            return new AdvancedMusicSheet(sheet, new PsSheetCalculator());
        }

        private static List<MusicSystem> systems(GraphicalMusicSheet gms) => gms.MusicPages.SelectMany(p => p.MusicSystems).ToList();

        [Fact]
        public void LayoutFillsSystemsStacksThemAndOrdersNotesByTime()
        {
            int wideSystems = 0;
            AdvancedMusicSheet gms = layout(read(testScore()), 120f);
            // The title (CenterTop) hangs centred below its position.
            BoundingBox title = gms.Title.PositionAndShape;
            Assert.True(title.BorderRight > 0 && title.BorderLeft == -title.BorderRight && title.BorderTop == 0 && title.BorderBottom > 0);
            foreach (float width in new[] { 120f, 40f })
            {
                gms.ParentMusicSheet.PageWidth = width;
                gms.reCalculate();
                List<MusicSystem> all = systems(gms);
                foreach (GraphicalMeasure measure in gms.MeasureList.SelectMany(column => column))
                {
                    Assert.Single(all, s => s.StaffLines.Any(l => l.Measures.Contains(measure)));
                    StaffLine line = measure.ParentStaffLine;
                    Assert.True(measure.PositionAndShape.RelativePosition.X + measure.PositionAndShape.BorderRight <= line.PositionAndShape.BorderRight + 0.01f);
                    var entries = measure.staffEntries.OrderBy(e => e.getAbsoluteTimestamp().RealValue).ToList();
                    for (int i = 1; i < entries.Count; i++)
                        Assert.True(entries[i].PositionAndShape.AbsolutePosition.X > entries[i - 1].PositionAndShape.AbsolutePosition.X);
                }
                // Staff lines end with their last measure, also on the last system.
                foreach (StaffLine line in all.SelectMany(s => s.StaffLines))
                    Assert.Equal(line.Measures.Last().PositionAndShape.RelativePosition.X + line.Measures.Last().PositionAndShape.BorderRight, line.PositionAndShape.BorderRight, 3);
                // A system's box, which its image is drawn into, ends with its last barline (past the instrument labels too).
                Assert.All(all, s => Assert.Equal(s.SystemLines.Max(l => l.PositionAndShape.RelativePosition.X + l.PositionAndShape.BorderRight), s.PositionAndShape.BorderRight, 3));
                for (int i = 1; i < all.Count; i++)
                {
                    BoundingBox upper = all[i - 1].PositionAndShape, lower = all[i].PositionAndShape;
                    Assert.True(upper.AbsolutePosition.Y + upper.BorderBottom <= lower.AbsolutePosition.Y + lower.BorderTop);
                }
                if (width == 120f)
                    wideSystems = all.Count;
                else
                    Assert.True(all.Count > wideSystems);
            }
        }

        [Fact]
        public void ExpressionsLyricsAndEndingsSitOutsideTheStaff()
        {
            AdvancedMusicSheet gms = layout(read(testScore()), 120f);
            PsStaffLine flute = (PsStaffLine)systems(gms)[0].StaffLines[0];
            float staffTop = flute.PositionAndShape.AbsolutePosition.Y, staffBottom = staffTop + EngravingRules.Rules.StaffHeight;
            List<BoundingBox> above = flute.AbstractExpressions
                .Select(e => e is GraphicalInstantaniousTempoExpression tempo ? tempo.GetGraphicalLabel.PositionAndShape : e.PositionAndShape)
                .Concat(flute.GraphicalEndings.Select(e => e.Label.PositionAndShape)).ToList();
            Assert.Equal(new[] { "1.", "2." }, flute.GraphicalEndings.Select(e => e.Label.Label.Text));
            Assert.Equal(3, above.Count);
            Assert.All(above, box => Assert.True(box.AbsolutePosition.Y + box.BorderBottom <= staffTop));
            BoundingBox lyric = gms.MeasureList[0][0].staffEntries[0].LyricsEntries.Single().GraphicalLabel.PositionAndShape;
            Assert.True(lyric.AbsolutePosition.Y + lyric.BorderTop >= staffBottom);
        }

        [Fact]
        public void TransposeAndRecalculateMovesNoteHead()
        {
            MusicSheet sheet = read(testScore());
            AdvancedMusicSheet gms = layout(sheet, 120f);
            float before = firstNoteHeightInStaff(gms);
            sheet.Transpose = 2;
            gms.reCalculate();
            Assert.Equal(before - 0.5f, firstNoteHeightInStaff(gms), 3);
        }

        /// <summary>
        /// The canvas makes one paint per style in declaration order and drawing code picks them by
        /// number (0 black, 7 the selection markers); the music font has one glyph per symbol.
        /// </summary>
        [Fact]
        public void EveryRenderStyleHasItsColourAndEverySymbolItsOwnGlyph()
        {
            Assert.All(System.Enum.GetValues<RenderStyle>(), style => Assert.True(ColorMapper.ColorsDict.ContainsKey(style)));
            Assert.Equal(new[] { 0, 7 }, new[] { (int)RenderStyle.BlackFill, (int)RenderStyle.StartEndMarker });
            MusicSymbol[] symbols = System.Enum.GetValues<MusicSymbol>();
            Assert.Equal(symbols.Length, symbols.Select(symbol => FontInfo.Info.getString(symbol)).Distinct().Count());
        }

        /// <summary>
        /// Y of the first note head below its staff line's top line, in staff spaces.
        /// </summary>
        private static float firstNoteHeightInStaff(GraphicalMusicSheet gms)
        {
            GraphicalStaffEntry entry = gms.MeasureList[0][0].staffEntries[0];
            return entry.GraphicalVoiceEntries[0].Notes[0].PositionAndShape.AbsolutePosition.Y
                   - entry.ParentMeasure.ParentStaffLine.PositionAndShape.AbsolutePosition.Y;
        }

        [Theory]
        [InlineData("")]
        [InlineData("<note><pitch><step>C</step><octave>5</octave></pitch><duration>4</duration><type>whole</type></note>")]
        public void EmptyOrOneNoteSheetLaysOut(string content)
        {
            AdvancedMusicSheet gms = layout(read(singlePart(content)), 120f);
            Assert.Single(systems(gms));
            Assert.Single(gms.MeasureList[0][0].staffEntries);
        }

        /// <summary>
        /// The letters of a dynamic sit side by side, centred on the expression's position.
        /// </summary>
        [Fact]
        public void DynamicLettersAreCentred()
        {
            AdvancedMusicSheet gms = layout(read(singlePart("<direction placement=\"below\"><direction-type><dynamics><ff/></dynamics></direction-type></direction>"
                + "<note><pitch><step>C</step><octave>5</octave></pitch><duration>4</duration><type>whole</type></note>")), 120f);
            GraphicalInstantaniousDynamicExpression forte = systems(gms)[0].StaffLines.Cast<PsStaffLine>()
                .SelectMany(l => l.AbstractExpressions).OfType<GraphicalInstantaniousDynamicExpression>().Single();
            List<float> x = forte.ExpressionSymbols.Select(symbol => symbol.PositionAndShape.RelativePosition.X).ToList();
            Assert.Equal(2, x.Count);
            Assert.True(x[1] > 0);
            Assert.Equal(-x[0], x[1], 4);
        }

        /// <summary>
        /// Grace notes after a main note follow it in reading order.
        /// </summary>
        [Fact]
        public void AfterGraceNotesFollowTheMainNoteInOrder()
        {
            string grace(string step) => $"<note><grace/><pitch><step>{step}</step><octave>5</octave></pitch><voice>1</voice><type>16th</type></note>";
            AdvancedMusicSheet gms = layout(read(singlePart("<note><pitch><step>C</step><octave>5</octave></pitch><duration>4</duration><type>whole</type></note>"
                + grace("D") + grace("E"))), 120f);
            List<GraphicalStaffEntry> after = gms.MeasureList[0][0].staffEntries[0].GraceStaffEntriesAfter;
            Assert.Equal(2, after.Count);
            Assert.Equal(NoteEnum.D, after[0].GraphicalVoiceEntries[0].Notes[0].SourceNote.Pitch.FundamentalNote);
            Assert.True(after[0].PositionAndShape.RelativePosition.X < after[1].PositionAndShape.RelativePosition.X);
        }
    }
}
