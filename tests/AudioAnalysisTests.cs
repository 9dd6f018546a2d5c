/*
 * Tests the audio analysis pipeline and several of its algorithms on generated input. A
 * four-measure C major melody is written as MusicXML and read as a score, and matching audio is
 * synthesised from harmonic tones over a little noise. The `feed` helper pushes that audio through
 * the processing pipeline in fixed-size chunks, moving a fake playback clock forward before each
 * chunk. It collects the found tones and cursor positions, then asks for the pitch-monitoring
 * result once the piece has ended. Other tests call single algorithms directly: harmonic
 * occlusion, multi-hypothesis tone construction, median pitch and drum beat tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using MainCore.TimingSources.Interfaces;
using SolnoLor.AudioAnalysis.Algorithms.AudioToSheetSynching;
using SolnoLor.AudioAnalysis.Algorithms.Pipeline;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Algorithms.SignalProcessing;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.Common.FileIO;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// SolnoLor.AudioAnalysis: the live pipeline fed with generated microphone chunks.
    /// </summary>
    // Runs apart from the cores' tests: they share the static tone finder's noise level.
    [Collection("Android host")]
    public class AudioAnalysisTests
    {
        /// <summary>
        /// Together with ChunkSize, this sets each chunk to 1024 / 22050 s, about 46.44 ms of
        /// audio.
        /// </summary>
        private const int SamplingRate = 22050;
        private const int ChunkSize = 1024;

        /// <summary>
        /// The factory part the pipeline uses, as the app's factory gives it.
        /// </summary>
        private class FftFactory : ISolnoLorFactory
        {
            /// <summary>
            /// Only the Fourier transform is provided; the tests hand the pipeline their samples
            /// directly, so creating audio devices or listing inputs throws instead.
            /// </summary>
            public IFourierTransform constructFourierTransform(int sampleSize) { return new LomontFFT(sampleSize); }
            public IAudioSource createAudioInput(string name, uint chunkSize, uint samplingFrequency) { throw new NotSupportedException(); }
            public IAudioRecorder createAudioOutput(int samplesPerSecond, short bitsPerSample, short channels) { throw new NotSupportedException(); }
            public List<string> getAvailableAudioInputs() { throw new NotSupportedException(); }
            public void Dispose() { }
        }

        /// <summary>
        /// A playback clock that the test moves on with every chunk it feeds.
        /// </summary>
        private class ChunkClock : ITimingSource
        {
            /// <summary>
            /// Set by feed to the end time of the chunk about to be fed, so the pipeline reads a
            /// clock that advances one chunk at a time.
            /// </summary>
            public double TimeMs;
            public PlaybackSettings Settings { get; set; }
            /// <summary>
            /// Converts the millisecond time into a note-length timestamp through Settings, so
            /// Settings must be assigned before the pipeline asks for the time.
            /// </summary>
            public Fraction getCurrentTimestamp() { return Settings.getDurationAsNoteDuration(TimeMs); }
            /// <summary>
            /// There is no audio delay here, so the revised timestamp equals the plain one.
            /// </summary>
            public Fraction getCurrentAudioDelayRevisedTimestamp() { return getCurrentTimestamp(); }
            public long getCurrentTimeInMs() { return (long)TimeMs; }
            public void setBpm(float bpm) { }
            public void setTimeAndBpm(Fraction timestamp, float bpm) { }
            /// <summary>
            /// Clock members the test doesn't model throw, so any call to them shows up as a
            /// failure rather than a silent zero.
            /// </summary>
            public int getWaitingTimeForTimestampInMs(Fraction timestamp) { throw new NotSupportedException(); }
            public int getDurationInMs(Fraction duration) { throw new NotSupportedException(); }
            public Fraction getTimestampForTimeInMs(double timesInMs) { throw new NotSupportedException(); }
            public Fraction getDuration(double milliseconds) { throw new NotSupportedException(); }
            public void start() { }
            public void pause() { }
            public void reset() { }
            public void registerListener(ITimingSourceListener listener) { }
            public void deregisterListener(ITimingSourceListener listener) { }
        }

        /// <summary>
        /// What the pipeline reported while it was fed.
        /// </summary>
        private class Run
        {
            /// <summary>
            /// Filled from the pipeline's callbacks, which run on its stages' threads; feed
            /// therefore writes to these lists under a lock on the Run.
            /// </summary>
            public readonly List<Tone> Tones = new List<Tone>();
            public readonly List<PsCursorPosChangedData> Cursor = new List<PsCursorPosChangedData>();
            /// <summary>
            /// Passed by ref to setIpmResult at the end of feed, which fills in the counts the
            /// tests check.
            /// </summary>
            public PsIpmResult Ipm = new PsIpmResult(DateTime.Now, 120);
        }

        /// <summary>
        /// The C major scale up and down in quarters at 120 bpm, as MIDI keys.
        /// </summary>
        private static readonly int[] Melody = { 60, 62, 64, 65, 67, 69, 71, 72, 72, 71, 69, 67, 65, 64, 62, 60 };

        private static string melodyXml()
        {
            // Indexed by key % 12; a black key would fall on the natural below it with no alter
            // element. The unshifted melody holds only white keys, so every note is spelled
            // exactly.
            string[] steps = { "C", "C", "D", "D", "E", "F", "F", "G", "G", "A", "A", "B" };
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><score-partwise><part-list><score-part id=\"P1\"><part-name>Flute</part-name></score-part></part-list><part id=\"P1\">");
            // 16 keys at 4 per measure give 4 measures.
            for (int m = 0; m < Melody.Length / 4; m++)
            {
                xml.Append("<measure number=\"" + (m + 1) + "\">");
                // Only the first measure carries the attributes: one division per quarter, 4/4
                // time, G clef and tempo 120.
                if (m == 0)
                    xml.Append("<attributes><divisions>1</divisions><key><fifths>0</fifths></key><time><beats>4</beats><beat-type>4</beat-type></time><clef><sign>G</sign><line>2</line></clef></attributes><sound tempo=\"120\"/>");
                for (int n = m * 4; n < m * 4 + 4; n++)
                    xml.Append("<note><pitch><step>" + steps[Melody[n] % 12] + "</step><octave>" + (Melody[n] / 12 - 1) + "</octave></pitch><duration>1</duration><voice>1</voice><type>quarter</type></note>");
                xml.Append("</measure>");
            }
            return xml.Append("</part></score-partwise>").ToString();
        }

        /// <summary>
        /// A tone with eight harmonics for each given key (the IPM tone check wants most of the first
        /// seven), 500 ms apart, each fading out before the next, over a little noise; a key below 0
        /// is silence. Then a second of noise.
        /// </summary>
        private static short[] perform(IEnumerable<int> keys)
        {
            // A fixed seed keeps the noise, and so every test result, the same from run to run.
            Random noise = new Random(7);
            // 11025 samples, so each key lasts 500 ms, one quarter at 120 bpm.
            int noteLength = SamplingRate / 2;
            List<short> samples = new List<short>();
            // The two appended -1 keys add the closing second of near-silence, so the last note
            // can finish before feeding stops.
            foreach (int key in keys.Concat(new[] { -1, -1 }))
            {
                // Equal temperament around key 69 = 440 Hz; key 60 gives 440 · 2^(-9/12) ≈ 261.6
                // Hz. A negative key still gets a frequency, but its envelope is 0.
                double frequency = 440 * Math.Pow(2, (key - 69) / 12.0);
                for (int i = 0; i < noteLength; i++)
                {
                    double t = (double)i / SamplingRate;
                    // The envelope ramps up over the first 100 samples and fades out over 500
                    // samples. It reaches 0 at 551 samples (SamplingRate / 40) before the note
                    // ends. The last negative values are clamped by Max(0, …) in the next step,
                    // leaving a short gap between notes.
                    double envelope = key < 0 ? 0 : Math.Min(1, Math.Min(i / 100.0, (noteLength - i - SamplingRate / 40) / 500.0));
                    double value = 0;
                    for (int h = 1; h <= 8; h++)
                        value += Math.Sin(2 * Math.PI * frequency * h * t) * 6000 / h;
                    samples.Add((short)(Math.Max(0, envelope) * value + (noise.NextDouble() - 0.5) * 40));
                }
            }
            return samples.ToArray();
        }

        /// <summary>
        /// Builds the pipeline as the app's factory does, feeds the audio in chunks with the clock
        /// moving on, waits for the stages and stops them, then ends the piece and asks for the IPM
        /// result.
        /// </summary>
        private static Run feed(short[] audio, MusicSheet sheet)
        {
            TestLogger.Install();
            Run run = new Run();
            // Without a sheet, the clock uses 4/4 at 120 bpm.
            ChunkClock clock = new ChunkClock { Settings = sheet != null ? sheet.SheetPlaybackSetting : new PlaybackSettings(new Fraction(4, 4, 0, false), 120) };
            PartiallySequentialProcessingPipeline pipeline = new PartiallySequentialProcessingPipeline();
            int chunksDone = 0;
            // chunksDone counts chunks whose tone finding has finished; feed waits on it and then
            // checks it against the number of chunks fed.
            pipeline.ToneFindingUnitFinished = o => { lock (run) { run.Tones.AddRange(((ToneFindingPipelineData)o).Tones); chunksDone++; } };
            pipeline.CursorPositionChanged = (timestamp, data) => { lock (run) run.Cursor.Add(data); };
            pipeline.initializeMainParameters(new FftFactory(), new Parameters(), clock);
            pipeline.FollowingEnabled = true;
            pipeline.PitchMonitorEnabled = true;
            if (sheet != null)
                pipeline.musicSheetChanged(null, sheet);
            else
                pipeline.initialize();
            // A trailing partial chunk is dropped: perform(Melody) gives 18 · 11025 = 198450
            // samples, which is 193 full chunks.
            int chunks = audio.Length / ChunkSize;
            for (int c = 0; c < chunks; c++)
            {
                // Chunk c is stamped with its end time, so the first chunk sees about 46.44 ms.
                clock.TimeMs = (c + 1) * ChunkSize * 1000.0 / SamplingRate;
                pipeline.audioSourceDataReceived(audio.Skip(c * ChunkSize).Take(ChunkSize).ToArray());
            }
            // Waits at most 600 · 50 ms = 30 s for the stages to catch up.
            for (int wait = 0; wait < 600 && Volatile.Read(ref chunksDone) < chunks; wait++)
                Thread.Sleep(50);
            // Dispose returns once every stage has finished its item; the IPM calculator stays.
            pipeline.Dispose();
            // The piece is ended before the result is read, so setIpmResult covers every note of
            // the sheet.
            pipeline.endReached(null);
            pipeline.setIpmResult(ref run.Ipm);
            Assert.Equal(chunks, chunksDone);
            return run;
        }

        /// <summary>
        /// Reads the melody as the core opens a score.
        /// </summary>
        private static MusicSheet readMelody()
        {
            TestLogger.Install();
            // The same after-reading modules for dynamics and tempo that the core uses run on the
            // sheet before it is returned.
            MusicSheetReader reader = new MusicSheetReader(new List<IAfterSheetReadingModule> { new DynamicsCalculator(), new TemposCalculator() });
            MusicSheet sheet = reader.createMusicSheet(new XDocumentElement(XDocument.Parse(melodyXml()).Root), "melody.xml");
            sheet.MusicPartManager.init();
            return sheet;
        }

        [Fact]
        public void SineAt440HzGivesToneAtA4()
        {
            // One second of a pure 440 Hz sine at amplitude 8000.
            short[] sine = new short[SamplingRate];
            for (int i = 0; i < sine.Length; i++)
                sine[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / SamplingRate));

            Run run = feed(sine, null);

            Assert.NotEmpty(run.Tones);
            // Each tone found must map to that A, so no stray octave or neighbour appears.
            Assert.All(run.Tones, t => Assert.Equal(new Pitch(NoteEnum.A, 1, AccidentalEnum.NONE), Pitch.getPitch(t.Frequency)));
        }

        [Fact]
        public void PlayedSheetMovesCursorAndGivesGoodIpm()
        {
            MusicSheet sheet = readMelody();

            Run run = feed(perform(Melody), sheet);

            // Entries flagged as resets are left out, so only predicted positions are checked.
            List<float> positions = run.Cursor.Where(c => !c.ResetOccurred).Select(c => c.PredictedPosition.RealValue).ToList();
            Assert.NotEmpty(positions);
            // The score spans four 4/4 measures; the cursor must get to at least 3 to count as
            // having followed the performance.
            Assert.True(positions.Last() >= 3, "cursor reached " + positions.Last());
            // The positions must never move backwards: sorted, they equal the list as reported.
            Assert.Equal(positions.OrderBy(p => p), positions);
            // All 16 score notes count toward the result, whether hit or not.
            Assert.Equal(16, run.Ipm.OverallNotes);
            Assert.True(run.Ipm.NotesHit >= 14, run.Ipm.ToString());
            Assert.True(run.Ipm.PitchAccuracy > 0.8f, run.Ipm.ToString());
        }

        /// <summary>
        /// Shift 6 plays every note a tritone off and allows at most 4 hits; shift -1000 makes
        /// every key negative, so the audio is only noise and no hit is allowed.
        /// </summary>
        [Theory]
        [InlineData(6, 4)]
        [InlineData(-1000, 0)]
        public void WrongPitchesOrSilenceGiveFewHits(int shift, int maxHits)
        {
            MusicSheet sheet = readMelody();

            Run run = feed(perform(Melody.Select(k => k + shift)), sheet);

            Assert.Equal(16, run.Ipm.OverallNotes);
            Assert.True(run.Ipm.NotesHit <= maxHits, run.Ipm.ToString());
            // Silence leaves the cursor at the start.
            if (shift < 0)
                Assert.All(run.Cursor, c => Assert.Equal(0f, c.PredictedPosition.RealValue));
        }

        [Fact]
        public void OcclusionNamesTheBestOverlappingHarmonic()
        {
            // Wide predicted harmonics at 100, 200 and 300 Hz; the test harmonic at 245 Hz lies
            // wholly inside the second and partly inside the third.
            Tone predicted = new Tone(new Harmonic(new SpectralPeak(100, 0, 120, 1, 1), 1));
            predicted.addHarmonic(new Harmonic(new SpectralPeak(200, 0, 120, 1, 1), 2));
            predicted.addHarmonic(new Harmonic(new SpectralPeak(300, 0, 120, 1, 1), 3));
            Tone test = new Tone(new Harmonic(new SpectralPeak(20, 0, 4, 1, 1), 1));
            test.addHarmonic(new Harmonic(new SpectralPeak(245, 0, 20, 1, 1), 2));

            // Called as a static method on the two tones together, so each tone's harmonics are
            // checked against the other's.
            var occlusions = SolnoLor.AudioAnalysis.Algorithms.ToneFinding.AbstractToneFinder.calculateHarmonicOcclusions(new List<Tone> { predicted, test });

            // Of the overlapped predicted harmonics, only the second (200 Hz), which wholly
            // contains the test harmonic, may be named.
            Assert.Same(predicted.Harmonics[1], occlusions[test.Harmonics[1]].Single().Key);
        }

        [Fact]
        public void MultiHypothesisToneOverALowerToneFinishes()
        {
            Tone low = new Tone(new Harmonic(new SpectralPeak(100, 0, 10, 1, 1)));
            Tone high = new Tone(new Harmonic(new SpectralPeak(440, 0, 10, 1, 1)));
            MultiHypothesisTone lowHypothesis = new MultiHypothesisTone(low, new List<MultiHypothesisTone>());

            // Built on a task so that a constructor which never returns fails the test after 30 s
            // instead of blocking it.
            var build = System.Threading.Tasks.Task.Run(() => new MultiHypothesisTone(high, new List<MultiHypothesisTone> { lowHypothesis }));

            Assert.True(build.Wait(TimeSpan.FromSeconds(30)), "the constructor did not return");
            Assert.Single(build.Result.Harmonics);
        }

        [Fact]
        public void MedianPitchOfCloseFramesIsTheMiddleOne()
        {
            var note = new AudioAnalysis.Algorithms.MonophonicPitchDetection.DetectedNote(0);
            // Sorted, these are 69.1, 69.2, 69.3, 69.4, 69.9, so the median is 69.3; the outlier
            // 69.9 must not shift it.
            float[] pitches = { 69.1f, 69.9f, 69.2f, 69.3f, 69.4f };
            for (int i = 0; i < pitches.Length; i++)
                note.NoteTimeline.Add(new AudioAnalysis.Algorithms.MonophonicPitchDetection.InputData(i * 0.01f, pitches[i], 1));

            Assert.Equal(69.3f, note.MedianPitch);
        }

        [Fact]
        public void BassDrumHitsGiveOneBeatEach()
        {
            // Three 60 Hz hits of 100 ms, half a second apart, in silence.
            float[] signal = new float[2 * SamplingRate];
            // Hits start at 0.5 s, 1.0 s and 1.5 s, each lasting SamplingRate / 10 = 2205 samples.
            foreach (int start in new[] { SamplingRate / 2, SamplingRate, 3 * SamplingRate / 2 })
                for (int i = 0; i < SamplingRate / 10; i++)
                    signal[start + i] = (float)(10000 * Math.Sin(2 * Math.PI * 60 * i / SamplingRate));
            AudioToSheetSync sync = new AudioToSheetSync(new FftFactory(), 4096, null, null);

            List<float> beats = sync.TrackDrumBeats(signal, 0.40f, SamplingRate, 0.04f, 0.15f);

            Assert.Equal(3, beats.Count);
            // The first and last beats must match the hit starts to two decimal places.
            Assert.Equal(0.5f, beats[0], 2);
            Assert.Equal(1.5f, beats[2], 2);
        }

        [Fact]
        public void FirstFiveNotesStartFollowing()
        {
            MusicSheet sheet = readMelody();

            // Only C, D, E, F and G are played, reaching just into the second measure.
            Run run = feed(perform(Melody.Take(5)), sheet);

            List<float> positions = run.Cursor.Where(c => !c.ResetOccurred).Select(c => c.PredictedPosition.RealValue).ToList();
            // The first search needs fewer matched notes than later ones.
            Assert.Contains(positions, p => p > 0.75f);
        }
    }
}
