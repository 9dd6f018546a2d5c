/*
 * Drives a native MIDI synthesizer library through P/Invoke by turning player calls into raw
 * channel messages. open must run first: it starts the native driver once and sets every one of
 * the 16 channels to half volume (full on channel 9) with no reverb send; close and Dispose shut
 * the driver down again. Note, program, volume, pan and tuning calls all go through the two
 * sendMidi overloads, which build a status byte from the command and channel and hand the bytes to
 * midi_write. The sound-font and metronome members return empty results or do nothing.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;
using System.Runtime.InteropServices;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Media;
using SolnoLor.Midi.Messages;

namespace AndroidCommons.Playback
{
    public class MidiPlayer : IAudioPlayer, IAudioMetronomePlayer, IDisposable
    {
        /// <summary>
        /// Tag passed to the Android log calls in open.
        /// </summary>
        readonly string TAG = "MidiDriver";

        public MidiPlayer (Context contentSource)
        {

        }

        [DllImport("midi")]
        static extern void midi_init();
        [DllImport("midi")]
        static extern void midi_shutdown();
        [DllImport("midi")]
        static extern void midi_setVolume(int volume);
        [DllImport("midi")]
        static extern void midi_setReverb(int reverb);
        [DllImport("midi")]
        static extern void midi_write(byte[] bytes, int length);

        /// <summary>
        /// Set only after midi_init returns, so a throwing midi_init leaves it false and the next
        /// open tries again; close clears it.
        /// </summary>
        private bool mMidiInitialised;

        List<MidiInstrument> IAudioPlayer.AvailableSoundFonts
        {
            get { return new List<MidiInstrument>(); }
        }

        public List<ISoundFont> getMemoryLoadedSoundFonts()
        {
            return new List<ISoundFont>();
        }

        public ISoundFont loadSoundFont(MidiInstrument soundId)
        {
            return null;
        }

        public void open (List<MidiInstrument> uniqueInstuments, int numberOfinstruments)
        {
            Android.Util.Log.Verbose (TAG, "Opening");
            try
            {
                if (!mMidiInitialised) 
                {
                    midi_init();
                    mMidiInitialised = true;
                    // Volume goes through setVolume, so channels other than 9 end at controller
                    // value 63 and channel 9 at 127; controller 91 is the reverb send depth,
                    // zeroed per channel.
                    for (int i = 0; i < 16; ++i) 
                    {
                        setVolume(i, 1.0f);
                        sendMidi (i, ChannelCommand.CONTROL_CHANGE, 91, 0);
                    }
                }
            }
            catch (Exception e) 
            {
                Android.Util.Log.Error(TAG, "Initializing driver failed {0}", e.Message);
             }
        }

        public void close () 
        {
            // Only shuts down a driver that open started, so repeated close or Dispose calls do
            // not call midi_shutdown again.
            if (mMidiInitialised) 
            {
                midi_shutdown ();
                mMidiInitialised = false;
            }

        }

        public void SetReverbStrength(int reverb)
        {
            midi_setReverb (reverb);
        }

        public void tuningChanged (float tuningInHz)
        {
            float A = 440.0f;
            float semitones_per_octave = 12.0f;
            // Semitones from A440 as 12*log2(tuning/440): 445 Hz gives log2(1.01136)≈0.0163, times
            // 12 ≈0.1956, so semitone is 0 (truncated toward zero) and the fraction is 0.1956; 440
            // Hz gives 0 and 0.
            float semitone_floating = (float)(Math.Log(Math.Pow(tuningInHz/A, semitones_per_octave))/Math.Log(2.0f));

            int semitone = (int)semitone_floating;

            float cents = semitone_floating - semitone;

            // The fraction is mapped onto a 14-bit value centred on 8192 and split into 7-bit
            // halves: for 445 Hz, round(8192*1.1956)=9795, coarse 9795>>7=76 and fine
            // 9795&0x7f=67.
            int bend14 = (int)Math.Round(8192 * (1 + cents));
            int bend_coarse = bend14 >> 7;
            int bend_fine = bend14 & 0x7f;


            // Coarse tuning data is centred on 64, so 440 Hz sends 64 and one semitone up sends
            // 65.
            int tune_semi = 64 + semitone;
            int tune_cents = 0;

            for (int i = 0; i < 16; ++i)
            {
                // Channel 9 is the General MIDI percussion channel and is left untuned.
                if (i!=9) {
                    // Controllers 101 and 100 select registered parameter 0/1 (channel fine
                    // tuning), then 6 and 38 send its data MSB and LSB; the selection must come
                    // before the data entry on each channel.
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 101 , 0); 
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 100 , 1);
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 6, bend_coarse);
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 38, bend_fine);
                    // coarse tuning
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 101 , 0); 
                    // Parameter 0/2 takes the whole-semitone offset, with its LSB fixed at 0.
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 100 , 2);
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 6, tune_semi);
                    sendMidi(i, ChannelCommand.CONTROL_CHANGE, 38, tune_cents);
                }
            }

        }

        public void playSound(int instrumentChannel, int key, float volume, int lengthInMs) {
            // Velocity scales linearly: volume 0.5 gives 63. The note sounds until stopSound or
            // playbackHasStopped sends a note-off or all-sound-off.
            int velocity = (int)(127.0f * volume);

            sendMidi(instrumentChannel, ChannelCommand.NOTE_ON, key, velocity);
        }

        public void stopSound(int instrumentChannel, int key) {
            sendMidi(instrumentChannel, ChannelCommand.NOTE_OFF, key, 256);
        }

        public void setSound(int instrumentChannel, MidiInstrument soundId) {
                // Program change carries a single data byte, so the two-byte overload sends the
                // instrument's enum value as the program number.
                sendMidi(instrumentChannel, ChannelCommand.PROGRAM_CHANGE, (int)soundId);
        }

        public void setVolume (int instrumentChannel, float volume)
        {
            // Melodic channels get half the level of percussion channel 9: volume 1.0 sends
            // controller 7 value 63 there and 127 on channel 9.
            if (instrumentChannel != 9)
                volume *= 0.5f;

            int vol = (int)(127.0f * volume);

            sendMidi(instrumentChannel, ChannelCommand.CONTROL_CHANGE, 7, vol);
        }

        public void setPanorama (int instrumentChannel, float pan)
        {
            // Maps pan -1..1 onto controller 10's 0..127: -1 gives 0, 0 gives 63 after truncation,
            // 1 gives 127.
            int p = (int)(pan * 63.5f + 63.5f);

            sendMidi(instrumentChannel, ChannelCommand.CONTROL_CHANGE, 10, p);
        }

        public void playbackHasStopped ()
        {
            for (int i = 0; i < 16; ++i)
            {
                // Controller 120 is All Sound Off, silencing held notes on all 16 channels.
                sendMidi(i, ChannelCommand.CONTROL_CHANGE, 120, 0);
            }
        }

        protected void sendMidi(int channel, ChannelCommand status, int data1, int data2) 
        {
            // Command in the high bits, channel in the low four, so channel 17 addresses channel
            // 1; data values keep only their low eight bits.
            byte[] bytes = { (byte)((int)status | (channel & 0x0f)), (byte)data1, (byte)data2 };
            midi_write (bytes, 3);
        }

        protected void sendMidi(int channel, ChannelCommand status, int data) 
        {
            byte[] bytes = { (byte)((int)status | (channel & 0x0f)), (byte)data };
            midi_write (bytes, 2);
        }

        public void playBeatSample (float volume)
        {
        }

        public void playFirstBeatSample (float volume)
        {
        }

        public void releaseSoundFont(MidiInstrument soundId)
        {

        }

        public void setSoundFontFilePath(MidiInstrument soundId, String path)
        {

        }

        public void Dispose ()
        {
            // Disposing only closes the driver; since close checks the init flag, disposing after
            // close does nothing more.
            this.close ();
        }
    }
}
