/*
 * Drives one shared core container end to end with doubles for sound, display, touch input,
 * microphone, recording, platform factory and library. The static constructor builds and
 * initializes the core once; each test opens a sheet through the library, sends requests that run
 * on the core's command queue, and uses drain or waitFor to let queued work and playback threads
 * catch up. The doubles record what the core does (notes and sounds played, renderables added,
 * cursor moves, saves), and the per-test Dispose stops playback, switches every option back,
 * closes the sheet and clears the recordings so the next test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GalmeTix.FileIO;
using SolnoLor.AudioAnalysis.Algorithms.Pipeline;
using SolnoLor.AudioIO.Playback;
using SolnoLor.Common.Algorithms.SignalProcessing;
using SolnoLor.Common.Audio;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.MainCore.PsImplementation;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScoreVisualization;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// SolnoLor (the core): PsCoreContainer, the parent of the Android core, with doubles only for
    /// the platform's sound, display, factory and library. It runs apart from the Android core's
    /// tests: cores share static state (text measurer, tuning, the tone finder's noise level).
    /// </summary>
    [Collection("Android host")]
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// The synthesizer and metronome player: what was played, in order.
        /// </summary>
        private class Sound : IAudioPlayer, IAudioMetronomePlayer
        {
            /// <summary>
            /// Each entry is (what, channel, key) with what being "on", "off" or "sound"; appends
            /// are locked because playback threads log while the test thread reads.
            /// </summary>
            public readonly List<(string what, int channel, int key)> Events = new List<(string, int, int)>();
            /// <summary>
            /// Last tuning passed to tuningChanged.
            /// </summary>
            public float Tuning;
            /// <summary>
            /// Counts metronome sample calls, incremented atomically since they come from the
            /// playback thread.
            /// </summary>
            public int Samples;
            private void log(string what, int channel, int key) { lock (Events) Events.Add((what, channel, key)); }
            /// <summary>
            /// Returns a copy taken under the lock, so callers can enumerate while playback keeps
            /// appending.
            /// </summary>
            public List<(string what, int channel, int key)> Played() { lock (Events) return Events.ToList(); }
            /// <summary>
            /// Only "on" events for one channel, in the order they were played.
            /// </summary>
            public List<int> Keys(int channel) => Played().Where(e => e.what == "on" && e.channel == channel).Select(e => e.key).ToList();
            public void open(List<MidiInstrument> uniqueInstuments, int numberOfinstruments) { }
            public void close() { }
            public void tuningChanged(float tuningInHz) { Tuning = tuningInHz; }
            public void playSound(int instrumentChannel, int key, float volume, int lengthInMs) { log("on", instrumentChannel, key); }
            public void stopSound(int instrumentChannel, int key) { log("off", instrumentChannel, key); }
            public void setVolume(int instrumentChannel, float volume) { }
            public void setPanorama(int instrumentChannel, float panorama) { }
            /// <summary>
            /// The instrument id is logged in the key slot, so "sound" events list which channel
            /// got which sound.
            /// </summary>
            public void setSound(int instrumentChannel, MidiInstrument soundId) { log("sound", instrumentChannel, (int)soundId); }
            public void playbackHasStopped() { }
            public void setSoundFontFilePath(MidiInstrument soundId, string path) { }
            public List<MidiInstrument> AvailableSoundFonts => new List<MidiInstrument>();
            public List<ISoundFont> getMemoryLoadedSoundFonts() { return new List<ISoundFont>(); }
            public ISoundFont loadSoundFont(MidiInstrument soundId) { return null; }
            public void releaseSoundFont(MidiInstrument soundId) { }
            /// <summary>
            /// First-beat and ordinary beat samples are counted alike.
            /// </summary>
            public void playFirstBeatSample(float volume) { Interlocked.Increment(ref Samples); }
            public void playBeatSample(float volume) { Interlocked.Increment(ref Samples); }
        }

        /// <summary>
        /// A renderer that keeps what the drawer hands it.
        /// </summary>
        private class Renderer : IMusicSheetRenderer, IImageRenderer, I2DPrimitivesToBitmapRenderer
        {
            /// <summary>
            /// Everything the drawer hands over, guarded by a lock because drawing runs off the
            /// test thread.
            /// </summary>
            public readonly List<IRenderable> Added = new List<IRenderable>();
            public int Count { get { lock (Added) return Added.Count; } }
            public void add(IRenderable renderObject, int layer = 0) { lock (Added) Added.Add(renderObject); }
            public void prepareDrawing() { }
            public void draw() { }
            /// <summary>
            /// The bitmap renderer interface's draw returns a fresh object; the void draw serves
            /// the other interfaces.
            /// </summary>
            object I2DPrimitivesToBitmapRenderer.draw() { return new object(); }
            public void disposeBitmap() { }
            public void finalizeDrawing() { }
            public void swapPrimitivesLists() { }
            public void setClippingRect(RectangleF_2D clippingRect) { }
            /// <summary>
            /// Text width is a fixed 0.5 per character, so layout depends only on string lengths;
            /// null counts as empty.
            /// </summary>
            public float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style) { return 0.5f * (text ?? "").Length; }
            public bool ActivateAddingObjectsToBackBufferRenderer { set { } }
            /// <summary>
            /// Reports 1 GiB available and none used.
            /// </summary>
            public long MaximumAvailableImageMemoryInBytes => 1 << 30;
            public long CurrentlyUsedImageMemoryInBytes => 0;
            public float RelativeImageMemoryUsage => 0;
            public void createNewBackBuffer(int backBufferImageId, int imageWidth, int imageHeight) { }
            /// <summary>
            /// No back buffer ever exists, so activating or looking one up reports false.
            /// </summary>
            public bool activateExistingBackBuffer(int backBufferImageId) { return false; }
            public bool hasBackBufferImageForId(int backBufferImageID) { return false; }
            public void freeBackBufferImage(int backBufferImageID) { }
            public void removeAllBackBuffers() { }
            public void renderBackbuffer() { }
            /// <summary>
            /// Each call wraps a new object in a BackBuffer; the layout check waits for one of
            /// these to reach Main.Added.
            /// </summary>
            public BackBuffer getBackbufferImage(int Id) { return new BackBuffer(new object()); }
            /// <summary>
            /// The bitmap renderer is this same instance, so its adds land in the same Added list.
            /// </summary>
            public I2DPrimitivesToBitmapRenderer createBitmapRenderer(int width, int height) { return this; }
            public void freeMemory() { }
            public int NumMasterLayers => 1;
            public int MasterLayer { get; set; }
            public object getImage() { return new object(); }
            public object getResizedImage(float scale) { return new object(); }
            public bool releaseImage(object image) { return true; }
            public void createNewImage(SizeF_2D newSize) { }
            public void Dispose() { }
        }

        /// <summary>
        /// The touch screen: a tap at a pixel.
        /// </summary>
        private class Touch : AbstractDisplayInteractionManager
        {
            public void tap(PointF_2D pixel)
            {
                // A tap is a touch down, a touch up and a click at the same pixel, in that order.
                touchDown(pixel.X, pixel.Y, true);
                touchUp(pixel.X, pixel.Y);
                click(pixel.X, pixel.Y);
            }
            protected override void dispose() { }
        }

        /// <summary>
        /// The sheet display of 800 x 1200 pixels; it renders when the rendering manager asks.
        /// </summary>
        private class Display : IMusicSheetDisplay
        {
            /// <summary>
            /// Null until createRenderers runs.
            /// </summary>
            public Renderer Main, Preview;
            public readonly Touch Input = new Touch();
            public MusicSheetDisplayLogic Logic;
            /// <summary>
            /// Also tells the input manager the 800 × 1200 size, so tapped pixels map onto the same
            /// screen the display reports.
            /// </summary>
            public void createRenderers(SizeF_2D thumbnailImageSize, IFontManager tmh) { Main = new Renderer(); Preview = new Renderer(); Input.displaySizeChanged(800, 1200); }
            public IImageRenderer PreviewImageRenderer => Preview;
            public ICanvasRenderer Renderer => Main;
            public AbstractDisplayInteractionManager DisplayInteractionManager => Input;
            public void setComponents(MusicSheetDisplayLogic displayLogic) { Logic = displayLogic; }
            public float DisplayWidthInPixel => 800;
            public float DisplayHeightInPixel => 1200;
            public float TopBarHeightInPixel => 0;
            public float BottomBarHeightInPixel => 0;
            /// <summary>
            /// Renders synchronously on the calling thread through the logic handed over by
            /// setComponents, which must have run first.
            /// </summary>
            public bool doRendering() { Logic.RenderingManager.render(); return true; }
        }

        /// <summary>
        /// The microphone: the test hands it samples, it passes them on in chunks while capturing.
        /// </summary>
        private class Microphone : AbstractAudioSource
        {
            /// <summary>
            /// Volatile because the core switches it from its threads while the test thread polls
            /// it in waitFor and in hear.
            /// </summary>
            public volatile bool Capturing;
            /// <summary>
            /// 22050 Hz and 1024-sample chunks match the constants hear and performance use.
            /// </summary>
            public override int SampleRateInHz => 22050;
            public override int SampleChunkSize => 1024;
            public override string Name => "mic";
            public override void startCapturing() { Capturing = true; }
            public override void stopCapturing() { Capturing = false; }
            public override void Dispose() { }
            /// <summary>
            /// With a latency the chunks come in real time, that much after the sound was made.
            /// </summary>
            public void hear(short[] samples, int latencyMs = -1)
            {
                // Only read when a latency is given; with the default of -1 the sleeps are skipped
                // and chunks go out at once.
                DateTime begin = DateTime.Now.AddMilliseconds(latencyMs);
                // Only whole chunks are delivered, so a trailing partial chunk is dropped, and
                // delivery stops as soon as capturing is switched off.
                for (int i = 0; i + 1024 <= samples.Length && Capturing; i += 1024)
                {
                    if (latencyMs >= 0)
                        Thread.Sleep(Math.Max(0, (int)(begin.AddMilliseconds((i + 1024) * 1000.0 / 22050) - DateTime.Now).TotalMilliseconds));
                    // Each chunk is a new array holding a copy of the samples.
                    DataReceived?.Invoke(samples.Skip(i).Take(1024).ToArray());
                }
            }
        }

        /// <summary>
        /// A recording written to a file as raw samples.
        /// </summary>
        private class FileRecorder : IAudioRecorder
        {
            private readonly string path;
            private readonly BinaryWriter writer;
            /// <summary>
            /// The file is created, or overwritten, when the recorder is made.
            /// </summary>
            public FileRecorder(string path) { this.path = path; writer = new BinaryWriter(File.Create(path)); }
            /// <summary>
            /// BinaryWriter stores each sample as two little-endian bytes with no header.
            /// </summary>
            public void addAudioData(short[] data) { foreach (short s in data) writer.Write(s); }
            public string getRecordingFilePath() { return path; }
            /// <summary>
            /// Disposing closes the file; the recording size check relies on it being closed and
            /// flushed.
            /// </summary>
            public void Dispose() { writer.Dispose(); }
        }

        /// <summary>
        /// The platform factory: FFT, the microphone and recordings.
        /// </summary>
        private class Platform : ISolnoLorFactory
        {
            public readonly Microphone Mic = new Microphone();
            /// <summary>
            /// Path.Combine throws on null, so TELVALIA_DATA must be set before the factory is
            /// made.
            /// </summary>
            public readonly string RecordingPath = Path.Combine(Environment.GetEnvironmentVariable("TELVALIA_DATA"), "core-recording.raw");
            public IFourierTransform constructFourierTransform(int sampleSize) { return new LomontFFT(sampleSize); }
            /// <summary>
            /// Name, chunk size and frequency are ignored: every request gets the one shared
            /// microphone, so the test can feed what the core listens to.
            /// </summary>
            public IAudioSource createAudioInput(string name, uint chunkSize, uint samplingFrequency) { return Mic; }
            /// <summary>
            /// Every recording overwrites the same file at RecordingPath.
            /// </summary>
            public IAudioRecorder createAudioOutput(int samplesPerSecond, short bitsPerSample, short channels) { return new FileRecorder(RecordingPath); }
            public List<string> getAvailableAudioInputs() { return new List<string> { "mic" }; }
            public void Dispose() { }
        }

        /// <summary>
        /// The library: sheets by file name, from tests/data or from the test.
        /// </summary>
        private class Library : ILibraryManager
        {
            /// <summary>
            /// Sheets supplied by a test, keyed by file name; they take precedence over files in
            /// the data folder.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public int Saved;
            public Stream getStreamFromLibrary(LibrarySheet librarySheet)
            {
                // Falls back to the data folder relative to the current directory; File.OpenRead
                // throws FileNotFoundException for a name found in neither.
                return Files.TryGetValue(librarySheet.Filename, out byte[] bytes) ? new MemoryStream(bytes) : File.OpenRead(Path.Combine("data", librarySheet.Filename));
            }
            public SizeF_2D getThumbnailImageSize() { return new SizeF_2D(60, 80); }
            public bool loadSheetParameters(ISettableMusicSheet sheet) { return true; }
            /// <summary>
            /// Counts saves of sheet parameters; Dispose resets it.
            /// </summary>
            public bool saveSheetParameters(IMusicSheet sheet) { Saved++; return true; }
            public bool setThumbnailImage(LibrarySheet sheet, object image) { return true; }
            public LibrarySheet SavedObject;
            /// <summary>
            /// Keeps the last sheet whose parameter object was saved.
            /// </summary>
            public bool saveMusicSheetParameterObject(LibrarySheet sheet) { SavedObject = sheet; return true; }
            public void initialize(ISolnoLorClient_partLibrary sheetManager, IMessageViewer messageViewer, IInstrumentController instrumentController) { }
            public void retrieveLibrary() { }
            public SortType ActiveSortType => default(SortType);
            public void sortLibrary() { }
            /// <summary>
            /// Only test-supplied files are known to contain and delete.
            /// </summary>
            public bool ContainsSheet(LibrarySheet sheetParameterObject) { return Files.ContainsKey(sheetParameterObject.Filename); }
            public bool deleteSheet(LibrarySheet sheetParameterObject) { return Files.Remove(sheetParameterObject.Filename); }
            public LibrarySheet getMusicSheetByIdString(string id) { return null; }
            public LibrarySheet importMusicSheetFromNetwork(string id, System.Xml.Linq.XDocument musicXml) { return null; }
            public System.Xml.Linq.XDocument getXDocumentFromLibrary(LibrarySheet librarySheet) { return null; }
            public void Dispose() { }
        }

        // One core for all the tests, as the app keeps one: a core's loops (playback, clock, painting,
        // smoothing, input) never end.
        private static readonly Sound sound = new Sound();
        private static readonly Display display = new Display();
        private static readonly Platform platform = new Platform();
        private static readonly Library library = new Library();
        /// <summary>
        /// Assigned in the static constructor, before the core that reads it.
        /// </summary>
        private static readonly XmlSettingsWindows settings;
        private static readonly PsCoreContainer core;
        /// <summary>
        /// Copied cursor moves as (measure index, predicted position, reset flag), appended from
        /// the core's threads under a lock.
        /// </summary>
        private static readonly List<(int measure, float position, bool reset)> cursor = new List<(int, float, bool)>();

        /// <summary>
        /// Runs once for the class: the settings file is rewritten as an empty root each run so no
        /// earlier value leaks in, the sound double serves as both synthesizer and metronome
        /// player, and the cursor handler is attached before initialization so no move is missed.
        /// Audio components are initialized before the display, which is then told the same 800 ×
        /// 1200 size the double reports.
        /// </summary>
        static CoreTests()
        {
            TestLogger.Install();
            string settingsPath = Path.Combine(Environment.GetEnvironmentVariable("TELVALIA_DATA"), "core-settings.xml");
            File.WriteAllText(settingsPath, "<settings/>");
            settings = XmlSettingsWindows.Create(settingsPath);
            core = new PsCoreContainer(library, null, new PartiallySequentialProcessingPipeline(), sound, sound,
                new MultiAudioFilePlayer(null), platform, null, settings, null);
            // the cursor data object is reused and the display logic clears its reset flag: copy first
            core.CursorPositionChanged += (client, timestamp, data) =>
            {
                CursorPosChangedData position = (CursorPosChangedData)data;
                lock (cursor) cursor.Add((position.CurrentMeasureIndex, position.PredictedPosition.RealValue, position.ResetOccurred));
            };
            core.initializeAudioComponents();
            core.initializeMusicSheetDisplay(display, core, new SizeF_2D(60, 80), false);
            display.Logic.displaySizeChanged(new SizeF_2D(800, 1200), 0, 0);
        }

        public CoreTests()
        {
            // xUnit makes a new instance for every test, so the logger install repeats before each
            // one.
            TestLogger.Install();
        }

        /// <summary>
        /// What a test switched on the core is switched back and its sheet closed, for the next test.
        /// </summary>
        public void Dispose()
        {
            // Playback is stopped and awaited first, so the switches below act on a stopped core.
            core.stop();
            waitFor(() => core.RunningState == PsState.Stopped, "stop");
            core.requestLoop(false);
            core.requestPreCount(false);
            core.requestPitchMonitor(false);
            core.requestRecordingState(false);
            core.requestMode(PsMode.Midi);
            core.Metronome.setInstrumentParameter(InstrumentParameters.Audible, false);
            core.closeLibrarySheet();
            // Draining after the last request ensures teardown work has run before the recordings
            // are cleared, so its events do not reach the next test.
            drain();
            lock (sound.Events) sound.Events.Clear();
            lock (cursor) cursor.Clear();
            library.Files.Clear();
            library.Saved = 0;
            library.SavedObject = null;
        }

        /// <summary>
        /// Polls every 10 ms and fails with the given label once the deadline passes while the
        /// condition is still false; the default allows 10 seconds.
        /// </summary>
        private static void waitFor(Func<bool> condition, string what, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Waits until the command queue has run everything asked of it so far.
        /// </summary>
        private void drain()
        {
            // Requesting the current tool queues a marker behind everything asked so far; its
            // ToolChanged event, which must fire even for an unchanged tool, signals the queue has
            // reached it.
            ManualResetEventSlim done = new ManualResetEventSlim();
            ToolChangedDelegate handler = (client, tool, previous) => done.Set();
            core.ToolChanged += handler;
            core.requestTool(core.Tool);
            Assert.True(done.Wait(10000), "command queue stuck");
            // The handler is removed because the core outlives this call.
            core.ToolChanged -= handler;
        }

        private List<(int measure, float position, bool reset)> cursorMoves() { lock (cursor) return cursor.ToList(); }

        private MusicSheet open(string fileName = "MusicalScoreTest.musicxml")
        {
            // The open runs on the command queue, so drain is needed before the sheet can be read.
            core.openLibrarySheet(new LibrarySheet(fileName));
            drain();
            Assert.NotNull(core.CurrentMusicSheet);
            return (MusicSheet)core.CurrentMusicSheet;
        }

        /// <summary>
        /// Plays at the given tempo until playback stops by itself at the end.
        /// </summary>
        private void playToEnd(float bpm)
        {
            core.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, bpm);
            core.start();
            // Waiting for Running first keeps the Stopped wait from passing on the state before
            // playback began.
            waitFor(() => core.RunningState == PsState.Running, "start");
            waitFor(() => core.RunningState == PsState.Stopped, "end of the piece");
        }

        /// <summary>
        /// Four quarter notes C D E F a measure, two measures (or more), at 120 bpm.
        /// </summary>
        private static byte[] melody(int measures = 2)
        {
            // One part, P1, named Flute.
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><score-partwise><part-list><score-part id=\"P1\"><part-name>Flute</part-name></score-part></part-list><part id=\"P1\">");
            for (int m = 1; m <= measures; m++)
            {
                xml.Append("<measure number=\"" + m + "\">");
                // Only the first measure carries attributes: one division per quarter, no sharps
                // or flats, 4/4, treble clef and a tempo of 120.
                if (m == 1)
                    xml.Append("<attributes><divisions>1</divisions><key><fifths>0</fifths></key><time><beats>4</beats><beat-type>4</beat-type></time><clef><sign>G</sign><line>2</line></clef></attributes><sound tempo=\"120\"/>");
                // Each measure holds C4 D4 E4 F4 as quarters of one division.
                foreach (string step in new[] { "C", "D", "E", "F" })
                    xml.Append("<note><pitch><step>" + step + "</step><octave>4</octave></pitch><duration>1</duration><voice>1</voice><type>quarter</type></note>");
                xml.Append("</measure>");
            }
            return Encoding.UTF8.GetBytes(xml.Append("</part></score-partwise>").ToString());
        }

        /// <summary>
        /// The melody played into the microphone: a note with harmonics a beat, then silence.
        /// </summary>
        private static short[] performance(int bpm)
        {
            // Samples per beat: at 120 bpm 22050 × 60 / 120 = 11025, half a second; at 240 integer
            // division gives 5512.
            int length = 22050 * 60 / bpm;
            // MIDI keys C4 D4 E4 F4 twice, then two beats of silence marked -1.
            int[] keys = { 60, 62, 64, 65, 60, 62, 64, 65, -1, -1 };
            List<short> samples = new List<short>();
            foreach (int key in keys)
            {
                // Equal temperament from key 69 at 440 Hz: key 60 gives 440 × 2^(-9/12) ≈ 261.6
                // Hz.
                double frequency = 440 * Math.Pow(2, (key - 69) / 12.0);
                for (int i = 0; i < length; i++)
                {
                    // The envelope rises over the first 100 samples and falls over 500, reaching
                    // zero 551 samples before the beat ends to leave a gap between notes; at 11025
                    // samples it is full from 100 to 9974 and zero from 10474.
                    double envelope = key < 0 ? 0 : Math.Max(0, Math.Min(1, Math.Min(i / 100.0, (length - i - 551) / 500.0)));
                    double value = 0;
                    for (int h = 1; h <= 8; h++)
                        value += Math.Sin(2 * Math.PI * frequency * h * i / 22050) * 6000 / h;
                    samples.Add((short)(envelope * value));
                }
            }
            return samples.ToArray();
        }

        [Fact]
        public void LibrarySheetOpensIsLaidOutDrawnAndCloses()
        {
            MusicSheet sheet = open();

            // The default file holds two instruments.
            Assert.Equal(2, sheet.Instruments.Count);
            GraphicalMusicSheet graphical = display.Logic.GraphicalMusicSheet;
            Assert.Same(sheet, graphical.ParentMusicSheet);
            Assert.NotEmpty(graphical.MusicPages[0].MusicSystems);
            // the systems come to the display as images
            waitFor(() => { lock (display.Main.Added) return display.Main.Added.Any(r => r is BackBuffer); }, "drawing");

            core.closeLibrarySheet();
            drain();
            Assert.Null(core.CurrentMusicSheet);
            Assert.Null(display.Logic.GraphicalMusicSheet);
            // Closing saved the sheet parameters once.
            Assert.Equal(1, library.Saved);

            // a MIDI file opens and is laid out the same way
            library.Files["song.mid"] = MidiTests.midiFile().ToArray();
            open("song.mid");
            Assert.NotEmpty(display.Logic.GraphicalMusicSheet.MusicPages[0].MusicSystems);
        }

        /// <summary>
        /// A guitar tab opened after a score gets its own settings saved, not the score's.
        /// </summary>
        [Fact]
        public void GuitarTabAfterAScoreSavesTheTabsSettings()
        {
            open();
            LibrarySheet tab = new LibrarySheet("tab.pdf");
            // With no drain between them, the open and the close are queued back to back behind
            // the score.
            core.openLibrarySheet(tab);
            core.closeLibrarySheet();
            drain();
            Assert.Equal(1, library.Saved);
            Assert.Same(tab, library.SavedObject);
        }

        /// <summary>
        /// A file of another type leaves the open sheet as it is; one that cannot be parsed leaves the core not busy.
        /// </summary>
        [Fact]
        public void FileThatCannotBeOpenedLeavesTheOpenSheet()
        {
            MusicSheet sheet = open();
            InstrumentParameterChangedDelegate handler = (client, id, parameter, value, previous) => { };
            // An empty handler gives the instrument's event a subscriber, so the check at the end
            // can tell whether it was cleared.
            sheet.Instruments[0].InstrumentParameterChanged += handler;
            int changed = 0, messages = 0;
            SolnoLor.Common.Interfaces.MusicSheetChangedDelegate changedHandler = (client, current) => changed++;
            ShowMessageDelegate messageHandler = (type, text, topic, data) => messages++;
            core.MusicSheetChanged += changedHandler;
            core.MessageOccurred += messageHandler;
            // Placed under the data directory from TELVALIA_DATA, created if missing.
            string dir = Path.Combine(Environment.GetEnvironmentVariable("TELVALIA_DATA"), "unreadable");
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "C D E F");
                core.openMusicSheetFromPath(Path.Combine(dir, "notes.txt"));
                Assert.Same(sheet, core.CurrentMusicSheet);
                Assert.Equal(0, changed);
                // The rejected text file raises exactly one message and no sheet change.
                Assert.Equal(1, messages);
                Assert.NotNull(sheet.Instruments[0].InstrumentParameterChanged);

                File.WriteAllText(Path.Combine(dir, "broken.musicxml"), "<score-partwise><part");
                // The truncated XML throws from the open call itself; ThrowsAny also accepts
                // exceptions derived from XmlException.
                Assert.ThrowsAny<System.Xml.XmlException>(() => core.openMusicSheetFromPath(Path.Combine(dir, "broken.musicxml")));
                // After the failed parse the core must not be left busy.
                Assert.False(core.IsBusy);
            }
            finally
            {
                // The handlers come off in finally because the core is shared with later tests.
                core.MusicSheetChanged -= changedHandler;
                core.MessageOccurred -= messageHandler;
            }
        }

        [Fact]
        public void PlaybackPlaysNotesMovesCursorThroughRepetitionsAndResets()
        {
            open();
            DateTime started = DateTime.Now;
            // At 1200 bpm a beat lasts 50 ms.
            playToEnd(1200);

            // 6 measures of 4 beats (1 2 3, back, 1 2, then the second ending) at 1200 bpm
            Assert.True(DateTime.Now - started > TimeSpan.FromSeconds(1), "played too fast");
            List<int> measures = cursorMoves().Select(c => c.measure).ToList();
            // Collapses runs of the same measure into one entry.
            measures = measures.Where((m, i) => i == 0 || m != measures[i - 1]).ToList();
            // Moves before the first measure 0 are dropped, so the sequence is read from where
            // playback begins.
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 3 }, measures.SkipWhile(m => m != 0).Take(6));
            // the flute starts on C5 (MIDI 72) D5 E5, the piano plays C4 (60) on its own channel
            List<(string what, int channel, int key)> played = sound.Played();
            int flute = played.First(e => e.what == "on" && e.key == 72).channel;
            int piano = played.First(e => e.what == "on" && e.key == 60).channel;
            Assert.NotEqual(flute, piano);
            Assert.Equal(new[] { 72, 74, 76 }, sound.Keys(flute).Take(3));
            Assert.Contains(played, e => e.what == "off" && e.channel == flute && e.key == 72);

            core.reset();
            // The last recorded move must carry the reset flag at position 0.
            waitFor(() => cursorMoves().Last().reset && cursorMoves().Last().position == 0, "cursor back at the start");
        }

        [Fact]
        public void StopAndStartResumesWhereItStopped()
        {
            open();
            // 240 bpm, a beat every 250 ms.
            core.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, 240f);
            core.start();
            waitFor(() => cursorMoves().Any(c => c.measure == 1), "second measure");
            core.stop();
            waitFor(() => core.RunningState == PsState.Stopped, "stop");
            // The predicted position of the last move before stopping.
            float stoppedAt = cursorMoves().Last().position;
            int count = cursorMoves().Count;

            core.start();
            waitFor(() => cursorMoves().Count > count + 1, "moving again");
            core.stop();
            // Moves after restarting must never fall before the stop point; the final stop is
            // awaited in Dispose.
            Assert.All(cursorMoves().Skip(count), c => Assert.True(c.position >= stoppedAt, "went back to " + c.position));
        }

        [Fact]
        public void StartWithNoSheetOpenDoesNotEndPlayback()
        {
            core.start();
            drain();
            // Starting with no sheet leaves the core stopped.
            Assert.Equal(PsState.Stopped, core.RunningState);

            open();
            // A normal run afterwards shows that failed start did not block later playback.
            playToEnd(2400);
            // At least one note sounded outside channel 9, the General MIDI percussion channel
            // used here for clicks.
            Assert.Contains(sound.Played(), e => e.what == "on" && e.channel != 9);
        }

        [Fact]
        public void CountInClicksBeforeTheNotesAndTheMetronomeClicksWhenAudible()
        {
            open();
            core.requestPreCount(true);
            // 480 bpm, a beat every 125 ms.
            core.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, 480f);
            core.start();
            waitFor(() => sound.Played().Count(e => e.what == "on" && e.channel != 9) >= 4, "notes");
            core.stop();
            waitFor(() => core.RunningState == PsState.Stopped, "stop");
            // the count-in sounds with the metronome off: a measure of clicks, then notes only
            List<(string what, int channel, int key)> on = sound.Played().Where(e => e.what == "on").ToList();
            // The first four notes are clicks on channel 9, one 4/4 measure of count-in.
            Assert.Equal(4, on.TakeWhile(e => e.channel == 9).Count());
            // With the metronome not audible, no click follows once the notes begin.
            Assert.DoesNotContain(on.SkipWhile(e => e.channel == 9), e => e.channel == 9);

            core.requestPreCount(false);
            // The metronome is switched through the same instrument parameter call as a sheet
            // instrument.
            core.Metronome.setInstrumentParameter(InstrumentParameters.Audible, true);
            drain();
            Assert.True(core.Metronome.Audible);
            // The audible state is stored in the settings under SolnoLor/Metronome/Audible.
            Assert.True(settings.getBoolean("SolnoLor/Metronome/Audible", false));
            // Cleared so only this run's clicks are counted.
            lock (sound.Events) sound.Events.Clear();
            playToEnd(2400);
            on = sound.Played().Where(e => e.what == "on").ToList();
            Assert.Contains(on, e => e.channel == 9 && e.key == 76);
            // The 24 beats of the piece allow at least 20 clicks even if some fall at the edges.
            Assert.True(on.Count(e => e.channel == 9) >= 20, "clicks: " + on.Count(e => e.channel == 9));
            // Metronome samples are counted alongside the MIDI clicks.
            Assert.True(sound.Samples >= 20);
        }

        [Theory]
        [InlineData(0.5f, 1.0f, 0.25f, new[] { 0.75f, 1.0f })]
        [InlineData(1.0f, 0.7f, 0.2f, new[] { 0.8f, 0.7f })]
        public void LoopRepeatsBetweenMarkersWithSpeedTrainerSteps(float start, float end, float step, float[] steps)
        {
            MusicSheet sheet = open();
            // measure 2, by its index
            core.requestStartPosition(1);
            core.requestEndPosition(1);
            core.requestLoop(true);
            core.requestLoopStartValue(start);
            core.requestLoopEndValue(end);
            core.requestLoopStepValue(step);
            core.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, 2400f);
            drain();
            Assert.True(core.Loop);
            // The speed multiplier starts at the loop's start value.
            Assert.Equal(start, core.SpeedTrainerMultiplicator);
            List<float> speeds = new List<float>();
            // Records each reported speed percent, appended from the core's thread under a lock.
            core.SpeedTrainerParameterChangedDelegate += (bpm, percent, pause) => { lock (speeds) speeds.Add(percent); };
            core.start();
            // F#5 (78) opens measure 2 in the flute: one per pass
            waitFor(() => sound.Played().Count(e => e.what == "on" && e.key == 78) >= 4, "four passes");
            core.stop();
            waitFor(() => core.RunningState == PsState.Stopped, "stop");

            // the speed steps up to the end value and stays there
            lock (speeds)
                Assert.Equal(steps, speeds);
            // only measure 2 sounds (its held E5 is not struck again): F#5 G5 A5 B5, G3 in the piano
            Assert.All(sound.Played().Where(e => e.what == "on" && e.channel != 9), e => Assert.Contains(e.key, new[] { 78, 79, 81, 83, 55 }));
            // Timestamps count whole notes, so measure 2 of a 4/4 sheet starts at 1/1.
            Assert.Equal(new Fraction(1, 1), sheet.SelectionStart);

            core.requestLoop(false);
            drain();
            Assert.False(core.Loop);
            // Switching the loop off sets the multiplier back to 1.
            Assert.Equal(1.0f, core.SpeedTrainerMultiplicator);
        }

        [Fact]
        public void TempoTuningTransposeAndStartPosition()
        {
            MusicSheet sheet = open();
            core.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, 60f);
            drain();
            // The tempo is stored on the sheet and reported by the core.
            Assert.Equal(60f, sheet.UserStartTempoInBPM);
            Assert.Equal(60f, core.getCurrentBeatsPerMinute());

            try
            {
                core.requestMainTuning(441f);
                drain();
                Assert.Equal(441f, core.MainTuning);
                // The new tuning reaches the synthesizer through tuningChanged.
                Assert.Equal(441f, sound.Tuning);
            }
            finally
            {
                // Restored in finally since tuning is shared state across cores and tests.
                core.requestMainTuning(440f);
                drain();
            }

            // Re-read after each change rather than kept, so it always returns the note of the
            // current layout.
            GraphicalNote firstNote() => display.Logic.GraphicalMusicSheet.MusicPages[0].MusicSystems[0].StaffLines[0].Measures[0].staffEntries[0].GraphicalVoiceEntries[0].Notes[0];
            float y = firstNote().PositionAndShape.RelativePosition.Y;
            core.requestMusicSheetParameter(MusicSheetParameters.MusicSheetTranspose, 2);
            drain();
            Assert.Equal(2, core.TransposeValue);
            // The half tone plus 12 is compared with MIDI 74, D5: the first note C5 (72) raised by
            // 2.
            Assert.Equal(74, firstNote().SourceNote.HalfTone + 12);
            // C5 on the third space moves up to D5 on the fourth line
            Assert.Equal(y - 0.5f, firstNote().PositionAndShape.RelativePosition.Y);

            // the go-to-measure dialog sends the zero-based index: 99 is the last of 100 measures,
            // far down the sheet
            library.Files["long.xml"] = melody(100);
            sheet = open("long.xml");
            GraphicalMeasure last = display.Logic.GraphicalMusicSheet.MusicPages.Last().MusicSystems.Last().StaffLines[0].Measures.Last();
            // The last measure starts off screen, so the check below shows the view scrolled.
            Assert.False(display.Logic.RenderingManager.graphicalObjectIsVisible(last.PositionAndShape));
            core.requestStartPosition(99);
            core.goToMeasure(99);
            drain();
            // Measure index 99 starts after 99 whole notes of 4/4.
            Assert.Equal(new Fraction(99, 1), sheet.SelectionStart);
            // Scrolling happens after the queue, so it is awaited rather than asserted at once.
            waitFor(() => display.Logic.RenderingManager.graphicalObjectIsVisible(last.PositionAndShape), "view at measure 100");
        }

        [Theory]
        [InlineData(InstrumentParameters.Audible, false)]
        [InlineData(InstrumentParameters.Solo, true)]
        [InlineData(InstrumentParameters.MidiVolume, 0.5f)]
        [InlineData(InstrumentParameters.MidiSound, MidiInstrument.Violin)]
        [InlineData(InstrumentParameters.Visible, false)]
        [InlineData(InstrumentParameters.Highlight, true)]
        [InlineData(InstrumentParameters.Follow, false)]
        [InlineData(InstrumentParameters.PitchMonitor, false)]
        public void InstrumentParameterStoresTheNewValue(InstrumentParameters parameter, object value)
        {
            Instrument flute = open().Instruments[0];
            object told = null;
            // Records the value the change event carries.
            flute.InstrumentParameterChanged += (client, id, p, current, previous) => told = current;
            if (value is MidiInstrument)
                value = (int)(MidiInstrument)value;

            core.requestInstrumentParameter(0, parameter, value);
            drain();

            // Built after drain, so every entry holds the instrument's current value; only the one
            // for the parameter under check is compared.
            Dictionary<InstrumentParameters, object> stored = new Dictionary<InstrumentParameters, object>
            {
                { InstrumentParameters.Audible, flute.Audible }, { InstrumentParameters.Solo, flute.Solo },
                { InstrumentParameters.MidiVolume, flute.Volume }, { InstrumentParameters.MidiSound, (int)flute.MidiInstrumentId },
                { InstrumentParameters.Visible, flute.Visible }, { InstrumentParameters.Highlight, flute.Highlight },
                { InstrumentParameters.Follow, flute.Following }, { InstrumentParameters.PitchMonitor, flute.PitchMonitor },
            };
            Assert.Equal(value, stored[parameter]);
            // The event may carry the sound as an enum, converted to int as the sent value was.
            Assert.Equal(value, told is MidiInstrument ? (int)(MidiInstrument)told : told);
        }

        [Fact]
        public void TapOnClefAsksForClefAndTheChoiceRelaysTheSheetTapElsewhereMovesStartMarker()
        {
            MusicSheet sheet = open();
            List<(QueryType type, object data)> queries = new List<(QueryType, object)>();
            // Queries arrive from the core's thread, so they are collected under a lock.
            core.QueryRequested += (type, data) => { lock (queries) queries.Add((type, data)); };
            ScreenViewingRegion region = display.Logic.RenderingManager.MainViewingRegion;
            GraphicalMeasure firstMeasure = display.Logic.GraphicalMusicSheet.MusicPages[0].MusicSystems[0].StaffLines[0].Measures[0];
            GraphicalClefInstruction clef = firstMeasure.firstInstructionStaffEntry.GraphicalInstructions.OfType<GraphicalClefInstruction>().First();

            // the view may still scroll to where the sheet opens: each tap aims where the object is shown then
            void tapUntil(BoundingBox target, Func<bool> done, string what) => waitFor(() =>
            {
                display.Input.tap(region.transformToScreenCoordinates(target.AbsolutePosition));
                // Each attempt waits 200 ms for the tap to take effect before checking and tapping
                // again.
                Thread.Sleep(200);
                return done();
            }, what);

            tapUntil(clef.PositionAndShape, () => { lock (queries) return queries.Count > 0; }, "clef query");
            Assert.Equal(QueryType.ClefChange, queries[0].type);
            Assert.Same(clef, queries[0].data);

            // Answering the query with "Fclef" and the tapped clef changes the source clef and
            // relays the measure.
            core.queryResult(QueryType.ClefChange, "Fclef", clef);
            drain();
            Assert.Equal(ClefEnum.F, sheet.SourceMeasures[0].FirstInstructionsStaffEntries[0].Instructions.OfType<ClefInstruction>().First().ClefType);
            // Read again from the layout, since the clef change rebuilt it.
            GraphicalMeasure relaid = display.Logic.GraphicalMusicSheet.MusicPages[0].MusicSystems[0].StaffLines[0].Measures[0];
            Assert.Equal(MusicSymbol.F_CLEF, relaid.firstInstructionStaffEntry.GraphicalInstructions.OfType<GraphicalClefInstruction>().First().GetClefSymbol);

            // The third staff entry of the relaid first measure.
            GraphicalStaffEntry third = relaid.staffEntries[2];
            // A tap on it must move the selection start to that entry's timestamp.
            tapUntil(third.PositionAndShape, () => sheet.SelectionStart == third.getAbsoluteTimestamp(), "start marker moved");
        }

        [Fact]
        public void FollowingMovesTheCursorWithWhatTheMicrophoneHears()
        {
            library.Files["melody.xml"] = melody();
            open("melody.xml");
            // Following mode listens to the microphone instead of playing notes.
            core.requestMode(PsMode.Following);
            drain();
            core.start();
            // Starting in this mode switches the microphone on.
            waitFor(() => platform.Mic.Capturing, "microphone on");

            // heard in real time, the drawn cursor glides after the followed position into the
            // second measure
            platform.Mic.hear(performance(120), 0);
            GraphicalMusicSheet graphical = display.Logic.GraphicalMusicSheet;
            // The x where the second measure begins.
            float secondMeasure = graphical.MusicPages[0].MusicSystems[0].StaffLines[0].Measures[1].PositionAndShape.AbsolutePosition.X;
            // The cursor list is read under its own lock while the core moves it.
            waitFor(() => { lock (graphical.Cursors) return graphical.Cursors[0].Start.X > secondMeasure; }, "drawn cursor in the second measure");
            core.stop();
            waitFor(() => !platform.Mic.Capturing, "microphone off");
            Assert.Equal(PsMode.Following, core.Mode);
            // In following mode the core sounds no notes.
            Assert.DoesNotContain(sound.Played(), e => e.what == "on");
        }

        [Fact]
        public void PitchMonitorRatesThePlayedNotesAndRecordsThem()
        {
            library.Files["melody.xml"] = melody();
            open("melody.xml");
            // 240 bpm, the same tempo the performance below is made for.
            core.requestMusicSheetParameter(MusicSheetParameters.StartTempoInBPM, 240f);
            PsIpmResult result = null;
            // Set from the core's thread when the session ends.
            core.PitchMonitorResultChanged += r => result = r;
            core.requestPitchMonitor(true);
            core.requestRecordingState(true);
            drain();
            Assert.True(core.PitchMonitorEnabled);
            core.start();
            waitFor(() => platform.Mic.Capturing, "microphone on");

            // the microphone hears the melody as it is played, a little late like a real one
            platform.Mic.hear(performance(240), 320);

            // the piece ends, playback stops and the session hands over the rating
            waitFor(() => result != null, "pitch monitor result");
            // The melody has eight notes.
            Assert.Equal(8, result.OverallNotes);
            // At least half the notes must count as hit.
            Assert.True(result.NotesHit >= 4, result.ToString());
            Assert.Equal(platform.RecordingPath, core.RecordingFilepath);
            // At least ten chunks of 1024 16-bit samples, 20480 bytes, must have been written.
            Assert.True(new FileInfo(core.RecordingFilepath).Length >= 2 * 1024 * 10);
        }

        [Fact]
        public void OpeningASheetAgainGivesItsStavesTheSameChannels()
        {
            List<int> channels()
            {
                // Channels in the order sounds were assigned; the events are then cleared so the
                // next call sees only new assignments.
                List<int> set = sound.Played().Where(e => e.what == "sound").Select(e => e.channel).ToList();
                lock (sound.Events) sound.Events.Clear();
                return set;
            }
            open();
            List<int> first = channels();
            core.closeLibrarySheet();
            drain();
            open();
            // Reopening the same sheet must assign the same channels in the same order.
            Assert.Equal(first, channels());
        }
    }
}
