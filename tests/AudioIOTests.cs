/*
 * Checks the multi-file player against a fake factory. Opening an Ogg stream must leave a decoded
 * wave in the cache directory and hand that path to a newly made player; playing and pausing then
 * go by the name the file was opened under. A second check runs the same Ogg through the static
 * pitch shift and measures the output frequency.
 */
using System.Collections.Generic;
using System.IO;
using SolnoLor.AudioIO;
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.AudioIO.Playback;
using Xamarin.Essentials;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// SolnoLor.AudioIO (audio file I/O).
    /// </summary>
    public class AudioIOTests
    {
        /// <summary>
        /// Records the path it was made for and a playing flag. Loading always reports success, so
        /// only the multi player's own logic decides the outcomes checked below.
        /// </summary>
        private class FakePlayer : IAudioFilePlayer
        {
            public string Path;
            public float Volume { get; set; }
            public double PositionInMs { get; set; }
            public bool Playing;
            public void start() => Playing = true;
            public void pause() => Playing = false;
            public void reset() => PositionInMs = 0;
            public bool isPlaying() => Playing;
            public bool loadAudioFile(string filepath, float speed = 1, int semitoneTranspose = 0) => true;
            public void dispose() { }
            public string CurrentAudioFile => Path;
            public double PLAYBACK_LATENCY => 0;
        }

        /// <summary>
        /// Keeps every player it creates, in creation order, so the check can read the path each
        /// one was made for; the overload taking sample data ignores that data.
        /// </summary>
        private class FakeFactory : IAudioFilePlayerFactory
        {
            public readonly List<FakePlayer> Players = new List<FakePlayer>();
            public IAudioFilePlayer generatePlayerForFile(string filepath, SheetSyncedAudioSample sampleData) => generatePlayerForFilePath(filepath);
            public IAudioFilePlayer generatePlayerForFilePath(string filepath)
            {
                Players.Add(new FakePlayer { Path = filepath });
                return Players[Players.Count - 1];
            }
        }

        [Fact]
        public void OggIsDecodedIntoCachedWaveForItsPlayerAndTransposed()
        {
            string cached = Path.Combine(FileSystem.CacheDirectory, "a440.wav");
            // Removing any earlier cached wave makes the path assertion depend on this run's
            // decoding; File.Delete does not throw when the file is absent.
            File.Delete(cached);
            FakeFactory factory = new FakeFactory();
            MultiAudioFilePlayer player = new MultiAudioFilePlayer(factory);
            using (Stream ogg = File.OpenRead("data/a440.ogg"))
                Assert.True(player.openAudioFile(ogg, "sounds/a440.ogg"));
            // The cached name keeps only the file name with a .wav extension, so "sounds/a440.ogg"
            // becomes "a440.wav" in the cache directory.
            Assert.Equal(cached, factory.Players[0].Path);
            Assert.InRange(new ATL.Track(cached).DurationMs, 470, 530);
            Assert.True(player.playAudioFile("sounds/a440.ogg"));
            Assert.True(player.pauseAudioFile("sounds/a440.ogg"));
            // Pausing a file that is already paused is expected to report false.
            Assert.False(player.pauseAudioFile("sounds/a440.ogg"));
            Assert.False(player.playAudioFile("other.ogg"));

            // Twelve semitones up: 440 Hz becomes 880 Hz, counted by rising zero crossings of the 16-bit mono samples.
            MemoryStream wave = new MemoryStream();
            using (Stream ogg = File.OpenRead("data/a440.ogg"))
                MultiAudioFilePlayer.doPitchShift(ogg, "a440.ogg", MultiAudioFilePlayer.convertSemitoneToPitchShiftFloat(12)).CopyTo(wave);
            // Skips the 44-byte canonical WAV header; each 16-bit sample takes two bytes.
            short[] samples = new short[(wave.Length - 44) / 2];
            System.Buffer.BlockCopy(wave.ToArray(), 44, samples, 0, samples.Length * 2);
            List<int> crossings = new List<int>();
            for (int i = 1; i < samples.Length; i++)
                if (samples[i - 1] < 0 && samples[i] >= 0)
                    crossings.Add(i);
            // One fewer period than crossings spans the samples between the first and last
            // crossing, at 22050 samples a second: 11 crossings spread over 251 samples give 10 ×
            // 22050 / 251 ≈ 878 Hz.
            Assert.InRange((crossings.Count - 1) * 22050.0 / (crossings[crossings.Count - 1] - crossings[0]), 860, 900);
        }
    }
}
