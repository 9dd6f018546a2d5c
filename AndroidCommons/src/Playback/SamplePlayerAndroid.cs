/*
 * Plays sampled instruments, drums and a metronome on Android by loading sound files from app
 * assets into SoundPool instances. Each SoundPoolManager pairs one SoundFont with its own pool and
 * registers itself in the static SoundPoolManagersDict, which setSoundFontSampleFromFile uses to
 * find a font's pool and Dispose uses to release the pools. Loading stores a SoundPoolSample
 * holding the pool's sample id in the font's Samples at a key; playSound plays that id and returns
 * another SoundPoolSample holding the stream id, whose Dispose stops that stream. Drum and
 * metronome files load on background tasks, so their keys fill in as loads finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.Media;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Midi;

namespace AndroidCommons.Playback
{
	public class SamplePlayerAndroid : AbstractSamplePlayer, IAudioMetronomePlayer, IDisposable
	{
        /// <summary>
        /// Pool for the metronome font; set by LoadMetronomeAsync, which must run before
        /// playBeatSample or playFirstBeatSample.
        /// </summary>
        private SoundPoolManager _metronome;
	    private readonly Context _context;
	    /// <summary>
	    /// Larger of the AudioTrack minimum buffer sizes for 44.1 kHz and 48 kHz stereo 16-bit
	    /// output.
	    /// </summary>
	    private int _minBufferSize;

        /// <summary>
        /// Pairs an id with its pool: a loaded sample id when stored in a font, a stream id when
        /// returned from playSound.
        /// </summary>
        class SoundPoolSample : IDisposable
        {
            public int SoundPoolSampleId;
            public SoundPoolManager SoundPoolManager;            

            public SoundPoolSample(SoundPoolManager soundPoolManager, int soundPoolSampleId)
            {
                SoundPoolSampleId = soundPoolSampleId;
                SoundPoolManager = soundPoolManager;
            }

            public void Dispose()
            {
                // SoundPool.Stop takes a stream id, so this halts a sound started by playSound.
                SoundPoolManager.SamplePool.Stop(SoundPoolSampleId);
            }
        }

        protected class SoundPoolManager : IDisposable
        {
            public SoundFont SoundFont;
            public SoundPool SamplePool;

            public SoundPoolManager(SoundFont soundFont, int maxStreams)
            {
                SoundFont = soundFont;
                // maxStreams caps how many sounds this pool plays at once.
                SamplePool = new SoundPool(maxStreams, Android.Media.Stream.Music, 0);
                // Dictionary.Add throws if the font already has a manager, so each SoundFont gets
                // one pool until the dictionary is replaced.
                SoundPoolManagersDict.Add(soundFont, this);
            }

            public void Dispose()
            {
                // Release frees the native pool and its loaded samples before the managed wrapper
                // is disposed.
                SamplePool.Release();
                SamplePool.Dispose();
            }
        }

        /// <summary>
        /// Static, so shared by all instances and keyed by SoundFont.
        /// </summary>
        static Dictionary<SoundFont, SoundPoolManager> SoundPoolManagersDict = new Dictionary<SoundFont, SoundPoolManager>();
		static Dictionary<SoundFont, SoundPoolManager> soundPoolManagersDict = new Dictionary<SoundFont, SoundPoolManager>();
		public SamplePlayerAndroid(Context contentSource)
			 
		{
		    // Each new player replaces the static dictionary, so pools registered earlier are no
		    // longer reached through it by setSoundFontSampleFromFile or Dispose.
		    SoundPoolManagersDict = new Dictionary<SoundFont, SoundPoolManager>();
		    _context = contentSource;

            _minBufferSize = AudioTrack.GetMinBufferSize(44100, ChannelOut.Stereo, Encoding.Pcm16bit);
		    var minBufferSize48kHz = AudioTrack.GetMinBufferSize(48000, ChannelOut.Stereo, Encoding.Pcm16bit);
		    if (minBufferSize48kHz > _minBufferSize)
		        _minBufferSize = minBufferSize48kHz;
        }

        public void LoadDefaultSoundFont(string path)
        {
            // The 16-stream piano pool is registered before loading because
            // setSoundFontSampleFromFile looks the font up in SoundPoolManagersDict and throws
            // KeyNotFoundException if it is absent.
            var sp = new SoundPoolManager(piano, 16);
            base.LoadSoundFont(path, piano);
        }

        public void LoadDrumsAsync(string path)
        {
            drums.FolderPath = path;
            var soundPoolDrums = new SoundPoolManager(drums, 8);
            // Keys are General MIDI percussion note numbers; several share a file (35 and 36 both
            // load BassDrum.mp3) and each key gets its own pool load. Key 58 gets no sample.
            var t = new Task(() =>
            {
                loadSample (soundPoolDrums, "BassDrum.mp3", 35);
                loadSample (soundPoolDrums, "BassDrum.mp3", 36);
                loadSample (soundPoolDrums, "RimKick.mp3", 37);
                loadSample (soundPoolDrums, "Snare.mp3", 38);
                loadSample (soundPoolDrums, "Snare.mp3", 39);
                loadSample (soundPoolDrums, "Snare.mp3", 40);
                loadSample (soundPoolDrums, "LowTom.mp3", 41);
                loadSample (soundPoolDrums, "HiHatClose.mp3", 42);
                loadSample (soundPoolDrums, "LowTom.mp3", 43);
                loadSample (soundPoolDrums, "HiHatPressed.mp3", 44);
                loadSample (soundPoolDrums, "MidTom.mp3", 45);
                loadSample (soundPoolDrums, "HiHatOpen.mp3", 46);
                loadSample (soundPoolDrums, "MidTom.mp3", 47);
                loadSample (soundPoolDrums, "MidTom.mp3", 48);
                loadSample (soundPoolDrums, "Crash16inch.mp3", 49);
                loadSample (soundPoolDrums, "HighTom.mp3", 50);
                loadSample (soundPoolDrums, "Ride1.mp3", 51);
                loadSample (soundPoolDrums, "China.mp3", 52);
                loadSample (soundPoolDrums, "Ride1Bell.mp3", 53);
                loadSample (soundPoolDrums, "Tambourine.mp3", 54);
                loadSample (soundPoolDrums, "Splash.mp3", 55);
                loadSample (soundPoolDrums, "Cowbell.mp3", 56);
                loadSample (soundPoolDrums, "Crash18inch.mp3", 57);
                loadSample (soundPoolDrums, "Ride2.mp3", 59);
            });
            // The task is not awaited; a failing file is swallowed in loadSample and its key is
            // left unassigned.
            t.Start();
        }

        public void LoadMetronomeAsync(string path)
        {
            var sf = new SoundFont("metronome", MidiInstrument.Detuned);
            sf.FolderPath = path;
            // Key 1 holds the first-beat click and key 2 the regular beat, read back by
            // playFirstBeatSample and playBeatSample.
            _metronome = new SoundPoolManager(sf, 1);
            var t = new Task(() =>
            {
                loadSample(_metronome, "MetronomeFirstBeat.mp3", 1);
                loadSample(_metronome, "MetronomeBeat.mp3", 2);
            });
            t.Start();
        }

        protected override void setSoundFontSampleFromFile(string audioFilePath, SoundFont soundFont, int key)
        {
            // Unlike loadSample, any failure here reaches the caller; the descriptor is closed
            // once Load returns, whether or not it succeeded.
            var assetDescriptor = _context.Assets.OpenFd(audioFilePath);
            var soundPoolManager = SoundPoolManagersDict[soundFont];

            int sampleId;
            try
            {
                // Load returns a sample id right away while decoding continues, so a play issued
                // just after loading may produce no sound.
                sampleId = soundPoolManager.SamplePool.Load(assetDescriptor, 1);
            }
            finally
            {
                assetDescriptor.Close();
            }
            var entry = new SoundFontEntry();
            entry.Sample = new SoundPoolSample(soundPoolManager, sampleId);
            entry.IndexOfExistingSample = key;
            soundFont.Samples[key] = entry;
            Logger.DefaultLogger.log(LogLevel.DEBUG, "loadSample", "finished loading sample " + audioFilePath);
        }


		private void loadSample(SoundPoolManager soundPoolManager, string filename, int key)
		{
			try
			{
			    // Paths are relative to the font's FolderPath inside the app's assets.
			    var filePath = Path.Combine(soundPoolManager.SoundFont.FolderPath, filename);
			    AssetFileDescriptor assetDescriptor = _context.Assets.OpenFd(filePath);

			    int sampleId;
			    try
			    {
			        sampleId = soundPoolManager.SamplePool.Load(assetDescriptor, 1);
			    }
			    finally
			    {
			        assetDescriptor.Close();
			    }
			    var entry = new SoundFontEntry();
			    entry.Sample = new SoundPoolSample(soundPoolManager, sampleId);
			    entry.IndexOfExistingSample = key;
			    soundPoolManager.SoundFont.Samples[key] = entry;
			    Logger.DefaultLogger.log(LogLevel.DEBUG, "loadSample", "finished loading sample " + filePath);
			}
			catch (Exception)
			{
			    // catch silenced on purpose.
			}
		}

		protected override IDisposable playSound(IDisposable sample, float volume, float panorama,
                                int lengthInMs, bool playCompleteSample, float playBackSpeedFactor)
		{
			// Samples that did not come from this class's loaders throw InvalidCastException here.
			SoundPoolSample soundPoolSample = (SoundPoolSample)sample;

		    int priority = 0;
            if (soundPoolSample.SoundPoolManager.SoundFont == drums)
                priority = 1;

            // Drum notes play at priority 1, others at 0; both sides get the same volume, loop 0
            // plays once and playBackSpeedFactor is the SoundPool rate. The returned wrapper
            // carries the stream id so disposing it stops this note.
            int streamId = soundPoolSample.SoundPoolManager.SamplePool.Play(soundPoolSample.SoundPoolSampleId, volume, volume, priority, 0, playBackSpeedFactor);
		    return new SoundPoolSample(soundPoolSample.SoundPoolManager, streamId);
		}

        public List<ISoundFont> GetAvailableSoundFonts()
        {
            return new List<ISoundFont>();
        }

        public void playFirstBeatSample(float volume)
		{
            // Samples[1] is the first-beat click from LoadMetronomeAsync; a null entry skips
            // playback.
            var sample = (SoundPoolSample) _metronome.SoundFont.Samples[1].Sample;
            if(sample!=null) _metronome.SamplePool.Play(sample.SoundPoolSampleId, volume, volume, 2, 0, 1.0f);
		}

        public void playBeatSample(float volume)
        {
            var sample = (SoundPoolSample)_metronome.SoundFont.Samples[2].Sample;
            if (sample != null) _metronome.SamplePool.Play(sample.SoundPoolSampleId, volume, volume, 2, 0, 1.0f);
        }

        public void Dispose()
        {
            // Fonts are disposed first, then every registered pool, the metronome's included, is
            // released and the static dictionary emptied, which also affects other instances
            // sharing it.
            if (piano != null) piano.Dispose();
            if (drums != null) drums.Dispose();
            foreach (var manager in SoundPoolManagersDict.Values)
                manager.Dispose();
            SoundPoolManagersDict.Clear();
        }

        /// <summary>
        /// A command record: the action kind plus target channel, key and separate left and right
        /// volumes.
        /// </summary>
        public class SoundPoolCommand
        {
            public enum SoundPoolCommandType
            {
                Start,
                Stop,
                DisposeSounds
            }

            public SoundPoolCommandType Type;

            public int InstrumentChannel;
            public int Key;
            public float VolumeLeft;
            public float VolumeRight;
        }
    }
}
