/*
 * Lays out test scores with the core's layout helpers, draws them through the visualization
 * drawers into renderers that only record what they are given, and compares the recorded
 * primitives in pixels with the graphical layout. RecordingRenderer plays both the window and the
 * system-image back buffers. Each system image becomes the list of items added while its buffer
 * was active, and each bitmap becomes a RecordingBitmap's list of primitives. Most tests use the
 * layout's absolute positions times the drawing scale as the expected pixel places. The note-state
 * and label tests instead check states, redraw queues and label borders directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GalmeTix.FileIO;
using SolnoLor.Common.FileIO;
using MusicalScore.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScoreVisualization;
using SolnoLor.MusicalScoreVisualization.Drawing.PsImplementation;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// Draws laid-out scores through the sheet drawing of SolnoLor.MusicalScoreVisualization into a recording renderer and
    /// checks where staff lines, note heads and cursors land in pixels.
    /// </summary>
    // Runs apart from the cores' tests: they share the static symbol sizes and text measurer.
    [Collection("Android host")]
    public class VisualizationTests
    {
        /// <summary>
        /// A bitmap is the list of primitives drawn into it.
        /// </summary>
        private class RecordingBitmap : I2DPrimitivesToBitmapRenderer
        {
            /// <summary>
            /// Keeps every primitive in the order it is added and drops the layer. draw() returns
            /// this same list, which is why the tests can cast a BackBuffer's Image back to
            /// List&lt;IRenderable&gt;.
            /// </summary>
            public readonly List<IRenderable> Items = new List<IRenderable>();
            public void add(IRenderable renderObject, int layer = 0) => Items.Add(renderObject);
            public object draw() => Items;
            public void disposeBitmap() { }
        }

        /// <summary>
        /// Keeps what is added to the window, and each system image as the list of what was added to it.
        /// </summary>
        private class RecordingRenderer : IImageRenderer, IMusicSheetRenderer
        {
            /// <summary>
            /// Receives items added while no back buffer is active. It is replaced, not cleared, by
            /// createNewImage, so a list handed out earlier by getImage keeps its contents.
            /// </summary>
            public List<(IRenderable item, int layer)> Window = new List<(IRenderable, int)>();
            /// <summary>
            /// Keyed by back-buffer id, which the drawers use for a system's UniqueId. Each entry
            /// holds only the items of the last render for that id.
            /// </summary>
            public readonly Dictionary<int, List<(IRenderable item, int layer)>> Images = new Dictionary<int, List<(IRenderable, int)>>();
            private List<(IRenderable, int)> buffer;
            private int bufferId;
            private bool toBuffer;
            /// <summary>
            /// Routes add() to the current back buffer while true and to Window otherwise.
            /// </summary>
            public bool ActivateAddingObjectsToBackBufferRenderer { set => toBuffer = value; }
            /// <summary>
            /// 2^40 bytes available with nothing used.
            /// </summary>
            public long MaximumAvailableImageMemoryInBytes => 1L << 40;
            public long CurrentlyUsedImageMemoryInBytes => 0;
            public float RelativeImageMemoryUsage => 0;
            public int NumMasterLayers => 1;
            public int MasterLayer { get; set; }
            /// <summary>
            /// Starts an empty item list. Nothing is stored under the id until renderBackbuffer
            /// runs, so a buffer created but never rendered leaves no image.
            /// </summary>
            public void createNewBackBuffer(int id, int imageWidth, int imageHeight) { bufferId = id; buffer = new List<(IRenderable, int)>(); }
            /// <summary>
            /// Reports that no stored buffer can be reopened for drawing.
            /// </summary>
            public bool activateExistingBackBuffer(int id) => false;
            public bool hasBackBufferImageForId(int id) => Images.ContainsKey(id);
            public void freeBackBufferImage(int id) => Images.Remove(id);
            public void removeAllBackBuffers() => Images.Clear();
            /// <summary>
            /// Overwrites any earlier image for the same id, so a redraw pass replaces the whole
            /// system image.
            /// </summary>
            public void renderBackbuffer() => Images[bufferId] = buffer;
            /// <summary>
            /// Throws KeyNotFoundException for an id that was never rendered or has been freed.
            /// </summary>
            public BackBuffer getBackbufferImage(int id) => new BackBuffer(Images[id]);
            public I2DPrimitivesToBitmapRenderer createBitmapRenderer(int width, int height) => new RecordingBitmap();
            public void freeMemory() { }
            public void add(IRenderable renderObject, int layer) => (toBuffer ? buffer : Window).Add((renderObject, layer));
            public void swapPrimitivesLists() { }
            public void prepareDrawing() { }
            public void draw() { }
            public void finalizeDrawing() { }
            public void setClippingRect(RectangleF_2D clippingRect) { }
            /// <summary>
            /// Half a unit of width per character. For example, "Allegro" (7 characters) gives a
            /// ratio of 3.5.
            /// </summary>
            public float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style) => 0.5f * text.Length;
            public void Dispose() { }
            public void createNewImage(SizeF_2D newSize) => Window = new List<(IRenderable, int)>();
            public object getImage() => Window;
            public object getResizedImage(float scale) => Window;
            public bool releaseImage(object image) => true;
        }

        /// <summary>
        /// Concrete interaction manager with nothing to release, needed only because the display
        /// must supply one.
        /// </summary>
        private class Touch : AbstractDisplayInteractionManager
        {
            protected override void dispose() { }
        }

        private class TestDisplay : IMusicSheetDisplay
        {
            /// <summary>
            /// The window and preview get separate recorders, so preview output can be read apart
            /// from window output.
            /// </summary>
            public readonly RecordingRenderer Window = new RecordingRenderer(), Preview = new RecordingRenderer();
            public ICanvasRenderer Renderer => Window;
            public IImageRenderer PreviewImageRenderer => Preview;
            public AbstractDisplayInteractionManager DisplayInteractionManager { get; } = new Touch();
            public float DisplayWidthInPixel => 0;
            public float DisplayHeightInPixel => 0;
            public float TopBarHeightInPixel => 0;
            public float BottomBarHeightInPixel => 0;
            public bool doRendering() => true;
            public void createRenderers(SizeF_2D thumbnailImageSize, IFontManager tmh) { }
            public void setComponents(MusicSheetDisplayLogic displayLogic) { }
        }

        /// <summary>
        /// The core as the sheet view sees it, stopped: every member answers its type's default.
        /// </summary>
        public class StoppedCore : System.Reflection.DispatchProxy
        {
            /// <summary>
            /// Void and reference return types get null. Value return types get
            /// Activator.CreateInstance, the zero value of that type, so flags read false and
            /// counts read zero.
            /// </summary>
            protected override object Invoke(System.Reflection.MethodInfo method, object[] args) =>
                method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? System.Activator.CreateInstance(method.ReturnType) : null;
        }

        private class Tone : IIpmTone
        {
            public Note ParentNote { get; set; }
            public float TimingScore { get; set; }
            public float PitchScore { get; set; }
            /// <summary>
            /// Ignores TimingScore, so the rating in the pitch-monitoring test depends only on
            /// PitchScore.
            /// </summary>
            public float getOverallIpmScore() => PitchScore;
        }

        /// <summary>
        /// The flute and piano score of the reading tests, laid out as the core does.
        /// </summary>
        private static AdvancedMusicSheet layout(float pageWidth)
        {
            // Reads the shared flute and piano score via the layout tests' helpers and gives it a
            // library entry before layout.
            MusicSheet sheet = GraphicalLayoutTests.read(GraphicalLayoutTests.testScore());
            sheet.LibrarySheet = new LibrarySheet("test.xml");
            // Lays out with a fresh recorder that no test inspects.
            return GraphicalLayoutTests.layout(sheet, pageWidth, new RecordingRenderer());
        }

        /// <summary>
        /// Systems come in page order, which the culling test relies on when it treats the first
        /// and last entries as nearest and farthest.
        /// </summary>
        private static List<MusicSystem> systems(GraphicalMusicSheet gms) => gms.MusicPages.SelectMany(p => p.MusicSystems).ToList();

        /// <summary>
        /// Walks staff lines, measures, staff entries and voice entries of one system to reach
        /// every graphical note in it.
        /// </summary>
        private static IEnumerable<GraphicalNote> notes(MusicSystem system) =>
            system.StaffLines.SelectMany(s => s.Measures).SelectMany(m => m.staffEntries)
                .SelectMany(e => e.GraphicalVoiceEntries).SelectMany(v => v.Notes);

        [Fact]
        public void PreviewImageShowsStaffLinesAndNoteHeadsWhereTheLayoutPutThem()
        {
            AdvancedMusicSheet gms = layout(120f);
            var display = new TestDisplay();
            // The manager gets a proxy standing in for the core, so all its queries answer
            // defaults.
            var manager = new SheetRenderingManager(System.Reflection.DispatchProxy.Create<ISolnoLorSheetMusicDisplayInterface, StoppedCore>(), display);
            manager.setMusicSheet(gms);
            // The preview renderer's recorded window list, holding one BackBuffer per placed
            // system image.
            var drawn = (List<(IRenderable item, int layer)>)manager.createPreviewImage(300, 600);

            // Preview images are drawn at twice their size: 600 pixels for 120 units.
            const float scale = 5f;
            // Every bitmap drawn into a system image, placed on the preview.
            var placed = drawn.Select(d => d.item).OfType<BackBuffer>().Where(s => s.Image is List<(IRenderable, int)>)
                .SelectMany(s => ((List<(IRenderable item, int layer)>)s.Image).Select(d => d.item).OfType<BackBuffer>()
                    .Select(b => (content: (List<IRenderable>)b.Image, rect: new RectangleF_2D(s.rect.X + b.rect.X, s.rect.Y + b.rect.Y, b.rect.Width, b.rect.Height))))
                .ToList();

            // Counts the heads found so the final assert can reject a pass in which nothing was
            // checked.
            int heads = 0;
            foreach (MusicSystem system in systems(gms))
            {
                foreach (StaffLine staff in system.StaffLines)
                {
                    // Staff line coordinates are relative to the staff's absolute origin. For
                    // example, an origin Y of 10 plus a line Y of 1 gives 11 units, which is 55
                    // pixels at scale 5.
                    PointF_2D origin = staff.PositionAndShape.AbsolutePosition;
                    foreach (GraphicalLine line in staff.StaffLines)
                    {
                        // A staff line must appear as a bitmap whose only primitive is a
                        // rectangle. Its vertical centre, left edge and width must each lie within
                        // 1.5 pixels of the scaled layout values.
                        Assert.Contains(placed, p => p.content.Single() is Rectangle2D
                            && System.Math.Abs(p.rect.Y + p.rect.Height / 2 - (origin.Y + line.Start.Y) * scale) < 1.5f
                            && System.Math.Abs(p.rect.X - (origin.X + line.Start.X) * scale) < 1.5f
                            && System.Math.Abs(p.rect.Width - (line.End.X - line.Start.X) * scale) < 1.5f);
                    }
                }
                foreach (PsGraphicalNote note in notes(system).Where(n => !n.SourceNote.isRest()))
                {
                    // The text glyph that the font info maps this head symbol to, which is what
                    // the drawer writes into the head's bitmap.
                    string glyph = FontInfo.Info.getSymbolInfo(note.NoteHead.HeadSymbol).Symbol;
                    PointF_2D at = note.PositionAndShape.AbsolutePosition;
                    // A head counts as found when a bitmap holds that glyph and its rectangle,
                    // widened by 1 pixel on each side, contains the note's scaled absolute
                    // position.
                    Assert.Contains(placed, p => p.content.OfType<Text2D>().Any(t => t.Text == glyph)
                        && p.rect.X - 1 <= at.X * scale && at.X * scale <= p.rect.X + p.rect.Width + 1
                        && p.rect.Y - 1 <= at.Y * scale && at.Y * scale <= p.rect.Y + p.rect.Height + 1);
                    heads++;
                }
            }
            // More than ten non-rest heads must have been matched across all systems.
            Assert.True(heads > 10);
        }

        /// <summary>
        /// The window drawer paints cursors above the score only where the view shows them, and
        /// when images must be freed it drops those of the systems farthest from the view.
        /// </summary>
        [Fact]
        public void WindowDrawingCullsCursorsAndFreesTheFarthestSystemImages()
        {
            // A 40-unit page forces the score onto several systems, and at least three are needed
            // to tell near ones from far ones.
            AdvancedMusicSheet gms = layout(40f);
            List<MusicSystem> all = systems(gms);
            Assert.True(all.Count >= 3);
            var renderer = new RecordingRenderer();
            // The same recorder serves as window and image renderer, so cursors and system images
            // land in one place.
            var drawer = new PsMusicSheetDrawer(null, renderer, renderer, FontInfo.Info);
            drawer.DrawingParameters.DrawActivitySymbols = false;
            // Both cursors are at x = 10 with width 3. The first spans y 5 to 20, inside the view.
            // The second spans y 5000 to 5020, beyond a 40000-pixel view at 10 pixels a unit,
            // which reaches only to y 4000.
            gms.Cursors.Add(new GraphicalLine(new PointF_2D(10, 5), new PointF_2D(10, 20), 3, 2));
            gms.Cursors.Add(new GraphicalLine(new PointF_2D(10, 5000), new PointF_2D(10, 5020), 3, 2));
            drawer.ScreenViewingRegion = new ScreenViewingRegion(new SizeF_2D(400, 40000), 40);
            drawer.drawSheet(gms);

            // 10 pixels a unit: the visible cursor is a 3 units wide bar centred on x = 10.
            var cursor = Assert.Single(renderer.Window, d => d.layer == 4);
            // The left edge is (10 − 3/2) × 10 = 85 pixels.
            Assert.Equal(85f, ((BackBuffer)cursor.item).rect.X, 1);
            // The width is 3 × 10 = 30 pixels.
            Assert.Equal(30f, ((BackBuffer)cursor.item).rect.Width, 1);
            // After a full draw, every system has a stored image.
            Assert.All(all, s => Assert.True(renderer.hasBackBufferImageForId(s.UniqueId)));

            // The view shrinks to 100 pixels, 10 units from the top, so the last system is the
            // farthest away.
            drawer.ScreenViewingRegion = new ScreenViewingRegion(new SizeF_2D(400, 100), 40);
            drawer.freeMemoryOfUnusedSystemImages();
            Assert.False(renderer.hasBackBufferImageForId(all.Last().UniqueId));
            Assert.True(renderer.hasBackBufferImageForId(all[0].UniqueId));
        }

        /// <summary>
        /// Note heads queued for redrawing keep their size: a grace note's head stays smaller than a main note's.
        /// </summary>
        [Fact]
        public void RedrawnGraceNoteHeadStaysSmall()
        {
            // One part holding a grace D5 eighth before a quarter C5.
            MusicSheet sheet = GraphicalLayoutTests.read(GraphicalLayoutTests.singlePart(
                "<note><grace/><pitch><step>D</step><octave>5</octave></pitch><voice>1</voice><type>eighth</type></note>"
                + "<note><pitch><step>C</step><octave>5</octave></pitch><duration>1</duration><voice>1</voice><type>quarter</type></note>"));
            sheet.LibrarySheet = new LibrarySheet("grace.xml");
            AdvancedMusicSheet gms = GraphicalLayoutTests.layout(sheet, 40f, new RecordingRenderer());
            var renderer = new RecordingRenderer();
            var drawer = new PsMusicSheetDrawer(null, renderer, renderer, FontInfo.Info);
            drawer.DrawingParameters.DrawActivitySymbols = false;
            drawer.ScreenViewingRegion = new ScreenViewingRegion(new SizeF_2D(400, 40000), 40);
            // The first pass renders the whole system image.
            drawer.drawSheet(gms);

            // The main note's staff entry. Its grace note hangs off GraceStaffEntriesBefore.
            GraphicalStaffEntry entry = gms.MeasureList[0][0].staffEntries[0];
            MusicSystem system = systems(gms)[0];
            // The grace head is queued first, so widths[0] is the grace head and widths[1] is the
            // main head.
            system.ObjectsToRedraw.Add(entry.GraceStaffEntriesBefore[0].GraphicalVoiceEntries[0].Notes[0]);
            system.ObjectsToRedraw.Add(entry.GraphicalVoiceEntries[0].Notes[0]);
            // The second pass redraws the queued objects. The stored system image is replaced by
            // that pass's items, so it holds only the two heads' bitmaps.
            drawer.drawSheet(gms);

            List<float> widths = renderer.Images[system.UniqueId].Select(d => ((BackBuffer)d.item).rect.Width).ToList();
            Assert.Equal(2, widths.Count);
            Assert.True(widths[0] < widths[1], $"grace head {widths[0]} pixels wide, main head {widths[1]}");
        }

        /// <summary>
        /// A pitch-monitoring result rates each note by its score and queues it for redrawing;
        /// a tie takes the rating of its first note.
        /// </summary>
        [Fact]
        public void IpmResultsRateNotesAndQueueThemForRedrawing()
        {
            AdvancedMusicSheet gms = layout(120f);
            // Ratings and redraw queues act on this laid-out sheet.
            var manager = new GraphicalNoteStateManager { Sheet = gms };
            List<GraphicalNote> played = systems(gms).SelectMany(notes).Where(n => !n.SourceNote.isRest()).ToList();
            // The first played note that starts or belongs to a tie.
            Note tieStart = played.First(n => n.SourceNote.NoteTie != null).SourceNote;
            // The first three untied played notes, rated low, middle and high below.
            Note[] plain = played.Select(n => n.SourceNote).Where(n => n.NoteTie == null).Take(3).ToArray();

            manager.ipmCalculationIterationFinished(new List<IIpmTone>
            {
                new Tone { ParentNote = plain[0], PitchScore = 0.05f }, new Tone { ParentNote = plain[1], PitchScore = 0.5f },
                new Tone { ParentNote = plain[2], PitchScore = 0.9f }, new Tone { ParentNote = tieStart, PitchScore = 0.9f },
            });

            // the states the drawer colours as missed, ok and perfect
            Assert.Equal(new[] { NoteState.FEEDBACK_NOTFOUND, NoteState.FEEDBACK_OK, NoteState.FEEDBACK_FEEDBACKVALID }, plain.Select(n => n.State));
            // Every note of the tie takes the state, not only the note that was rated.
            Assert.All(tieStart.NoteTie.Notes, n => Assert.Equal(NoteState.veryImpaired, n.State));
            var queued = systems(gms).SelectMany(s => s.ObjectsToRedraw).ToList();
            // The three plain notes plus one entry per tie note. A two-note tie, for example,
            // gives 5 queued objects.
            Assert.Equal(3 + tieStart.NoteTie.Notes.Count, queued.Count);
            // Queued objects are the graphical notes themselves.
            Assert.Contains(queued, o => ((GraphicalNote)o).SourceNote == plain[1]);
        }

        /// <summary>
        /// A label of two lines broken by Windows line ends is two font heights high.
        /// </summary>
        [Fact]
        public void LabelWithWindowsLineBreaksIsAsHighAsItsLines()
        {
            // The measurer is static and shared with the core tests, which is why this class runs
            // in its own collection.
            GraphicalLabel.TextMeasurer = new RecordingRenderer();
            // The label's font height is 2 units.
            var label = new GraphicalLabel(new Label("Allegro\r\nma non troppo"), 2f, TextAlignment.CENTER_BOTTOM);
            label.setLabelPositionAndShapeBorders();

            // The split on "\r\n" leaves no stray carriage return on the first line.
            Assert.Equal(new[] { "Allegro", "ma non troppo" }, label.TextLines);
            // Two lines of height 2 make 4 units. The value is negative because bottom alignment
            // puts the text above its anchor.
            Assert.Equal(-4f, label.PositionAndShape.BorderTop);
        }
    }
}
