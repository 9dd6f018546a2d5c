/*
 * Plays notes through a FluidSynth wrapper that the constructor creates for the given context,
 * loading one sound font from the given path. Playback calls map onto synth messages: note on and
 * off, a program change per channel, MIDI controller 10 for pan, controller 11 for volume, and a
 * tuning offset in cents. open and close only log. The sound font members, the metronome sample
 * calls and playbackHasStopped do nothing or return empty results; AvailableSoundFonts builds a
 * new empty list on every read. Dispose releases the wrapper and its synth.
 */
using System;
using Android.Content;
using Android.Util;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using System.Collections.Generic;


namespace AndroidCommons.Playback {
    public class FluidSynthPlayer : IAudioPlayer, IAudioMetronomePlayer{
        private AndroidCommons.FluidSynth.FluidSynthWrapper _FluidSynthWrapper;
        private Context _AndroidContext;
        public List<SolnoLor.Common.Enums.MidiInstrument> AvailableSoundFonts
        {
            get { return new List<SolnoLor.Common.Enums.MidiInstrument>(); }
        }

        private readonly string TAG = "FluidSynth";
         

        public FluidSynthPlayer(Context context, string soundFontpath) {
            _AndroidContext = context;
            _FluidSynthWrapper = new AndroidCommons.FluidSynth.FluidSynthWrapper(context);
            // The sound font is loaded once, here; setSound later picks programs from whatever
            // this file provides.
            _FluidSynthWrapper.FluidSynth.loadSoundFont(soundFontpath, true);
        }

        public void open(List<MidiInstrument> uniqueInstuments, int numberOfinstruments) {
            Android.Util.Log.Verbose(TAG, "Opening");
        }

        public void close() {
            Android.Util.Log.Verbose(TAG, "Closing");
        }


        public void Dispose() {
            _FluidSynthWrapper.Dispose();
        }

        public List<ISoundFont> getMemoryLoadedSoundFonts()
        {
            return new List<ISoundFont>();
        }

        public ISoundFont loadSoundFont(MidiInstrument soundId)
        {
            return null;
        }

        public void playbackHasStopped()
        {
        }

        public void playBeatSample(float volume)
        {
        }

        public void playFirstBeatSample(float volume)
        {
        }

        public void playSound(int instrumentChannel, int key, float volume, int lengthInMs) {
            // Velocity is 127 times volume, truncated: 1.0 gives 127 and 0.5 gives 63. lengthInMs
            // plays no part here, so the note sounds until stopSound sends note off for the same
            // channel and key.
            _FluidSynthWrapper.FluidSynth.noteOn(instrumentChannel, key, (int)(127 * volume));
        }

        public void stopSound(int instrumentChannel, int key) {
            _FluidSynthWrapper.FluidSynth.noteOff(instrumentChannel, key);
        }

        public void releaseSoundFont(MidiInstrument soundId)
        {
        }

        public void setPanorama(int instrumentChannel, float panorama) {
            // Maps panorama from -1..1 onto the 0..127 controller range: -1 gives 0, 0 gives 63
            // (63.5 truncated) and 1 gives 127.
            _FluidSynthWrapper.FluidSynth.setContinuousController(instrumentChannel, 10, (int)(panorama * 63.5f + 63.5f));
        }

        public void setSound(int instrumentChannel, MidiInstrument soundId) {
            // The program number is the integer value of the MidiInstrument enum member.
            _FluidSynthWrapper.FluidSynth.selectProgram(instrumentChannel, (int)soundId);
        }

        public void setSoundFontFilePath(MidiInstrument soundId, string path)
        {
        }

        public void setVolume(int instrumentChannel, float volume) {
            // Controller 11 takes 127 times volume, truncated: for example, 0.8 gives 101.
            _FluidSynthWrapper.FluidSynth.setContinuousController(instrumentChannel, 11, (int)(127 * volume));
        }

        public void tuningChanged(float tuningInHz) {
            // Cents from standard A at 440 Hz are 1200 times log2(f/440): 880 Hz gives +1200, 440
            // Hz gives 0, and 415.3 Hz gives about -100.
            var centsUpOrDown = 1200*Math.Log(tuningInHz/440, 2);
            _FluidSynthWrapper.FluidSynth.setTuning(centsUpOrDown);
        }
    }
}
