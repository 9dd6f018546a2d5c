/*
 * A base class for playing MIDI notes from sampled sound fonts. It keeps a volume and panorama per
 * channel, maps channels to sound fonts, and turns note-on and note-off calls into playback
 * handles that subclasses create through the abstract playSound and setSoundFontSampleFromFile.
 * Sound fonts are read from folders of numbered mp3 files on a background task. After each pair of
 * files, SearchForLoadedSamples lets empty keys borrow the nearest loaded sample, played at a
 * shifted speed. open must run before playSound, setVolume or setPanorama, because it allocates
 * the per-channel arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolnoLor.Common;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using System.IO;

namespace SolnoLor.Midi
{
    public abstract class AbstractSamplePlayer : IAudioPlayer, IDisposable
    {
        /// <summary>
        /// Ratio of the current tuning to 440 Hz, multiplied into every playback speed; for
        /// example, a tuning of 442 Hz gives 442 / 440 ≈ 1.0045.
        /// </summary>
        protected float _mainTuningRatio = 1f;

        /// <summary>
        /// Both arrays are null until open allocates them, so any call that indexes them before
        /// open throws.
        /// </summary>
        protected float[] _channelVolumes;
        protected float[] _channelPanoramas;

        /// <summary>
        /// Maps key * 100 + channel to the handle returned by the abstract playSound; stopSound and
        /// a repeated note dispose the stored handle.
        /// </summary>
        protected Dictionary<int, IDisposable> _activeSamples = new Dictionary<int, IDisposable>();

        /// <summary>
        /// Fallback font, used whenever a channel has no font or a requested font cannot be loaded.
        /// </summary>
        protected SoundFont piano = new SoundFont("Piano", MidiInstrument.Acoustic_Grand_Piano);

        /// <summary>
        /// Not registered in memoryLoadedSoundFonts; setSound assigns it directly to channel 9.
        /// </summary>
        protected SoundFont drums = new SoundFont("Percussion", MidiInstrument.Percussion);

        /// <summary>
        /// Registered folder per instrument; loadSoundFont reads it when a font is not yet in
        /// memory.
        /// </summary>
        protected Dictionary<MidiInstrument, string> availableSoundFontsFilePaths = new Dictionary<MidiInstrument, string>();

        protected Dictionary<MidiInstrument, SoundFont> memoryLoadedSoundFonts = new Dictionary<MidiInstrument, SoundFont>();

        /// <summary>
        /// Filled by setSound; playSound falls back to piano for a channel with no entry.
        /// </summary>
        protected Dictionary<int, SoundFont> channelToSoundFontDict = new Dictionary<int, SoundFont>();

        public AbstractSamplePlayer()
        {
            memoryLoadedSoundFonts.Add(piano.SoundId, piano);
        }

        public void setSoundFontFilePath(MidiInstrument soundId, string path)
        {
            availableSoundFontsFilePaths[soundId] = path;
        }

        public void open(List<MidiInstrument> uniqueInstuments, int numberOfInstruments = 16)
        {
            // Resets every channel to volume 0.8 and centre panorama, discarding any earlier
            // settings.
            _channelVolumes = new float[numberOfInstruments];
            _channelPanoramas = new float[numberOfInstruments];
            for (int c = 0; c < _channelVolumes.Length; c++)
            {
                _channelVolumes[c] = 0.8f;
                _channelPanoramas[c] = 0;
            }

            // Entries are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            List<KeyValuePair<MidiInstrument, SoundFont>> toRemove = new List<KeyValuePair<MidiInstrument, SoundFont>>();
            foreach (var item in memoryLoadedSoundFonts)
            {
                // Reference comparison, so the piano instance is never evicted by open.
                if (item.Value != piano)
                {
                    if(!uniqueInstuments.Contains(item.Key))
                    {
                        toRemove.Add(item);
                    }
                }
            }
            foreach (var item in toRemove)
            {
                memoryLoadedSoundFonts.Remove(item.Key);
                item.Value.Dispose();
            }
        }

        public void close()
        {
            _activeSamples.Clear();
        }

        public void tuningChanged(float tuningInHz)
        {
            _mainTuningRatio = tuningInHz / 440f;
        }

        public void playSound(int instrumentChannel, int key, float volume, int lengthInMs)
        {
            // Samples has 128 entries, one per MIDI key, so a key of 128 or more has no entry.
            if (key >= 128)
                return;

            // A channel that setSound has never set, or that holds null, falls back to piano.
            channelToSoundFontDict.TryGetValue(instrumentChannel, out var soundFont);
            if (soundFont == null)
            {
                soundFont = piano;
            }
            SoundFontEntry entry = soundFont.Samples[key];

            // The samples are often not present in the SoundFont, so just play the next/previous one available, but slightly tuned
            IDisposable sample = null;
            // Percussion plays the exact key's sample, with no neighbour substitution; it is also
            // passed as playCompleteSample.
            var isPercussion = soundFont.SoundId == MidiInstrument.Percussion;
            if (isPercussion)
            {
                sample = soundFont.Samples[key].Sample;
            }else
            {
                // Other fonts play the nearest loaded sample chosen by SearchForLoadedSamples, and
                // entry.SpeedFactor corrects its pitch.
                sample = soundFont.Samples[entry.IndexOfExistingSample].Sample;
            }

            if (sample == null)
                return;

            // Key 60 on channel 3 gives 6003; ids stay distinct only while the channel number is
            // below 100.
            int activeId = key * 100 + instrumentChannel;
            // The product is capped at 1, so 0.8 * 1.5 = 1.2 becomes 1.
            float effectiveVolume = Math.Min(1, _channelVolumes[instrumentChannel] * volume);
            float channelPanorama = _channelPanoramas[instrumentChannel];
            lock (_activeSamples)
            {
                //stop any previous sounds played on this channel if it is still playing. This is a bit like note tying
                if (_activeSamples.ContainsKey(activeId))
                {
                    IDisposable old = _activeSamples[activeId];
                    // The old handle is disposed before the new one starts, so the same key on the
                    // same channel never sounds twice at once.
                    old.Dispose();
                    var newSamplePlayer = playSound(sample, effectiveVolume, channelPanorama, lengthInMs, isPercussion, entry.SpeedFactor * _mainTuningRatio);
                    _activeSamples[activeId] = newSamplePlayer;
                        
                }
                else
                {
                    var newSamplePlayer = playSound(sample, effectiveVolume, channelPanorama, lengthInMs, isPercussion, entry.SpeedFactor * _mainTuningRatio);
                    _activeSamples.Add(activeId, newSamplePlayer);
                }
            }
        }

        public void stopSound(int instrumentChannel, int key)
        {
            // Channel 9 is the drum channel; its notes are not stopped here, and their handles
            // stay in _activeSamples until the same key replaces them.
            if (instrumentChannel == 9) // Drums
                return;

            int activeId = key * 100 + instrumentChannel;
            lock (_activeSamples)
            {
                if (_activeSamples.ContainsKey(activeId))
                {
                    IDisposable sample = _activeSamples[activeId];
                    _activeSamples.Remove(activeId);
                    sample.Dispose();
                }
            }
        }

        public void setVolume(int instrumentChannel, float volume)
        {
            _channelVolumes[instrumentChannel] = volume;
        }

        public void setPanorama(int instrumentChannel, float panorama)
        {
            _channelPanoramas[instrumentChannel] = panorama;
        }

        protected int calcSoundLengthInSamples(int sampleRate, int lengthInMs)
        {
            // Multiplying before dividing keeps integer precision: 500 ms at 44100 Hz gives 500 *
            // 44100 / 1000 = 22050 samples.
            return (lengthInMs) * sampleRate / 1000;
        }
        
        /// <summary>
        /// Hook for subclasses; the base implementation does nothing.
        /// </summary>
        public virtual void playbackHasStopped()
        {
            
        }

        public void Dispose()
        {
            foreach (var sample in _activeSamples)
            {
                sample.Value.Dispose();
            }
            if(piano != null)
            {
                piano.Dispose();
            }
            if (drums != null)
            {
                drums.Dispose();
            }
            // Piano is skipped here because it was already disposed above.
            foreach (var soundFont in memoryLoadedSoundFonts.Values)
            {
                if (soundFont != piano)
                {
                    soundFont.Dispose();
                }
            }
        }

        public void setSound(int instrumentChannel, MidiInstrument soundId)
        {
            SoundFont soundFont = null;
            // Channel 9 always gets the drum font, whatever soundId is passed.
            var isDrum = (instrumentChannel == 9);
            if (isDrum)
            {
                soundFont = drums;
            }
            else
            {
                // When nothing matches, FirstOrDefault yields a default pair whose Value is null,
                // which sends control to the loading branch.
                soundFont = memoryLoadedSoundFonts.FirstOrDefault(x => x.Value.SoundId == soundId).Value;
                if (soundFont == null)
                {
                    if (availableSoundFontsFilePaths.ContainsKey(soundId))
                    {
                        // loadSoundFont returns null on an empty path or a failure, and the next
                        // check then falls back to piano.
                        soundFont = loadSoundFont(soundId) as SoundFont;
                    }
                    if (soundFont == null)
                    {
                        soundFont = piano;
                    }
                }
            }
            if (channelToSoundFontDict.ContainsKey(instrumentChannel))
            {
                channelToSoundFontDict[instrumentChannel] = soundFont;
            }
            else
            {
                channelToSoundFontDict.Add(instrumentChannel, soundFont);
            }
        }

        public List<MidiInstrument> AvailableSoundFonts
        {
            get
            {
                // Lists every instrument with a registered path, whether or not it is loaded yet.
                return availableSoundFontsFilePaths.Keys.ToList();
            }
        }

        public List<ISoundFont> getMemoryLoadedSoundFonts()
        {
            // A new list is returned, but the SoundFont objects in it are the ones the player
            // keeps using.
            List<ISoundFont> SoundFonts = new List<ISoundFont>();
            foreach(var item in memoryLoadedSoundFonts)
            {
                SoundFonts.Add(item.Value);
            }
            return SoundFonts;
        }

        public ISoundFont loadSoundFont(MidiInstrument soundId)
        {
            try
            {
                if (memoryLoadedSoundFonts.ContainsKey(soundId))
                {
                    return memoryLoadedSoundFonts[soundId];
                }
                else
                {
                    // The indexer throws KeyNotFoundException when no path is registered; the
                    // catch below logs it and the method returns null.
                    var path = availableSoundFontsFilePaths[soundId];
                    if (String.IsNullOrEmpty(path))
                    {
                        return null;
                    }
                    else
                    {
                        var soundFont = new SoundFont(path, soundId);
                        // LoadSoundFont returns before any sample is read, so the font returned
                        // here may still be empty or partly filled while the background task runs.
                        LoadSoundFont(path, soundFont);
                        memoryLoadedSoundFonts.Add(soundFont.SoundId, soundFont);
                        return soundFont;
                    }
                }
            }catch(Exception e)
            {
                var me = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR,$"{me.DeclaringType.Name}: {me.Name}", "Failed at soundId: " + soundId.ToString(),e);
            }
            return null;
        }

        public void releaseSoundFont(MidiInstrument soundId)
        {
            // The piano id is refused, so the fallback font is not disposed through this method.
            if(soundId == MidiInstrument.Acoustic_Grand_Piano)
            {
                return; // Piano can't be released
            }
            if (memoryLoadedSoundFonts.ContainsKey(soundId))
            {
                memoryLoadedSoundFonts[soundId].Dispose();
                memoryLoadedSoundFonts.Remove(soundId);
            }
        }

        public void AddSoundFont(string path, string name, MidiInstrument midiId)
        {
            // Unlike loadSoundFont, the display name is given separately from the folder path.
            SoundFont soundFont = new SoundFont(name, midiId);
            LoadSoundFont(path, soundFont);

            if (memoryLoadedSoundFonts.ContainsKey(soundFont.SoundId))
            {
                memoryLoadedSoundFonts[soundFont.SoundId] = soundFont;
            }
            else
            {
                memoryLoadedSoundFonts.Add(soundFont.SoundId, soundFont);
            }
        }

        protected void LoadSoundFont(string path, SoundFont soundFont)
        {
            // The task is started and not awaited, so callers continue while samples are still
            // loading.
            var t = new Task(() =>
            {
                soundFont.FolderPath = path;
                // Files are loaded in pairs outward from the middle (45 and 44, then 46 and 43, up
                // to 88 and 1), so the centre keys become available first.
                int k = 44;//back
                for (int i = 45; i <= 88; ++i) // front
                {
                    int v = i;
                    try
                    {
                        // Each file has its own try, so one failed file does not stop the rest.
                        loadSample(soundFont, "" + v + ".mp3", calcMidiKeyFromFilenumber(v));
                    }
                    catch (Exception e)
                    {
                        var me = System.Reflection.MethodBase.GetCurrentMethod();
                        Logger.DefaultLogger.logError(LogLevel.ERROR,me.DeclaringType.Name + ": " + me.Name, e);
                    }
                    try
                    {
                        loadSample(soundFont, "" + k + ".mp3", calcMidiKeyFromFilenumber(k));
                    }
                    catch (Exception e)
                    {
                        var me = System.Reflection.MethodBase.GetCurrentMethod();
                        Logger.DefaultLogger.logError(LogLevel.ERROR, me.DeclaringType.Name + ": " + me.Name, e);
                    }
                    k--;
                    // Gaps are refilled after every pair, so notes can already play on partly
                    // loaded fonts.
                    soundFont.SearchForLoadedSamples();
                }
            });
            t.Start();
        }

        private int calcMidiKeyFromFilenumber(int filenumber)
        {
            // File 1 maps to key 21 and file 88 to key 108, covering the 88-key piano range.
            return filenumber + 20;
        }

        protected void loadSample(SoundFont soundFont, string filename, int key)
        {
            try
            {
                // Combines the font's folder with a name such as "45.mp3".
                string filepath = Path.Combine(soundFont.FolderPath, filename);
                setSoundFontSampleFromFile(filepath, soundFont, key);
            }
            catch (Exception e)
            {
                var me = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}","Failed at filename: " + filename + ", key: " + key.ToString(), e);
            }
        }

        /// <summary>
        /// The returned handle is stored in _activeSamples and disposed to stop the note;
        /// playBackSpeedFactor is the entry's SpeedFactor multiplied by the tuning ratio.
        /// </summary>
        protected abstract IDisposable playSound(IDisposable sample, float volume, float panorama, int lengthInMs, bool playCompleteSample, float playBackSpeedFactor);
        
        /// <summary>
        /// SearchForLoadedSamples and playSound only see what ends up in
        /// soundFont.Samples[key].Sample.
        /// </summary>
        protected abstract void setSoundFontSampleFromFile(string audioFilePath, SoundFont soundFont, int key);

        protected class SoundFont : IDisposable, ISoundFont
        {
            private string name;
            public string FolderPath;
            private MidiInstrument soundId;

            /// <summary>
            /// Indexed by MIDI key 0 to 127; the constructor fills every slot, so entries are never
            /// null.
            /// </summary>
            public SoundFontEntry[] Samples = new SoundFontEntry[128];

            public SoundFont(string name, MidiInstrument soundId)
            {
                this.name = name;
                this.soundId = soundId;
                for (int i = 0; i < 128; ++i)
                {
                    Samples[i] = new SoundFontEntry();
                }
            }
            
            public string Name
            {
                get
                {
                    return name;
                }
            }
            public MidiInstrument SoundId {
                get
                {
                    return soundId;
                }
            }

            /// <summary>
            /// For each empty key, searches outward one step at a time and checks the higher
            /// neighbour before the lower one at the same distance. A sample found 2 keys above
            /// gives 2^(-2/12) ≈ 0.891, which plays slower and lower. One found 1 key below gives
            /// 2^(1/12) ≈ 1.0595. If no sample exists at all, an entry keeps its previous index and
            /// factor, which start as 0 and 1.
            /// </summary>
            public void SearchForLoadedSamples()
            {
                for (int i = 0; i < 128; ++i)
                {
                    SoundFontEntry orgEntry = Samples[i];
                    if (orgEntry.Sample == null)
                    {
                        for (int k = 1; k < 128; ++k)
                        {
                            if (i + k < 128)
                            {
                                if (Samples[i + k].Sample != null)
                                {
                                    orgEntry.IndexOfExistingSample = i + k;
                                    // The base 2^(1/12) is one equal-tempered semitone, so raising
                                    // it to the distance shifts the pitch by that many semitones.
                                    orgEntry.SpeedFactor = (float)Math.Pow(Math.Pow(2, 0.08333333333333333), -k);
                                    break;
                                }
                            }
                            if (i - k >= 0)
                            {
                                if (Samples[i - k].Sample != null)
                                {
                                    orgEntry.IndexOfExistingSample = i - k;
                                    orgEntry.SpeedFactor = (float)Math.Pow(Math.Pow(2, 0.08333333333333333), k);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        orgEntry.IndexOfExistingSample = i;
                        orgEntry.SpeedFactor = 1f;
                    }
                }
            }

            /// <summary>
            /// Disposes the sample held by each of the 128 entries.
            /// </summary>
            public void Dispose()
            {
                foreach(var item in Samples)
                {
                    item.Dispose();
                }
            }
        }
        protected class SoundFontEntry : IDisposable
        {
            public IDisposable Sample;
            /// <summary>
            /// Index in the same font's Samples of the sample that actually plays for this key.
            /// </summary>
            public int IndexOfExistingSample;
            public void Dispose()
            {
                if (Sample != null)
                {
                    Sample.Dispose();
                }
            }
            /// <summary>
            /// Playback speed relative to the stored sample; 1 when the key has its own sample.
            /// </summary>
            public float SpeedFactor = 1f;
        }

        /// <summary>
        /// Holds either an id or raw sound bytes; its Dispose does nothing.
        /// </summary>
        protected class KeySample : IDisposable
        {

            public int ID;
            public byte[] soundData;
            public KeySample(int id)
            {
                ID = id;
            }

            public KeySample(byte[] soundData)

            {

                this.soundData = soundData;

            }
            public void Dispose()
            {
                
            }
        }
    }
}
