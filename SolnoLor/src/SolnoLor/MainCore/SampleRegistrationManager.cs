/*
 * Finds the nearest available sample file for each MIDI key of a score, loads those samples into
 * the playback manager and registers them for playback. mapKeysToAvailableSamplePitches scans the
 * resources once per search path and prefix, then caches a key-to-SampleFileData map.
 * loadAndSyncSampleFileForSheet looks a key up in that cache, opens the file, has the playback
 * manager load it and records the result in loadedAndSyncedSampleMap. registerSyncedAudioSample
 * passes a loaded sample on to the playback queues, and deregisterAndUnloadSample undoes both
 * steps. Keys must be mapped before loading and samples loaded before registering, because each
 * step checks the state the step before it left.
 */
using MainCore;
using SolnoLor.AudioIO;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore;
using PS.Forms.Modules.VoiceApp.Base.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolnoLor.MainCore
{
    public class SampleRegistrationManager
    {
        /// <summary>
        /// File extension appended to every sample file name that is searched for.
        /// </summary>
        public static string AUDIO_FORMAT = "ogg";

        /// <summary>
        /// May be null; every call on it uses ?., so loading then yields null and registering or
        /// deregistering only updates the local sets.
        /// </summary>
        protected SheetSyncedAudioSamplePlaybackManager playbackManager;
        protected IResourceManager resourceManager;

        /**
         * <summary>Holds all <code>SampleFileData</code> that are currently loaded, registered and synced to a musical
         * sheet in order to access those information (e.g. information about the corresponding preset file).</summary>
         */
        protected Dictionary<SheetSyncedAudioSample, SampleFileData> loadedAndSyncedSampleMap =
            new Dictionary<SheetSyncedAudioSample, SampleFileData>();

        /**
         * <summary>Holds all registered <code>SheetSyncedAudioSample</code> (aka sound files for voice-driven music
         * notation. Sounds are "registered" when they are ready for playback, i.e. for taking part on the playback
         * queues of <code>SheeetSyncedAudioSamplePlaybackManager</code>.</summary>
         */
        protected HashSet<SheetSyncedAudioSample> registeredSamples = new HashSet<SheetSyncedAudioSample>();

        /**
         * <summary>Maps a "sample search path" (which is configured/fetched per module) and a "sample prefix" (which is set
         * for a musical score) to a musical key and to eventual <code>SampleFileData</code> (i.e. to information about
         * sound preset files).</summary>
         */
        protected Dictionary<string, Dictionary<int, SampleFileData>>
            samplePathToMidiKeyToSampleMap
            = new Dictionary<string, Dictionary<int, SampleFileData>>();

        public SampleRegistrationManager(SheetSyncedAudioSamplePlaybackManager playbackManager,
            IResourceManager resourceManager)
        {
            this.playbackManager = playbackManager;
            this.resourceManager = resourceManager;
        }

        /// <summary>
        /// Joins the note name, the accidental text and the octave shifted by
        /// Pitch.XmlOctaveDifference with no separators. This is the pitch part of a sample file
        /// name.
        /// </summary>
        protected static string getPitchAsFileString(Pitch pitch)
        {
            string pitchString = pitch.FundamentalNote.ToString();
            pitchString += Pitch.getAccidentalAsString(pitch.Accidental);
            pitchString += (pitch.Octave + Pitch.XmlOctaveDifference).ToString();
            return pitchString;
        }

        protected static string getFileNameFromPitchData(string fileNoExt, Pitch pitch)
        {
            // Produces "<fileNoExt>.<pitch>.<AUDIO_FORMAT>". Because
            // mapKeysToAvailableSamplePitches passes the prefix with a trailing dot that is later
            // stripped, only one dot separates the prefix from the pitch.
            return string.Format("{0}.{1}.{2}", fileNoExt, getPitchAsFileString(pitch), AUDIO_FORMAT);
        }

        /// <summary>
        /// For every MIDI key from 21 to 127, searches outward for the closest existing sample file
        /// and records it together with the shift from that sample to the key. Keys with no file
        /// anywhere in range are left out.
        /// </summary>
        public Dictionary<int, SampleFileData> createSampleDictionaryForXml(string xmlFileName, string samplePath)
        {
            Dictionary<int, SampleFileData> result = new Dictionary<int, SampleFileData>();
            try
            {
                // Everything from the last dot onward is cut off. A name with no dot is used
                // whole.
                string fileNoExt = xmlFileName;
                int idxExt = xmlFileName.LastIndexOf('.');
                if (idxExt > -1)
                {
                    fileNoExt = xmlFileName.Substring(0, xmlFileName.LastIndexOf('.'));
                }

                // Each pass of the do-loop checks one key below, then one key above, moving one
                // step further out each time. At equal distance the lower sample therefore wins.
                // Example: for key 62 with files only at 60 and 64, passes check 62 and 62, then
                // 61 and 63, then find 60, so the shift is 62 - 60 = 2.
                for (int nearestKey = 21; nearestKey < 128; nearestKey++)
                {
                    int key = nearestKey;
                    int keyRev = nearestKey;

                    SampleFileData sampleData = null;
                    do
                    {
                        // The downward search stops at 21 and the upward search at 127. The loop
                        // ends once both directions are used up.
                        if (key > 20)
                        {
                            Pitch pitch = Pitch.getPitch(key);
                            string tmpFilename = getFileNameFromPitchData(fileNoExt, pitch);
                            if (resourceManager.resourceExists(samplePath, tmpFilename))
                            {
                                // The third argument is positive when the found sample lies below
                                // the requested key and negative when it lies above.
                                sampleData = new SampleFileData(samplePath, tmpFilename, nearestKey - key,
                                    pitch.getHalfTone() + 12);
                                break;
                            }
                            else
                            {
                                // Tries the other spelling of the same key, so a file named with
                                // either enharmonic spelling is found.
                                pitch.doEnharmonicChange();
                                tmpFilename = getFileNameFromPitchData(fileNoExt, pitch);
                                if (resourceManager.resourceExists(samplePath, tmpFilename))
                                {
                                    sampleData = new SampleFileData(samplePath, tmpFilename, nearestKey - key,
                                        pitch.getHalfTone() + 12);
                                    break;
                                }
                            }

                            key--;
                        }

                        // On the first pass keyRev equals key, so the requested key itself is
                        // checked again here before the search widens.
                        if (keyRev < 128)
                        {
                            Pitch pitch = Pitch.getPitch(keyRev);
                            string tmpFilename = getFileNameFromPitchData(fileNoExt, pitch);
                            if (resourceManager.resourceExists(samplePath, tmpFilename))
                            {
                                sampleData = new SampleFileData(samplePath, tmpFilename, nearestKey - keyRev,
                                    pitch.getHalfTone() + 12);
                                break;
                            }
                            else
                            {
                                pitch.doEnharmonicChange();
                                tmpFilename = getFileNameFromPitchData(fileNoExt, pitch);
                                if (resourceManager.resourceExists(samplePath, tmpFilename))
                                {
                                    sampleData = new SampleFileData(samplePath, tmpFilename, nearestKey - keyRev,
                                        pitch.getHalfTone() + 12);
                                    break;
                                }
                            }

                            keyRev++;
                        }
                    } while (key > 20 || keyRev < 128);


                    // Keys for which no sample exists in either direction get no entry.
                    if (sampleData != null)
                    {
                        result.Add(nearestKey, sampleData);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Any exception ends the scan silently. The keys added up to that point are still
            // returned.
            return result;
        }

        /// <summary>
        /// Returns whether at least one key of the given prefix could be mapped to a sample file.
        /// </summary>
        public bool mapKeysToAvailableSamplePitches(string sampleSearchPath, string samplePrefix)
        {
            samplePrefix = System.IO.Path.GetFileNameWithoutExtension(samplePrefix);

            Dictionary<int, SampleFileData> mapping = null;
            // The cache key is the search path, a dot, and the prefix without its extension.
            // loadAndSyncSampleFileForSheet builds the same key for its lookup.
            if (!samplePathToMidiKeyToSampleMap.TryGetValue(sampleSearchPath + "." + samplePrefix, out mapping))
            {
                // The trailing dot is the only part stripped, so files are searched with the same prefix.
                mapping = createSampleDictionaryForXml(samplePrefix + ".", sampleSearchPath);
                // Only non-empty mappings are cached, so a prefix with no files is scanned again
                // on every call.
                if (mapping.Count > 0)
                {
                    samplePathToMidiKeyToSampleMap.Add(sampleSearchPath + "." + samplePrefix, mapping);
                }
            }

            return mapping.Count > 0;
        }


        /// <summary>
        /// Iterates over a copy of the sheet's samples, so the loop is not disturbed if
        /// deregistering changes sheet.SheetSamples.
        /// </summary>
        public void deregisterAndClearSampleFilesForSheet(AbstractMusicSheet sheet)
        {
            foreach (SheetSyncedAudioSample audioSample in sheet.SheetSamples.ToArray())
            {
                deregisterAndUnloadSample(audioSample);
            }
        }

        /**
         * <summary>Search for a sample in some order which has the same sample source file and the same base pitch as
         * the given <code>SampleFileData</code>.</summary>
         */
        protected SheetSyncedAudioSample searchAndUnloadOtherPitches(
            SampleFileData nearestSampleData,
            AbstractMusicSheet sheet)
        {
            // Stays null; the method only unloads, it never hands back a sample to reuse.
            SheetSyncedAudioSample alreadyLoaded = null;
            SheetSyncedAudioSample erase = null;
            foreach (SheetSyncedAudioSample smpl in sheet.SheetSamples)
            {
                SampleFileData smplFileData = null;
                if (loadedAndSyncedSampleMap.TryGetValue(smpl, out smplFileData))
                {
                    // If several samples match, only the last one found is unloaded. The unload
                    // waits until after the loop so the sheet's collection is not changed
                    // mid-iteration.
                    if (nearestSampleData.EqualsDifferentPitch(smplFileData))
                    {
                        erase = smpl;
                        smplFileData = null;
                    }
                }
            }

            if (erase != null)
            {
                deregisterAndUnloadSample(erase);
            }

            return alreadyLoaded; // always null
        }

        /// <summary>
        /// Returns null when no mapping exists for the key, when the sheet and prefix were never
        /// mapped, or when no playback manager is set. A loaded sample still has to be registered
        /// before it takes part in playback.
        /// </summary>
        public SheetSyncedAudioSample loadAndSyncSampleFileForSheet(
            AbstractMusicSheet sheet,
            string sampleSearchPath,
            string musicSheetPartName,
            int midiKey,
            string samplePrefix = null)
        {
            if (samplePrefix == null)
            {
                // The default prefix is the sheet file name without its extension, which matches
                // the cache key built in mapKeysToAvailableSamplePitches. A prefix passed in
                // explicitly is used as given and must already be in that stripped form.
                samplePrefix = Path.GetFileNameWithoutExtension(sheet.Path);
            }

            SheetSyncedAudioSample result = null;

            SampleFileData nearestSampleData = null;
            Dictionary<int, SampleFileData> mapping = null;
            if (samplePathToMidiKeyToSampleMap.TryGetValue(sampleSearchPath + "." + samplePrefix, out mapping))
            {
                mapping.TryGetValue(midiKey, out nearestSampleData);
            }

            if (nearestSampleData != null)
            {
                // Unloads a sample on the sheet made from the same source at a different pitch
                // before the new one is loaded.
                result = searchAndUnloadOtherPitches(nearestSampleData, sheet);
                if (result == null)
                {
                    // The stream is disposed as soon as loadAudioSampleTrack returns.
                    using (Stream dataStream = resourceManager.openStreamFromResourcePath(nearestSampleData.SamplePath,
                        nearestSampleData.SampleName))
                    {
                        // The track name joins the search path and the file name with a dot. The
                        // sample's PitchShift is what moves it to the requested key.
                        result = playbackManager?.loadAudioSampleTrack(
                            dataStream,
                            nearestSampleData.SamplePath + "." + nearestSampleData.SampleName,
                            sheet,
                            nearestSampleData,
                            musicSheetPartName,
                            (nearestSampleData).PitchShift,
                            1);
                        if (result != null)
                        {
                            // Only samples recorded here count as loaded for
                            // registerSyncedAudioSample and isSampleLoadedAndRegistered.
                            loadedAndSyncedSampleMap.Add(result, nearestSampleData);
                        }
                    }
                }
            }

            return result;
        }

        public bool isSampleLoadedAndRegistered(SheetSyncedAudioSample sample)
        {
            return
                sample != null &&
                loadedAndSyncedSampleMap.ContainsKey(sample) &&
                registeredSamples.Contains(sample);
        }

        /// <summary>
        /// Does nothing for null, for samples not loaded through this manager, and for samples
        /// already registered, so repeated calls register once.
        /// </summary>
        public void registerSyncedAudioSample(SheetSyncedAudioSample sample)
        {
            if (
                sample != null &&
                loadedAndSyncedSampleMap.ContainsKey(sample) &&
                !registeredSamples.Contains(sample)
            )
            {
                playbackManager?.registerAudioSampleTrack(sample);
                registeredSamples.Add(sample);
            }
        }

        public void deregisterAndUnloadSample(SheetSyncedAudioSample sample)
        {
            // Unloading happens for any sample loaded or registered through this manager.
            if (
                sample != null &&
                (registeredSamples.Contains(sample) || loadedAndSyncedSampleMap.ContainsKey(sample))
            )
            {
                // Removal from both collections keeps the load and registration state consistent,
                // whichever of the two steps the sample had reached.
                playbackManager?.deregisterAudioSample(sample);
                loadedAndSyncedSampleMap.Remove(sample);
                registeredSamples.Remove(sample);
            }
        }
    }
}
