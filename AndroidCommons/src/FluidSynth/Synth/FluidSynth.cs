using System;

using AndroidCommons.FluidSynth.Drivers;
using AndroidCommons.FluidSynth.Settings;

namespace AndroidCommons.FluidSynth.Synth
{
    /// <summary>
    /// Owns the native synth and the audio driver that renders it; the driver is created last
    /// because it needs the synth.
    /// </summary>
    public class FluidSynth : IDisposable
    {
        /// <summary>
        /// One tuning entry for every MIDI key, 0 to 127.
        /// </summary>
        private const int _numberOfTuningNotes = 128;

        internal FluidSynthSafeHandle NativeSynth { get; }
        internal FluidAudioDriver AudioDriver { get; private set; }
        internal FluidSettings FluidSettings { get; }

        public FluidSynth(FluidSettings settings)
        {
            FluidSettings = settings;
            NativeSynth = DllWrapper.new_fluid_synth(settings.NativeSettings);

            AudioDriver = new FluidAudioDriver(settings, this);
        }


        /// <summary>
        /// Return the number of MIDI channels that the synthesizer uses internally.
        /// To support SF2.1 this number depends on the audio.midi-channels setting and can be higher than 16.
        /// </summary>
        public int NumberOfChannels
        {
            get
            {
                return DllWrapper.fluid_synth_count_midi_channels(NativeSynth);
            }
        }

        /// <summary>
        /// Returns The maximum number of notes that can be played simultaneously.
        /// This can be changed with the synth.polyphony setting.
        /// </summary>
        public int NumberOfVoices
        {
            get
            {
                return DllWrapper.fluid_synth_get_polyphony(NativeSynth);
            }
        }

        /// <summary>
        /// Send a noteon event to the given synth's MIDI channel.
        /// </summary>
        /// <param name="channel">The MIDI channel on which the note is sent</param>
        /// <param name="key">The MIDI note number (0-127)</param>
        /// <param name="velocity">The velocity of the noteon event. 0 is silence, 127 maximum velocity</param>
        /// <returns>FLUID_OK (0) if no error occurred, otherwise an error number from fluid_error_codes</returns>
        public FluidError noteOn(int channel, int key, int velocity)
        {
            return (FluidError)DllWrapper.fluid_synth_noteon(NativeSynth, channel, key, velocity);
        }

        /// <summary>
        /// Send a noteoff event to the synthesizer.
        /// </summary>
        /// <param name="channel">The channel on which to send the event</param>
        /// <param name="key">The MIDI note number (0-127)</param>
        /// <returns>FLUID_OK (0) if no error occurred, otherwise an error number from fluid_error_codes</returns>
        public FluidError noteOff(int channel, int key)
        {
            return (FluidError)DllWrapper.fluid_synth_noteoff(NativeSynth, channel, key);
        }

        /// <summary>
        /// Select a bank on the given midi channel
        /// </summary>
        /// <param name="channel">The channel on which to send the event</param>
        /// <param name="bank">The bank number</param>
        public void selectBank(int channel, int bank)
        {
            DllWrapper.fluid_synth_bank_select(NativeSynth, channel, bank);
        }

        /// <summary>
        /// Select a program on the given midi channel
        /// </summary>
        /// <param name="channel">The channel on which to send the event</param>
        /// <param name="program">The program number</param>
        public void selectProgram(int channel, int program)
        {
            DllWrapper.fluid_synth_program_change(NativeSynth, channel, program);
        }

        /// <summary>
        /// Send a continuous controller event.
        /// </summary>
        /// <param name="channel">The channel on which to send the event</param>
        /// <param name="cc">The controller number (0-127)</param>
        /// <param name="value">The controller value (0-127)</param>
        public void setContinuousController(int channel, int cc, int value)
        {
            DllWrapper.fluid_synth_cc(NativeSynth, channel, cc, value);
        }

        /// <summary>
        /// Must be called before loadSoundFont so the asset-based loader is used for the file name.
        /// </summary>
        public void addSoundFontLoader(SoundFontLoader loader)
        {
            DllWrapper.fluid_synth_add_sfloader(NativeSynth, loader.NativeSoundfontLoader);
        }

        /// <returns>The soundfont id on success, otherwise -1.</returns>
        public int loadSoundFont(string filename, bool reset = false)
        {
            int res = DllWrapper.fluid_synth_sfload(NativeSynth, filename, reset ? 1 : 0);
            if (res == -1)
            {
                throw new Exception("Soundfont " + filename + " could not be loaded!");
            }

            System.Console.WriteLine(new SoundFont(this, res));

            return res;
        }

        /// <summary>
        /// Shifts every key by the same cent offset. Example: with 10 cents, key 69 sounds at 6910
        /// cents instead of 6900.
        /// </summary>
        public void setTuning(double tuningInCent)
        {
            double[] Pitch = new double[_numberOfTuningNotes];
            for (int i = 0; i < _numberOfTuningNotes; i++)
            {
                // First a working variant from the subdemo where all succesive notes are detuned
                Pitch[i] = i * 100 + tuningInCent;
            }
            int bank = 0, prog = 0;
            string tuning_name = "Detune";

            // Tuning bank 0, program 0 is the table that the loop below activates on each channel.
            DllWrapper.fluid_synth_activate_key_tuning(NativeSynth, bank, prog, tuning_name, Pitch, 1 /* successor table */);

            // Tune all channels except drums:
            for (int chan = 0; chan < 16; chan++)
            {
                // Channel 9 (MIDI channel 10) carries drums and keeps standard pitch.
                if (chan != 9)
                { // Is it a drum channel?
                    DllWrapper.fluid_synth_activate_tuning(NativeSynth,  /* the synthesizer */
                            chan,  /* the MIDI channel where the tuning is applied */
                            bank,  /* the MIDI Tuning bank number */
                            prog, /* the MIDI tuning program number */
                            1 /* use successor table */);
                }
            }
        }

        /// <summary>
        /// Recreates the audio driver, for example after output settings changed; the synth and its
        /// loaded sound fonts are kept.
        /// </summary>
        public void resetDriver()
        {
            AudioDriver.Dispose();
            
            AudioDriver = new FluidAudioDriver(FluidSettings, this);
        }

        /// <summary>
        /// The driver is released before the synth because it renders from the synth.
        /// </summary>
        public void Dispose()
        {
            AudioDriver.Dispose();

            if (!NativeSynth.IsInvalid)
            {
                DllWrapper.delete_fluid_synth(NativeSynth);
            }
        }
    }
}
