/*
 * Keeps many audio file players open at once, built through the injected factory and held in two
 * separate maps: one keyed by SheetSyncedAudioSample and one keyed by the original path string.
 * Sample-keyed players get the shared Volume and the parameterless start, pause and reset calls.
 * Path-keyed players are driven only by the path overloads and keep their own volume. When a file
 * is opened from a stream, Ogg data is decoded through PitchShifter into a wave file in the app
 * cache directory, and that cached file is reused on later opens. Closing a file disposes its
 * player and removes it from its map.
 */
using ATL;
using AudioProcessing;
using SolnoLor.AudioIO.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Essentials;

namespace SolnoLor.AudioIO.Playback
{
    public class MultiAudioFilePlayer : IMultiAudioFilePlayer
    {
        protected IAudioFilePlayerFactory playerFactory;

        /// <summary>
        /// A player per sheet sample; since the sample is the key, opening the same sample again
        /// keeps the first player.
        /// </summary>
        protected Dictionary<SheetSyncedAudioSample, IAudioFilePlayer> playerMap
            = new Dictionary<SheetSyncedAudioSample, IAudioFilePlayer>();

        /// <summary>
        /// Players opened through the path overloads; the Volume setter and the parameterless
        /// start, pause and reset never reach them.
        /// </summary>
        protected Dictionary<String, IAudioFilePlayer> pathPlayerMap
            = new Dictionary<string, IAudioFilePlayer>();

        /// <summary>
        /// Samples whose stream open is in progress; a repeated open for one of them returns true
        /// at once instead of converting the file again.
        /// </summary>
        protected HashSet<SheetSyncedAudioSample> loadingList = new HashSet<SheetSyncedAudioSample>();
        public float Volume
        {
            get
            {
                return _volume;
            }
            set
            {
                // Each sample-keyed open copies _volume onto its new player, so this value also
                // reaches players opened later.
                _volume = value;
                foreach (IAudioFilePlayer p in playerMap.Values)
                {
                    p.Volume = _volume;
                }
            }
        }
        protected float _volume = 0.5f;

        public MultiAudioFilePlayer(IAudioFilePlayerFactory playerFactory)
        {
            this.playerFactory = playerFactory;
        }

