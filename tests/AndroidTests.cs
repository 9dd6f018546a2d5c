using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Content;
using Android.Graphics;
using AndroidCommons;
using AndroidCommons.Core;
using SolnoLor.AudioAnalysis.Algorithms.Pipeline;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.PracticeSessions;
using SolnoLor.Common.Parametrization;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// AndroidCommons on the Android host stand-in: the core starts, keeps its library,
    /// draws, plays into the sound card's file sink and listens to the microphone's WAV file.
    /// </summary>
    [Collection("Android host")]
    public class AndroidTests
    {
        /// <summary>The C major scale up and down in quarters at 120 bpm, as MIDI keys.</summary>
        private static readonly int[] Melody = { 60, 62, 64, 65, 67, 69, 71, 72, 72, 71, 69, 67, 65, 64, 62, 60 };

        private static readonly string Folder = Directory.CreateTempSubdirectory("android-tests-").FullName;

        private static string melodyFile()
        {
            string[] steps = { "C", "C", "D", "D", "E", "F", "F", "G", "G", "A", "A", "B" };
            var xml = new StringBuilder("<?xml version=\"1.0\"?><score-partwise><part-list><score-part id=\"P1\"><part-name>Flute</part-name></score-part></part-list><part id=\"P1\">");
            for (int n = 0; n < Melody.Length; n++)
                xml.Append((n % 4 == 0 ? (n > 0 ? "</measure>" : "") + "<measure number=\"" + (n / 4 + 1) + "\">" : "")
                    + (n == 0 ? "<attributes><divisions>1</divisions><key><fifths>0</fifths></key><time><beats>4</beats><beat-type>4</beat-type></time><clef><sign>G</sign><line>2</line></clef></attributes><sound tempo=\"120\"/>" : "")
                    + "<note><pitch><step>" + steps[Melody[n] % 12] + "</step><octave>" + (Melody[n] / 12 - 1) + "</octave></pitch><duration>1</duration><voice>1</voice><type>quarter</type></note>");
            string path = System.IO.Path.Combine(Folder, "scale.musicxml");
            File.WriteAllText(path, xml.Append("</measure></part></score-partwise>").ToString());
            return path;
        }

        /// <summary>
        /// The melody played at 22050 Hz as a WAV file: tones with eight harmonics, 500 ms apart, then
        /// a second of silence.
        /// </summary>
        private static string melodyWav()
        {
            const int rate = 22050;
            var samples = new List<short>();
            foreach (int key in Melody.Concat(new[] { -1, -1 }))
                for (int i = 0; i < rate / 2; i++)
                {
                    double t = (double)i / rate, f = 440 * Math.Pow(2, (key - 69) / 12.0), value = 0;
                    double envelope = key < 0 ? 0 : Math.Max(0, Math.Min(1, Math.Min(i / 100.0, (rate / 2 - i - rate / 40) / 500.0)));
                    for (int h = 1; h <= 8; h++)
                        value += Math.Sin(2 * Math.PI * f * h * t) * 6000 / h;
                    samples.Add((short)(envelope * value));
                }
            string path = System.IO.Path.Combine(Folder, "scale.wav");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Count * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Count * 2);
                samples.ForEach(w.Write);
            }
            return path;
        }

        private static bool waitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 20 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Starts the core once as the app does (free edition, which stores sheets), with the display
        /// components and a thumbnail size.
        /// </summary>
        private static AndroidCore core()
        {
            lock (Folder)
            {
                if (AndroidCore.Core == null)
                {
                    // After AndroidCore's static constructor has set its own logger.
                    TestLogger.Install();
                    AvailableComponents.enablePreset(AvailableComponents.AvailableComponentsPreset.PracticeBirdFree);
                    AndroidCore.InitializeAndroidCoreIfNeeded(Android.App.Application.Context, new PartiallySequentialProcessingPipeline());
                }
                if (AndroidCore.Core.MusicSheetDisplay == null)
                {
                    AndroidCore.LibraryManager.SetThumbnailImageSize(new SizeF_2D(210, 297));
                    AndroidCore.Core.CreateMusicSheetDisplayComponents();
                }
                TestLogger.Install();
                return AndroidCore.Core;
            }
        }

        /// <summary>Adds the melody under a new name and opens it.</summary>
        private static LibrarySheet openMelody(AndroidCore core)
        {
            LibrarySheet sheet;
            using (Stream stream = File.OpenRead(melodyFile()))
                sheet = AndroidCore.LibraryManager.addExternalSheet(stream, "scale-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".musicxml");
            core.openLibrarySheet(sheet);
            Assert.True(waitFor(() => core.CurrentLibrarySheet == sheet && core.CurrentMusicSheet != null && !core.IsBusy, 20));
            return sheet;
        }

        private static short[] sink(long from)
        {
            byte[] bytes = File.ReadAllBytes(Android.Media.SoundCard.SinkFile);
            short[] samples = new short[Math.Max(0, bytes.Length - from) / 2];
            Buffer.BlockCopy(bytes, (int)from, samples, 0, samples.Length * 2);
            return samples;
        }


        [Fact]
        public void CoreStartsOnTheStandIn()
        {
            AndroidCore started = core();
            TestLogger logger = TestLogger.Install();
            Assert.NotNull(started);
            Assert.NotNull(AndroidCore.LibraryManager);
            Assert.NotNull(AndroidCore.DefaultPreviewImage);
            Assert.DoesNotContain(logger.Errors.ToArray(), e => e.StartsWith("InitializeAndroidCore"));
            Assert.True(File.Exists(System.IO.Path.Combine(started.Context.FilesDir.Path, "settings.xml")));
        }

        [Fact]
        public void AddedSheetGetsThumbnailAndSurvivesRestart()
        {
            AndroidCore started = core();
            LibrarySheet sheet = openMelody(started);
            Assert.Contains(AndroidCore.LibraryManager.getSheets(), s => s.IdString == sheet.IdString);
            // The thumbnail is saved when the sheet is closed.
            started.closeLibrarySheet();
            Assert.True(waitFor(() => sheet.ImagePath != null && started.CurrentLibrarySheet == null, 20));

            Assert.True(sheet.Image is Bitmap thumbnail && thumbnail.Width == (int)AndroidCore.LibraryManager.getThumbnailImageSize().Width);

            // Quit and start again: the app starts in a process of its own (examples/Start) on the
            // same data folder; its sound goes to this process's sound card, its store to a closed port.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "Start.dll") }) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["ALSA_CONFIG_PATH"] = "/usr/share/alsa/alsa.conf:" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Xamarin.Essentials.FileSystem.AppDataDirectory), "asound-sink.conf");
            start.Environment["TELVALIA_STORE_URL"] = "http://127.0.0.1:9";
            string screen;
            using (var app = System.Diagnostics.Process.Start(start))
            {
                app.StandardInput.Close();
                screen = app.StandardOutput.ReadToEnd();
                app.WaitForExit();
            }
            Assert.Contains(sheet.Title, screen.Split('\n').Single(l => l.StartsWith("texts: PracticeBird")));
        }

        [Fact]
        public void OpenedSheetDrawsStaffLinesAndNotes()
        {
            AndroidCore started = core();
            openMelody(started);
            var view = new AndroidMusicSheetCanvasManager(started.Context, null);
            started.MusicSheetDisplay.SetCanvasManager(view);
            view.Layout(0, 0, 1080, 1920);
            started.redrawGraphicalMusicSheet(true);
            // Staff lines: rows dark over most of the width; notes: dark pixels off those rows.
            Bitmap frame = null;
            int[] lineRows = new int[0];
            Func<int, int, bool> dark = (x, y) => (frame.GetPixel(x, y) & 0xFFFFFF) < 0x808080 && (uint)frame.GetPixel(x, y) >> 24 > 0x80;
            // The system images are prepared while the view is idle; each poll asks for a new frame.
            waitFor(() =>
            {
                started.redrawGraphicalMusicSheet();
                Thread.Sleep(200);
                frame = view.Surface;
                return frame != null && (lineRows = Enumerable.Range(0, frame.Height).Where(y => Enumerable.Range(0, frame.Width).Count(x => dark(x, y)) > frame.Width / 2).ToArray()).Length >= 5;
            }, 10);
            Assert.True(lineRows.Length >= 5, "staff lines: " + lineRows.Length);
            int between = Enumerable.Range(lineRows.First(), lineRows.Last() - lineRows.First()).Except(lineRows)
                .Sum(y => Enumerable.Range(0, frame.Width).Count(x => dark(x, y)));
            Assert.True(between > 200, "note pixels: " + between);
        }

        private static int loudest(short[] samples) => samples.Length == 0 ? 0 : samples.Max(v => Math.Abs((int)v));

        /// <summary>
        /// Plays the melody until its sound reaches the sink file, which takes the audio at real-time
        /// pace, behind the synthesizer's buffers; whilePlaying runs once playback has started.
        /// </summary>
        private static bool playbackIsHeard(AndroidCore started, Action whilePlaying = null)
        {
            openMelody(started);
            started.requestMode(PsMode.Midi);
            started.start();
            whilePlaying?.Invoke();
            long before = File.Exists(Android.Media.SoundCard.SinkFile) ? new FileInfo(Android.Media.SoundCard.SinkFile).Length : 0;
            bool heard = waitFor(() => loudest(sink(before)) > 200, 10);
            started.stop();
            return heard;
        }

        [Fact]
        public void PlaybackLeavesSoundInTheSinkFile()
        {
            Assert.True(playbackIsHeard(core()));
        }

        /// <summary>The processes (pv) of this process that write the sound card's sink: each audio driver starts its own.</summary>
        private static int[] sinkWriters()
        {
            var writers = new List<int>();
            foreach (var pv in System.Diagnostics.Process.GetProcessesByName("pv"))
                try
                {
                    if (File.ReadAllText("/proc/" + pv.Id + "/stat").Split(' ')[3] == Environment.ProcessId.ToString())
                        writers.Add(pv.Id);
                }
                catch (IOException) { } // a writer that has just ended
            return writers.ToArray();
        }

        /// <summary>
        /// Headphones pulled out and plugged in again during playback, as the system tells it: a change
        /// of state makes a new audio driver, the same state again does not, and playback is heard through it.
        /// </summary>
        [Fact]
        public void HeadsetPlugRecreatesTheAudioDriverAndPlaybackGoesOn()
        {
            int[] writers = null, replugged = null;
            Assert.True(playbackIsHeard(core(), () =>
            {
                writers = sinkWriters();
                Android.App.Host.SendBroadcast(new Intent(Intent.ActionHeadsetPlug).PutExtra("state", 0));
                Android.App.Host.SendBroadcast(new Intent(Intent.ActionHeadsetPlug).PutExtra("state", 1));
                replugged = sinkWriters();
                Android.App.Host.SendBroadcast(new Intent(Intent.ActionHeadsetPlug).PutExtra("state", 1));
            }));
            Assert.NotEmpty(replugged.Except(writers));
            Assert.Equal(replugged, sinkWriters());
        }

        /// <summary>
        /// The core with the melody open in the given mode and the melody's WAV as its microphone.
        /// </summary>
        private static AndroidCore listeningToTheMelody(PsMode mode)
        {
            AndroidCore started = core();
            Environment.SetEnvironmentVariable("ANDROID_MIC_WAV", melodyWav());
            // The tone finder's noise level is static: other tests' cores may have raised it.
            SolnoLor.AudioAnalysis.Algorithms.ToneFinding.AbstractToneFinder.AdaptingSignalToNoiseLevel = 10f;
            started.requestAudioInput("");
            openMelody(started);
            started.requestMode(mode);
            return started;
        }

        [Fact]
        public void MicrophoneWavMovesTheCursorInAutomaticMode()
        {
            AndroidCore started = listeningToTheMelody(PsMode.Following);
            double furthest = 0;
            CursorPositionChangedDelegate moved = (client, timestamp, data) => furthest = Math.Max(furthest, timestamp.RealValue);
            started.CursorPositionChanged += moved;
            started.start();
            // Past the first measure (a whole note) of the scale, which takes 8 s to play.
            bool followed = waitFor(() => furthest >= 1, 12);
            started.stop();
            started.CursorPositionChanged -= moved;
            Assert.True(followed, "cursor at " + furthest);
        }

        [Fact]
        public void PitchMonitoringOverTheMicrophoneGivesAResult()
        {
            AndroidCore started = listeningToTheMelody(PsMode.Midi);
            started.requestPitchMonitor(true);
            PsIpmResult result = null;
            PitchMonitorResultDelegate done = r => result = r;
            started.PitchMonitorResultChanged += done;
            started.start();
            // A result is given each time playback leaves Running; the one that counts has notes in it.
            bool rated = waitFor(() => result != null && result.NotesPlayed > 0, 30);
            started.stop();
            started.PitchMonitorResultChanged -= done;
            started.requestPitchMonitor(false);
            Assert.True(rated, string.Join("\n", TestLogger.Install().Errors.TakeLast(8)));
            Assert.True(result.NotesPlayed > 0 && result.NotesHit > 0, "hit " + result.NotesHit + " of " + result.NotesPlayed);
        }

        /// <summary>
        /// Microphone chunks handed to the recorder one right after another, then the recording
        /// closed: every chunk is in the file, once and in order (the stand-in's codec passes the
        /// samples through, one ADTS frame a chunk).
        /// </summary>
        [Fact]
        public void RecordingKeepsEveryChunkInOrder()
        {
            TestLogger.Install();
            string folder = Directory.CreateTempSubdirectory("recording-").FullName;
            var chunks = Enumerable.Range(0, 16).Select(c => Enumerable.Range(0, 1024).Select(i => (short)(c * 1024 + i)).ToArray()).ToList();
            var recorder = new AndroidCommons.Audio.AndroidAudioRecorder(folder);
            chunks.ForEach(recorder.addAudioData);
            recorder.Dispose();

            byte[] file = File.ReadAllBytes(recorder.getRecordingFilePath());
            var samples = new List<short>();
            for (int at = 0; at + 7 <= file.Length; )
            {
                int length = ((file[at + 3] & 3) << 11) | (file[at + 4] << 3) | (file[at + 5] >> 5);
                Assert.InRange(length, 7, file.Length - at);
                for (int b = at + 7; b + 1 < at + length; b += 2)
                    samples.Add(BitConverter.ToInt16(file, b));
                at += length;
            }
            Assert.Equal(chunks.SelectMany(c => c), samples);
        }
    }
}