        /// <summary>
        /// Opens by file path without conversion. Returns true if the sample already has a player,
        /// even for a different path. Returns false and stores nothing if the factory returns null.
        /// </summary>
        public bool openAudioFile(string filepath, SheetSyncedAudioSample sampleData, float speed = 1, int semitoneTranspose = 0)
        {
            if (playerMap.ContainsKey(sampleData))
            {
                return true;
            }
            IAudioFilePlayer p = playerFactory.generatePlayerForFile(filepath, sampleData);
            if (p != null)
            {
                p.Volume = _volume;
                playerMap.Add(sampleData, p);
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool openAudioFileFromStream(Stream stream, String path, SheetSyncedAudioSample sampleData, float speed = 1, int semitoneTranspose = 0)
        {
            if (loadingList.Contains(sampleData) || playerMap.ContainsKey(sampleData))
            {
                return true;
            }
            loadingList.Add(sampleData);
            IAudioFilePlayer p;
            try
            {
            String filePath = path;
            String fileExt = Path.GetExtension(path).ToLower();

            // Only Ogg input is converted; for any other extension the factory gets the original
            // path, the stream is not read, and the transpose has no effect.
            if (fileExt.Equals(".ogg"))
            {
                filePath = Path.GetFileNameWithoutExtension(path);
                // The cache name carries the transpose so each pitch gets its own file, e.g.
                // songs/piano.ogg with semitoneTranspose -2 gives piano.-2.wav in the cache
                // directory.
                filePath += "." + semitoneTranspose.ToString() + ".wav";
                filePath = Path.Combine(FileSystem.CacheDirectory, filePath);
                // An existing cache file is reused as is, so the stream is decoded only the first
                // time a given file name and transpose are opened.
                if (!File.Exists(filePath))
                {
                    Stream pitchShiftedStream = doPitchShift(stream, path, convertSemitoneToPitchShiftFloat(semitoneTranspose));
                    try
                    {
                        using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            pitchShiftedStream.CopyTo(fs);
                        }
                    }
                    catch
                    {
                        // Deletes the partly written file so the File.Exists check does not accept
                        // it on a later open, then rethrows.
                        File.Delete(filePath);
                        throw;
                    }

                    // The caller's input stream is left open; only a stream newly created by
                    // doPitchShift is closed.
                    if (!pitchShiftedStream.Equals(stream))
                    {
                        pitchShiftedStream.Close();
                    }
                }
                // Track metadata is read from the cached wave file, not from the Ogg source.
                sampleData.TrackMeta = new Track(filePath, true);
            }

            p = playerFactory.generatePlayerForFile(filePath, sampleData);
            }
            finally
            {
                // Runs on success and on exceptions, so a failed open does not leave the sample
                // marked as loading and the open can be retried.
                loadingList.Remove(sampleData);
            }
            if (p != null)
            {
                p.Volume = _volume;
                playerMap.Add(sampleData, p);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns -1 when the sample has no player.
        /// </summary>
        public double getCurrentPositionInMs(SheetSyncedAudioSample sample)
        {
            if (playerMap.ContainsKey(sample))
            {
                return playerMap[sample].PositionInMs;
            }
            return -1;
        }
        public bool isPlaying()
        {
            foreach (IAudioFilePlayer p in playerMap.Values)
            {
                if (p.isPlaying())
                {
                    return true;
                }

            }
            return false;
        }
        public bool isPlaying(SheetSyncedAudioSample sample)
        {
            if (playerMap.ContainsKey(sample))
            {
                return playerMap[sample].isPlaying();
            }
            return false;
        }
        public void pause()
        {
            foreach (IAudioFilePlayer p in playerMap.Values)
            {
                p.pause();
            }
        }

        public void playAudioFile(SheetSyncedAudioSample sample)
        {
            if (playerMap.ContainsKey(sample))
            {
                playerMap[sample].start();
            }
        }

        public void reset()
        {
            foreach (IAudioFilePlayer p in playerMap.Values)
            {
                p.reset();
            }
        }

        public bool setCurrentPositionInMs(SheetSyncedAudioSample sample, double position)
        {
            if (playerMap.ContainsKey(sample))
            {
                // Any exception from the player's position setter is reported as false instead of
                // propagating.
                try
                {
                    playerMap[sample].PositionInMs = position;
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        public void start()
        {
            foreach (IAudioFilePlayer p in playerMap.Values)
            {
                p.start();
            }
        }
        public void pauseAudioFile(SheetSyncedAudioSample sample)
        {
            if (playerMap.ContainsKey(sample))
            {
                playerMap[sample].pause();
            }
        }

        /// <summary>
        /// Fixed value, independent of the PLAYBACK_LATENCY reported by the individual players.
        /// </summary>
        public double playbackLatency()
        {
            return 100;
        }

        public void closeAudioFile(SheetSyncedAudioSample sample)
        {
            if(playerMap.ContainsKey(sample))
            {
                // Unknown samples are ignored; a known one is disposed before it is removed.
                playerMap[sample].dispose();
                playerMap.Remove(sample);
            }
        }

        /// <summary>
        /// Only the .ogg extension, compared after ToLower so .OGG also matches, becomes a new
        /// pitch-shifted wave stream. Any other path gets the same stream object back, so callers
        /// compare the result with their input before closing it.
        /// </summary>
        public static Stream doPitchShift(Stream stream, String path, float pitchShift)
        {
            String fileExt = Path.GetExtension(path).ToLower();
            switch (fileExt)
            {
                case ".ogg":
                    //open, do pitch shift
                    return PitchShifter.CreatePitchShiftedWaveStreamFromOgg(stream, pitchShift, true);
                default:
                    return stream;
            }
        }
        /// <summary>
        /// Semitones to frequency ratio as 2^(n/12): 0 gives 1.0, 12 gives 2.0, -12 gives 0.5, and
        /// 7 gives about 1.498.
        /// </summary>
        public static float convertSemitoneToPitchShiftFloat(int semitones)
        {
            return (float)(Math.Pow(2, semitones / 12d));
        }

        /// <summary>
        /// Path-keyed open with no transpose. The key is the full path, but the cache file is named
        /// from the bare file name plus .wav, e.g. a/b/click.ogg becomes click.wav, so two paths
        /// with the same file name use one cached file.
        /// </summary>
        public bool openAudioFile(Stream stream, string path)
        {
            if (pathPlayerMap.ContainsKey(path))
                return true;//already loaded

            string filePath = Path.GetFileNameWithoutExtension(path);
            filePath += ".wav";
            filePath = Path.Combine(FileSystem.CacheDirectory, filePath);

            if (!File.Exists(filePath))
            {
                // A ratio of 1.0 only decodes Ogg to wave; for other extensions the input bytes
                // are copied unchanged into the .wav-named cache file.
                Stream pitchShiftedStream = doPitchShift(stream, path, convertSemitoneToPitchShiftFloat(0));
                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        pitchShiftedStream.CopyTo(fs);
                    }
                }
                catch
                {
                    File.Delete(filePath);
                    throw;
                }
                if (!pitchShiftedStream.Equals(stream))
                {
                    pitchShiftedStream.Close();
                }
            }

            // Unlike the sample-keyed opens, _volume is not applied here; the player keeps its own
            // volume until setAudioFileVolume is called.
            IAudioFilePlayer p = playerFactory.generatePlayerForFilePath(filePath);
            if (p != null)
            {
                pathPlayerMap.Add(path, p);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A player that is already playing is reset instead of started; any registered path
        /// returns true either way.
        /// </summary>
        public bool playAudioFile(string path)
        {
            if (pathPlayerMap.ContainsKey(path))
            {
                IAudioFilePlayer p = pathPlayerMap[path];
                if (p.isPlaying())
                {
                    p.reset();
                }
                else
                {
                    p.start();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the player was playing and has now been paused; a path that is
        /// not playing, or not registered, gives false.
        /// </summary>
        public bool pauseAudioFile(string path)
        {
            if (pathPlayerMap.ContainsKey(path))
            {
                if (pathPlayerMap[path].isPlaying())
                {
                    pathPlayerMap[path].pause();
                    return true;
                }
            }
            return false;
        }

        public bool resetAudioFile(string path)
        {
            if (pathPlayerMap.ContainsKey(path))
            {
                pathPlayerMap[path].reset();
                return true;
            }
            return false;
        }

        public void closeAudioFile(string path)
        {
            if (pathPlayerMap.ContainsKey(path))
            {
                pathPlayerMap[path].dispose();
                pathPlayerMap.Remove(path);
            }
        }

        /// <summary>
        /// Unknown paths are ignored, and the shared Volume setter never overwrites a volume set
        /// here.
        /// </summary>
        public void setAudioFileVolume(string path, float volume)
        {
            if (pathPlayerMap.ContainsKey(path))
            {
                pathPlayerMap[path].Volume = volume;
            }
        }
    }
}
